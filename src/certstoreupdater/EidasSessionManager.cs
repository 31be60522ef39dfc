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
    #region Member functions
    /// <summary>
    /// Starting a session releases any signing identities left over from a previous one.
    /// </summary>
    override public void init()
    {
      this.invalidate();
    }
    
    /// <summary>
    /// Only ObtainPublicKeyInformations needs authorization; every other operation returns false.
    /// </summary>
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
        try
        {
          {
              m_signIdentities.Dispose();
          }
        }
        finally
        {
          // This runs in a finally block, so the services are disposed even if releasing the
          // identities throws.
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
