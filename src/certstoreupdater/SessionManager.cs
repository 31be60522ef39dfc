/*
 * Keeps the user's login with the session server and hands out user tokens for operations. login
 * and the agent's login run init, notify the listener and call authN, which replaces the held
 * UserInfo only on success. authorize and signIdentities then read that UserInfo or ask authZ for
 * a separate one for the operation. m_isOpen and m_userInfo together make up the session state,
 * and an access-refused error from the server invalidates the session and tells the listener.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using device.clnt;

using pkcs11.certstoreupdater;

namespace certstoreupdater
{
    public class SessionManager : IDisposable
    {
        /// <summary>
        /// No session is open until a login succeeds. The listener starts unset, so events are
        /// dropped until setAuthListener is called.
        /// </summary>
        public SessionManager(AbstractSessionManager sessionManager, System.Resources.ResourceManager stringResources)
        {
            m_sessionManager = sessionManager;
            m_stringResources = stringResources;
            m_userInfo = new UserInfoHandle();
            m_isOpen = false;
        }

        /// <summary>
        /// Does nothing while a valid session is open; otherwise starts the session manager again
        /// and logs in.
        /// </summary>
        public void login()
        {
            if (isValidSession())
            {
                return;
            }
            m_sessionManager.init();
            authenticationStartedEvent();
            authN();
        }

        private unsafe void authN()
        {
            // The new record is handed to the server call along with the current UserInfo, which
            // is null on a first login. On failure only the new record is freed, and the current
            // session stays as it was.
            UserInfo* userInfo = (UserInfo*)Module1.@new((ulong)sizeof(UserInfo));
            try
            {
                m_sessionManager.authN(userInfo, m_userInfo.GetPointer());
            }
            catch
            {
                Module1.destroyUserInfo(userInfo);
                Module1.delete(userInfo);
                throw;
            }
            // Reset frees the previous record, so the old session data is gone once the new record
            // is stored.
            m_userInfo.Reset(userInfo);
            m_isOpen = true;
        }

        /// <summary>
        /// The session is closed even when the server's logout fails.
        /// </summary>
        public unsafe void logout()
        {
            if (!m_isOpen)
            {
                return;
            }
            try
            {
                // An exception here still reaches the caller, but only after the finally has
                // dropped the user data and closed the session.
                m_sessionManager.logout(m_userInfo.GetPointer());
            }
            finally
            {
                m_userInfo.Reset(null);
                m_isOpen = false;
            }
        }

        /// <summary>
        /// Open, marked valid and not expired.
        /// </summary>
        public unsafe bool isValidSession()
        {
            UserInfo* userInfo = m_userInfo.GetPointer();
            // expiry is compared with DateTime.UtcNow.Ticks, so it has to hold UTC ticks. A record
            // whose expiry equals the current tick already counts as expired.
            return m_isOpen && userInfo != null && userInfo->valid != 0 && DateTime.UtcNow.Ticks < userInfo->expiry;
        }

        public unsafe string userName()
        {
            UserInfo* userInfo = m_userInfo.GetPointer();
            // Null before the first successful login.
            return userInfo == null ? null : Native.GetString(&userInfo->user);
        }

        /// <summary>
        /// The agent's login: with no valid session, logs in and then always tells the listener
        /// that the asynchronous login finished, whatever its outcome.
        /// </summary>
        private void agentLogin()
        {
            if (isValidSession())
            {
                return;
            }
            try
            {
                m_sessionManager.init();
                authenticationStartedEvent();
                authN();
            }
            finally
            {
                asyncAuthnFinishedEvent();
            }
        }

        /// <summary>
        /// Authorizes an operation for the card's driver; answers "user token". An operation that
        /// needs authorization gets its own token through authZ.
        /// </summary>
        public unsafe string authorize(ServiceOperation operation)
        {
            agentLogin();
            if (!needsAuthz(operation))
            {
                UserInfo* userInfo = m_userInfo.GetPointer();
                // agentLogin either leaves a valid record or throws, so the pointer is set here.
                // Example: user "u1" with token "t9" gives "u1 t9".
                return Native.GetString(&userInfo->user) + " " + Native.GetString(&userInfo->token);
            }
            // The record for this operation is freed when the using block ends, after the string
            // has been built.
            using (UserInfoHandle authorized = authZ(operation))
            {
                return Native.GetString(&authorized.GetPointer()->user) + " " + Native.GetString(&authorized.GetPointer()->token);
            }
        }

        /// <summary>
        /// The user's sign identities (JSON), after authorizing ObtainPublicKeyInformations.
        /// </summary>
        public unsafe string signIdentities()
        {
            agentLogin();
            using (UserInfoHandle authorized = authZ(ServiceOperation.ObtainPublicKeyInformations))
            {
                NativeBuffer identities = default(NativeBuffer);
                try
                {
                    m_sessionManager.getSignIdentities(&identities, authorized.GetPointer());
                    // The string is built before the finally frees the native buffer.
                    return Native.GetString(&identities);
                }
                catch (UpdaterException_OAuthAccessNotAllowedError)
                {
                    // The server refused the session's token.
                    invalidate();
                    throw;
                }
                finally
                {
                    Native.FreeBuffer(&identities);
                }
            }
        }

        private unsafe UserInfoHandle authZ(ServiceOperation operation)
        {
            UserInfoHandle authorized = new UserInfoHandle();
            // Ownership of the new record passes to the caller on success; every failing path
            // disposes it before rethrowing.
            authorized.Reset((UserInfo*)Module1.@new((ulong)sizeof(UserInfo)));
            NativeBuffer operationName = default(NativeBuffer);
            Native.SetBuffer(&operationName, operation.ToString());
            try
            {
                m_sessionManager.authZ(authorized.GetPointer(), m_userInfo.GetPointer(), &operationName);
            }
            catch (UpdaterException_OAuthAccessNotAllowedError)
            {
                authorized.Dispose();
                // A refused token makes the whole session invalid, not just this operation.
                invalidate();
                throw;
            }
            catch
            {
                authorized.Dispose();
                throw;
            }
            finally
            {
                // Runs after either catch as well, so the name buffer is freed on every path.
                Native.FreeBuffer(&operationName);
            }
            return authorized;
        }

        public unsafe void invalidate()
        {
            // m_isOpen is left true, so a later logout still contacts the server.
            Native.InvalidateUserInfo(m_userInfo.op_MemberSelection());
            invalidSessionEvent();
        }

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

        [HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
                try
                {

                }
                finally
                {
                    // Disposal frees the user record without calling logout, so the server session
                    // is not ended here.
                    m_userInfo.Dispose();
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

        /// <summary>
        /// Owned native UserInfo. It is replaced through Reset, which frees the old record.
        /// </summary>
        readonly UserInfoHandle m_userInfo;

        AuthListener m_authListener;

        AbstractSessionManager m_sessionManager;
    }
}
