/*
 * Declares abstract operations over native UserInfo and NativeBuffer pointers that a subclass must
 * supply, and keeps one AuthListener to which subclasses report events. Each of the three
 * protected event methods forwards to that listener and does nothing while none is set.
 */
using device.clnt;
using System.Runtime.ExceptionServices;

namespace certstoreupdater
{
    public abstract class AbstractSessionManager
    {
        protected AuthListener currentAuthListener;
        public abstract void init();
        
        public abstract unsafe UserInfo* authN(UserInfo* p0, UserInfo* userInfo);

        public abstract bool needsAuthz(ServiceOperation operation);

        public abstract unsafe UserInfo* authZ(UserInfo* p0, UserInfo* userInfo, NativeBuffer* @params);

        public abstract unsafe void logout(UserInfo* userInfo);

        public abstract unsafe NativeBuffer* getSignIdentities(NativeBuffer* p0, UserInfo* userInfo);

        public abstract void invalidate();

        public virtual void setAuthListener(AuthListener authListener)
        {
            // Replaces any earlier listener, since only one is kept; passing null stops all event
            // forwarding.
            currentAuthListener = authListener;
        }

        protected void invalidSessionEvent()
        {
            // The field is read once into a local, so the null check and the call use the same
            // listener even if setAuthListener runs in between.
            AuthListener authListener = currentAuthListener;
            if (authListener != null)
            {
                authListener.onInvalidSession();
            }
        }

        protected void authenticationStartedEvent()
        {
            AuthListener authListener = currentAuthListener;
            if (authListener != null)
            {
                authListener.onAuthenticationStarted();
            }
        }

        protected void asyncAuthnFinishedEvent()
        {
            AuthListener authListener = currentAuthListener;
            if (authListener != null)
            {
                authListener.onAsyncAuthenticationFinished();
            }
        }

    }
}
