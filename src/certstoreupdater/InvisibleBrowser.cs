/*
 * Loads a logout page in a WebBrowser control that is never shown. The caller is blocked until the
 * page has loaded or ten seconds pass. logout pumps the message loop with Application.DoEvents so
 * the control can navigate on the calling thread. The DocumentCompleted handler clears the
 * browser's authentication cache and sets the flag that ends the wait. The class also owns a
 * native response buffer, which Dispose releases together with the control.
 */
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

    private Uri m_logoutUri;
    private bool m_logoutFinished;

    /// <summary>
    /// Time the logout page has to load before the logout goes on without it.
    /// </summary>
    private const int LogoutTimeoutMs = 10000;

    public InvisibleBrowser(Uri logoutUri)
    {
      m_authzResponse = new AuthzResponseBuffer();
      m_logoutUri = logoutUri;
      init();
    }

    #region Member functions

    /// <summary>
    /// Loads the logout page and waits, handling messages, until it has loaded.
    /// </summary>
    public void logout()
    {
      // Reset before navigating so that a completion left over from an earlier call cannot end
      // this wait early.
      m_logoutFinished = false;
      m_webBrowser.Navigate(m_logoutUri);
      DateTime deadline = DateTime.UtcNow.AddMilliseconds(LogoutTimeoutMs);
      // Times out silently: after 10000 ms the method returns whether or not the page has loaded.
      while (!m_logoutFinished && DateTime.UtcNow < deadline)
      {
        Application.DoEvents();
        // The short sleep keeps the polling loop from spinning the CPU between message batches.
        System.Threading.Thread.Sleep(10);
      }
    }

    private void documentCompletedLogoutEvent(object sender, WebBrowserDocumentCompletedEventArgs e)
    {
      try
      {
        clearAuthenticationCache();
      }
      catch (NotImplementedException)
      {
        // Mono's HtmlDocument has no ExecCommand: there is no cache to clear.
      }
      // Set even when clearing fails with NotImplementedException, so the wait ends as soon as any
      // document completes.
      m_logoutFinished = true;
    }

    public void clearAuthenticationCache()
    {
      m_webBrowser.Document.ExecCommand("ClearAuthenticationCache", false, null);    
    }
    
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
      webBrowser.Size = new System.Drawing.Size(482, 503);
      webBrowser.TabIndex = 0;
      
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
          m_webBrowser.Dispose();
        }
        finally
        {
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
