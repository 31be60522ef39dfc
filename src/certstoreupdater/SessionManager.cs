using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using device.clnt;

using pkcs11.certstoreupdater;

namespace certstoreupdater
{
    /// <summary>
    /// Wraps a native user-info handle and forwards session events to an optional listener; every
    /// event helper is a no-op while no listener is set.
    /// </summary>
    public class SessionManager : IDisposable
    {
        /// <summary>
        /// Invalidates the native user info first, then tells the listener, so the listener already
        /// sees the session as invalid.
        /// </summary>
        public unsafe void invalidate()
        {
            Native.InvalidateUserInfo(m_userInfo.op_MemberSelection());
            invalidSessionEvent();
        }


        /// <summary>
        /// Passing null turns off all later event notifications.
        /// </summary>
        public void setAuthListener(AuthListener authListener)
        {
            m_authListener = authListener;
        }


        public bool isSessionOpen()
        {
            return m_isOpen;
        }


        private bool needsAuthz(ServiceOperation operation)
        {
            return m_sessionManager.needsAuthz(operation);
        }


        private void authenticationStartedEvent()
        {
            if (m_authListener != null)
            {
                m_authListener.onAuthenticationStarted();
            }
        }


        private void asyncAuthnFinishedEvent()
        {
            if (m_authListener != null)
            {
                m_authListener.onAsyncAuthenticationFinished();
            }
        }

        private void invalidSessionEvent()
        {
            if (m_authListener != null)
            {
                m_authListener.onInvalidSession();
            }
        }





        public void Placeholder()
        {

        }

        /// <summary>
        /// Disposing with true releases the user-info handle; the empty try keeps that release in a
        /// finally block.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			if (A_0)
			{
                try
                {

                }
                finally
                {
                    ((IDisposable)m_userInfo).Dispose();
                }
			}
		}
		//cerrar todo
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	

        private System.Resources.ResourceManager m_stringResources;

        private bool m_isOpen;

        readonly UserInfoHandle m_userInfo;

        AuthListener m_authListener;

        AbstractSessionManager m_sessionManager;
    }
}
