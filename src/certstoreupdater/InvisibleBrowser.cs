using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Web;
using eidas.clnt;

namespace certstoreupdater
{
  public partial class InvisibleBrowser : IDisposable
  {    
    #region Member variables
    
    private readonly AuthzResponseBuffer m_authzResponse;
    private WebBrowser m_webBrowser;
    
    #endregion Member variables

    #region Member functions

    public void clearAuthenticationCache()
    {
      // Document is null until the control has loaded a page, so this must run after a navigation.
      m_webBrowser.Document.ExecCommand("ClearAuthenticationCache", false, null);    
    }
    
    /// <summary>
    /// The pointer refers into m_authzResponse, which is released when this object is disposed.
    /// </summary>
    unsafe public AuthzResponse* authZResponse()
    {
      return m_authzResponse.GetPointer();
    }
    
    private void init()
    {
      WebBrowser webBrowser = new System.Windows.Forms.WebBrowser();
      m_webBrowser = webBrowser;

      webBrowser.AllowWebBrowserDrop = false;
      webBrowser.Dock = DockStyle.None;
      webBrowser.IsWebBrowserContextMenuEnabled = false;
      webBrowser.Location = new System.Drawing.Point(0, 0);
      webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
      webBrowser.Name = "webBrowser";
      // The control is not docked, so it needs an explicit size.
      webBrowser.Size = new System.Drawing.Size(482, 503);
      webBrowser.TabIndex = 0;
      
      // Logout progress is tracked through documentCompletedLogoutEvent.
      webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.documentCompletedLogoutEvent);
    }

    public void ReservedLogoutHook()
    {
    }

    #region Dispose
    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        try
        {
        }
        finally
        {
          // The response buffer is freed in a finally block, so it is released even if earlier
          // cleanup throws.
          m_authzResponse.Dispose();
        }
      }
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

   #endregion Dispose
   #endregion
  }
}
