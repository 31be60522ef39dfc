/*
 * Hosts a modal browser window for an OAuth-style authorization. On load it navigates to the
 * authorize address. Each completed page is compared with the redirect address by scheme, host,
 * path and port, ignoring case. When a page matches, the code, state and error from its query
 * string go into a native response buffer, with error_description preferred over error. The dialog
 * result then becomes OK and the form closes. Callers read the buffer through authZResponse after
 * ShowDialog returns, and Dispose frees it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;
using eidas.clnt;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Web;

namespace certstoreupdater
{
  public partial class BrowserForm : System.Windows.Forms.Form
  {
    #region Member variables

    private System.Windows.Forms.WebBrowser webBrowser;
    private System.ComponentModel.Container components = null;
    
    private readonly AuthzResponseBuffer m_authzResponse;
    private Uri m_redirectUri;

    #endregion Member variables

    private Uri m_authorizeUri;

    public BrowserForm(BrowserType btype, Uri authorizeUri, Uri redirectUri, bool maximizedScreen)
    {
      m_authzResponse = new AuthzResponseBuffer();
      m_authorizeUri = authorizeUri;
      m_redirectUri = redirectUri;
      InitializeComponent(btype, maximizedScreen);
      this.Load += new EventHandler(this.browserForm_Load);
    }

    #region Member functions

    private void browserForm_Load(object sender, EventArgs e)
    {
      webBrowser.Navigate(m_authorizeUri);
    }

    /// <summary>
    /// The redirect ends the dialog: its code, state and error go into the response.
    /// </summary>
    unsafe private void documentCompletedEvent(object sender, WebBrowserDocumentCompletedEventArgs e)
    {
      // Pages before the redirect leave the dialog open. The query takes no part in matching, so
      // any parameters on the redirect are accepted.
      if (e.Url == null || !hasFinished(e.Url))
      {
        return;
      }
      System.Collections.Specialized.NameValueCollection query = HttpUtility.ParseQueryString(e.Url.Query);
      AuthzResponse* response = m_authzResponse.GetPointer();
      Native.SetBuffer(&response->code, query["code"]);
      Native.SetBuffer(&response->state, query["state"]);
      Native.SetBuffer(&response->error, query["error_description"] ?? query["error"]);
      this.DialogResult = DialogResult.OK;
      Close();
    }

    public void stop()
    {
      webBrowser.Stop();
    }

    unsafe public AuthzResponse* authZResponse()
    {
      return m_authzResponse.GetPointer();
    }
    
		#region Dispose
    [HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
        try
        {
          if (null != this.components)
          {
            this.components.Dispose();
          }
        }
        finally
        {
          try
          {
            base.Dispose(true);
          }
          finally
          {
            // Runs even if the earlier disposals throw, so the native response buffer is always
            // released.
            m_authzResponse.Dispose();
          }
        }
			}
      else
			{
			  base.Dispose(false);
			}
		}

		#endregion Dispose

    #region Windows Form Designer generated code
    
    private void InitializeComponent(BrowserType btype, bool maximizedScreen)
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BrowserForm));
      this.webBrowser = new System.Windows.Forms.WebBrowser();
      this.SuspendLayout();
      // 
      // webBrowser
      // 
      webBrowser.AllowWebBrowserDrop = false;
      webBrowser.IsWebBrowserContextMenuEnabled = false;
      webBrowser.Location = new System.Drawing.Point(0, 0);
      webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
      webBrowser.Name = "webBrowser";
      webBrowser.TabIndex = 0;
      webBrowser.ScriptErrorsSuppressed = false;
      webBrowser.Dock = DockStyle.Fill;
      webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.documentCompletedEvent);
      //
      // BrowserForm
      // 
      this.ClientSize = new System.Drawing.Size(768, 670);

      if (maximizedScreen)
      {
        WindowState = FormWindowState.Maximized;
        FormBorderStyle = FormBorderStyle.Sizable;
      }

      this.Controls.Add(this.webBrowser);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Name = "BrowserForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.TopMost = true;
      if (btype == BrowserType.Login)
      {
        this.Text = resources.GetString("loginTitle");
      }
      else
      {
        this.Text = resources.GetString("authzTitle");
      }
      this.ResumeLayout(false);
    }
    #endregion
    
    private bool hasFinished(System.Uri uri)
    {
      return (0 == System.Uri.Compare(uri, m_redirectUri, UriComponents.Scheme | UriComponents.Host | UriComponents.Path | UriComponents.StrongPort, UriFormat.UriEscaped, StringComparison.InvariantCultureIgnoreCase));
    }
    
    #endregion Member functions
  }
}
