using System;
using System.Resources;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using pkcs11.certstoreupdater;

namespace certstoreupdater
{

	public partial class UpdaterApp : IDisposable
	{
        private InstallSettings m_installSettings;
        private CspSettings m_cspSettings;

		/// <summary>
		/// Resetting with null destroys and deletes the native PKCS#11 helper if one is held; a
		/// second call does nothing.
		/// </summary>
		private unsafe void ReleaseOnDispose()
		{
			m_p11Lib.Reset(null);
		}

		private unsafe void ReleaseOnFinalize()
		{
			m_p11Lib.Reset(null);
		}
		public unsafe std.ce* pkcs11RootCerts()
		{
			return (std.ce*)p11Certs.GetRef();
		}
		public ResourceManager resourceManager()
		{
			return stringRes;
		}
		/// <summary>
		/// The settings are checked before anything is unregistered, then the certificate store
		/// view is refreshed.
		/// </summary>
		public void unregisterCerts()
		{
            checkSettings(m_installSettings);
			unregisterCertsOnly();
			refreshCertStoreCerts(m_installSettings);
		}


        // This method clears the certificate lists that are built during the execution
        // of the updater.
        private unsafe void clearCertLists()
        {
            // The package list from the card is cleared before the store list.
            Native.ClearCertListPackage(p11Certs.GetRef());

            Native.ClearCertList((std.fl*)certStoreCertList.GetRef());
        }



        public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}



		partial class SessionCloser : IDisposable
		{
			public SessionCloser(UpdaterApp app)
			{
				m_unregisterCerts = false;
				m_clearCertLists = false;
				m_p11LibReset = false;
				m_sessionManagerLogout = false;
				m_app = app;
            }

            public unsafe void op_FunctionCall()
			{
				m_unregisterCerts = true;
				// Certificates are unregistered while the card lists and library still exist,
				// because the lists are cleared and the library released only afterwards.
				m_app.unregisterCerts();

				m_clearCertLists = true;
				m_app.clearCertLists();

				m_p11LibReset = true;
				m_app.m_p11Lib.Reset(null);

				m_sessionManagerLogout = true;
				// Logout is the last step, after the PKCS#11 library has been reset.
				m_app.m_sessionManager.logout();
            }

			protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
			{
				if (A_0)
				{
					ReleaseOnDispose();
				}
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

            bool m_unregisterCerts;

			bool m_clearCertLists;

			bool m_p11LibReset;

			bool m_sessionManagerLogout;

			UpdaterApp m_app;
		}

		/// <summary>
		/// Nested finally blocks make every handle get disposed even if an earlier release throws;
		/// the finalizer path only resets the library.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			if (A_0)
			{
				try
				{
					m_p11Lib.Reset(null);
				}
				finally
				{
					try
					{
						((IDisposable)m_p11Lib).Dispose();
					}
					finally
					{
						try
						{
							((IDisposable)certStoreCertList).Dispose();
						}
						finally
						{
							((IDisposable)p11Certs).Dispose();
						}
					}
				}
				return;
			}
			m_p11Lib.Reset(null);
		}

		readonly Pkcs11CertListHandle p11Certs;

		readonly CertStoreListHandle certStoreCertList;

        private ResourceManager stringRes;

		readonly Pkcs11LibraryHandle m_p11Lib;

		SessionManager m_sessionManager;
	}
}
