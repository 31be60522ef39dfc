/*
 * Manages sessions against an OAuth-like service. authN and authZ open a modal BrowserForm, take
 * the returned code and exchange it for a token. That token is written into the caller's native
 * UserInfo along with an expiry. authZ passes the operation's params as the scope and sends the
 * session's existing token in the exchange, and needsAuthz limits this extra step to
 * ObtainPublicKeyInformations. Sign identities fetched with the token are cached in a store that
 * init, invalidate and logout release. logout tells the server to drop the token, then loads the
 * logout page in an InvisibleBrowser.
 */
using System;
using System.Windows.Forms;
using device.clnt;
using System.Resources;
using System.Runtime.ExceptionServices;
using System.Security;

namespace certstoreupdater
{
  public class EidasSessionManager : AbstractSessionManager, IDisposable
  { 
    #region Member variables
    private UpdaterSettings m_updaterSettings;
    private ResourceManager m_stringResources;
    private AuthListener m_authListener;
    private readonly EidasServices m_eidasServices;
    private readonly SignIdentityStore m_signIdentities;
    #endregion
    public EidasSessionManager(UpdaterSettings updaterSettings, ResourceManager stringResources)
    {
      m_updaterSettings = updaterSettings;
      m_stringResources = stringResources;
      m_eidasServices = new EidasServices(updaterSettings.p11Settings());
      m_signIdentities = new SignIdentityStore();
    }

    #region Member functions
    /// <summary>
    /// Logs the user in through the login window; fills and returns p0.
    /// </summary>
    override public unsafe UserInfo* authN(UserInfo* p0, UserInfo* userInfo)
    {
      string code = browse(eidas.clnt.BrowserType.Login, null);
      fill(p0, m_eidasServices.token(code, null));
      return p0;
    }

    /// <summary>
    /// Authorizes the operation named in params through the authorization window; the code is
    /// exchanged with the session's token. Fills and returns p0.
    /// </summary>
    override public unsafe UserInfo* authZ(UserInfo* p0, UserInfo* userInfo, NativeBuffer* @params)
    {
      string code = browse(eidas.clnt.BrowserType.Authz, Native.GetString(@params));
      fill(p0, m_eidasServices.token(code, Native.GetString(&userInfo->token)));
      return p0;
    }

    override public unsafe NativeBuffer* getSignIdentities(NativeBuffer* p0, UserInfo* userInfo)
    {
      string identities = m_eidasServices.signIdentities(Native.GetString(&userInfo->token));
      m_signIdentities.set(identities);
      Native.SetBuffer(p0, identities);
      return p0;
    }

    /// <summary>
    /// The server drops the token, then the logout page is loaded in an invisible browser.
    /// </summary>
    override public unsafe void logout(UserInfo* userInfo)
    {
      // Cached identities are released first, before the token they came from is revoked.
      m_signIdentities.Release();
      m_eidasServices.logout(Native.GetString(&userInfo->token));
      using (InvisibleBrowser browser = new InvisibleBrowser(m_eidasServices.logoutUri()))
      {
        browser.logout();
      }
    }

    private unsafe string browse(eidas.clnt.BrowserType browserType, string scope)
    {
      // Creates a fresh random 32-hex-digit state for each dialog. Any response whose state
      // differs is rejected, which ties the code to this request.
      string state = Guid.NewGuid().ToString("N");
      using (BrowserForm browserForm = new BrowserForm(browserType, m_eidasServices.authorizeUri(scope, state), m_eidasServices.redirectUri(), false))
      {
        // Closing the window without reaching the redirect leaves the result other than OK, and
        // this is treated as a cancelled login.
        if (browserForm.ShowDialog() != DialogResult.OK)
        {
          throw new UpdaterException_UpdaterError(m_stringResources.GetString("error.message.loginCancelled"));
        }
        eidas.clnt.AuthzResponse* response = browserForm.authZResponse();
        string error = Native.GetString(&response->error);
        // A server-reported error takes precedence over both the state check and the code.
        if (!string.IsNullOrEmpty(error))
        {
          throw new UpdaterException_OAuthServerError(error);
        }
        if (Native.GetString(&response->state) != state)
        {
          throw new UpdaterException_OAuthServerError(m_stringResources.GetString("error.message.invalidState"));
        }
        return Native.GetString(&response->code);
      }
    }

    private static unsafe void fill(UserInfo* userInfo, EidasServices.Token token)
    {
      Native.SetBuffer(&userInfo->user, token.user);
      Native.SetBuffer(&userInfo->token, token.accessToken);
      // Expiry is stored as UTC ticks; for example, an expiresIn of 3600 gives the current time
      // plus one hour.
      userInfo->expiry = DateTime.UtcNow.AddSeconds(token.expiresIn).Ticks;
      // Marked valid only after user, token and expiry have all been set.
      userInfo->valid = 1;
    }

    override public void init()
    {
      this.invalidate();
    }
    
    override public bool needsAuthz(ServiceOperation operation)
    {
      return (operation == ServiceOperation.ObtainPublicKeyInformations);
    }

    override public unsafe void invalidate()
    {
      m_signIdentities.Release();
    }
    
    public void ReservedAuthHook()
    {
    }

    #region Dispose
    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // The finally block disposes the services even if releasing the identity store throws.
        try
        {
          {
              m_signIdentities.Dispose();
          }
        }
        finally
        {
          m_eidasServices.Dispose();
        }
      }
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion
    #endregion
  }
}
