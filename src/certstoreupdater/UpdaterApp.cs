/*
 * Copies the smart card's certificates into the current user's certificate stores and removes them
 * again. openSession checks the settings, logs in, loads the PKCS#11 library named in the install
 * settings, reads the card's own, root, CA and other certificates into a native package, and
 * registers them. registerCerts and unregisterCerts then refresh the list of card certificates
 * that the stores hold. closeSession undoes all of this in a fixed order through SessionCloser.
 * The native package, the store list and the library handle are owned here and freed on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using pkcs11.certstoreupdater;

namespace certstoreupdater
{

	public partial class UpdaterApp : IDisposable
	{
        private InstallSettings m_installSettings;
        private CspSettings m_cspSettings;

		public unsafe UpdaterApp(InstallSettings installSettings, CspSettings cspSettings, SessionManager sessionManager, ResourceManager stringResources)
		{
			m_installSettings = installSettings;
			m_cspSettings = cspSettings;
			m_sessionManager = sessionManager;
			stringRes = stringResources;
			// The lists exist from construction, while the library stays unloaded until
			// openSession.
			p11Certs = new Pkcs11CertListHandle(Native.CreateCertListPackage());
			certStoreCertList = new CertStoreListHandle(Native.CreateCertList());
			m_p11Lib = new Pkcs11LibraryHandle();
		}

		/// <summary>
		/// Open while the user is logged in and the card's library is loaded.
		/// </summary>
		public unsafe bool isSessionOpen()
		{
			return m_sessionManager.isSessionOpen() && m_p11Lib.GetPointer() != null;
		}

		/// <summary>
		/// Logs in, loads the card's library, reads its certificates and registers them. A failure
		/// after the login unloads the library and empties the lists.
		/// </summary>
		public unsafe void openSession()
		{
			// Settings are checked before login, so a bad configuration fails without contacting
			// the server.
			checkSettings(m_installSettings);
			m_sessionManager.login();
			try
			{
				// Reset unloads any library from a previous session before the new one is kept.
				m_p11Lib.Reset(Native.CreatePkcs11Helper(m_installSettings.pkcs11Library()));
				Native.ClearCertListPackage(p11Certs.GetRef());
				Pkcs11Helper.readCertificates(m_p11Lib.GetPointer(), p11Certs.GetRef());
				registerCerts();
			}
			catch
			{
				// The login is kept; only the lists and the library are dropped before the error
				// reaches the caller.
				clearCertLists();
				m_p11Lib.Reset(null);
				throw;
			}
		}

		public void closeSession()
		{
			// Dispose runs whatever steps op_FunctionCall did not reach, so one failed step does
			// not stop the rest of the teardown.
			using (SessionCloser closer = new SessionCloser(this))
			{
				closer.op_FunctionCall();
			}
		}

		/// <summary>
		/// Own certificates always go to their store; root, CA and other ones only when their
		/// Register setting is on.
		/// </summary>
		public void registerCerts()
		{
			checkSettings(m_installSettings);
			updateStores(true);
			refreshCertStoreCerts(m_installSettings);
		}

		/// <summary>
		/// Removes what registerCerts added, by the same settings.
		/// </summary>
		public void unregisterCertsOnly()
		{
			updateStores(false);
		}

		private unsafe void updateStores(bool add)
		{
			updateStore(pkcs11OwnCerts(), m_installSettings.ownCertificateStore(), add);
			// The settings are read at each call. If a Register setting was switched off after
			// registering, unregistering leaves those certificates in their store.
			if (m_cspSettings.getRegisterRootCerts())
			{
				updateStore(pkcs11RootCerts(), m_installSettings.rootCertificateStore(), add);
			}
			if (m_cspSettings.getRegisterCaCerts())
			{
				updateStore(pkcs11CaCerts(), m_installSettings.caCertificateStore(), add);
			}
			if (m_cspSettings.getRegisterOthersCerts())
			{
				updateStore(pkcs11OtherCerts(), m_installSettings.othersCertificateStore(), add);
			}
		}

		private unsafe void updateStore(std.CertList* certs, string storeName, bool add)
		{
			// Each store is opened read-write once per call and closed by the using block even if
			// Add or Remove throws.
			using (X509Store store = openStore(storeName, OpenFlags.ReadWrite))
			{
				foreach (X509Certificate2 cert in Native.Certs(certs))
				{
					if (add)
					{
						store.Add(cert);
					}
					else
					{
						store.Remove(cert);
					}
				}
			}
		}

		private X509Store openStore(string storeName, OpenFlags flags)
		{
			X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
			try
			{
				// The store is closed before wrapping, so a failed open leaves no store handle
				// behind. The new exception's message is the store name and its cause is the
				// original error.
				store.Open(flags);
			}
			catch (Exception ex)
			{
				store.Close();
				throw new UpdaterException_OpenCertStoreFailed(storeName, ex);
			}
			return store;
		}

		/// <summary>
		/// Lists the card's certificates that the user's stores now hold.
		/// </summary>
		public unsafe void refreshCertStoreCerts(InstallSettings installSettings)
		{
			List<X509Certificate2> inStores = Native.Certs(certStoreCertList.GetRef());
			inStores.Clear();
			string[] storeNames = { installSettings.ownCertificateStore(), installSettings.rootCertificateStore(),
				installSettings.caCertificateStore(), installSettings.othersCertificateStore() };
			List<X509Certificate2> cardCerts = new List<X509Certificate2>();
			cardCerts.AddRange(Native.Certs(pkcs11OwnCerts()));
			cardCerts.AddRange(Native.Certs(pkcs11RootCerts()));
			cardCerts.AddRange(Native.Certs(pkcs11CaCerts()));
			cardCerts.AddRange(Native.Certs(pkcs11OtherCerts()));
			// Every store is checked against every card certificate by thumbprint. A certificate
			// held by two of the stores is added twice, and one found in a store other than its
			// own still counts.
			foreach (string storeName in storeNames)
			{
				using (X509Store store = openStore(storeName, OpenFlags.ReadOnly))
				{
					foreach (X509Certificate2 cert in cardCerts)
					{
						// validOnly is false, so expired or untrusted certificates are still
						// matched.
						if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0)
						{
							inStores.Add(cert);
						}
					}
				}
			}
		}

		/// <summary>
		/// The card's library and the four store names must be set.
		/// </summary>
		public void checkSettings(InstallSettings installSettings)
		{
			if (string.IsNullOrEmpty(installSettings.pkcs11Library()) || string.IsNullOrEmpty(installSettings.ownCertificateStore())
				|| string.IsNullOrEmpty(installSettings.rootCertificateStore()) || string.IsNullOrEmpty(installSettings.caCertificateStore())
				|| string.IsNullOrEmpty(installSettings.othersCertificateStore()))
			{
				throw new UpdaterException_InvalidConfiguration(stringRes.GetString("error.message.invalidConfiguration"));
			}
		}

		public unsafe std.CertList* pkcs11CaCerts()
		{
			// Points inside the package, so it is valid only while p11Certs holds that package.
			return &p11Certs.GetRef()->ca;
		}

		public unsafe std.CertList* pkcs11OwnCerts()
		{
			return &p11Certs.GetRef()->own;
		}

		public unsafe std.CertList* pkcs11OtherCerts()
		{
			return &p11Certs.GetRef()->other;
		}

		private unsafe void ReleaseOnDispose()
		{
			m_p11Lib.Reset(null);
		}

		private unsafe void ReleaseOnFinalize()
		{
			m_p11Lib.Reset(null);
		}
		public unsafe std.CertList* pkcs11RootCerts()
		{
			return (std.CertList*)p11Certs.GetRef();
		}
		public ResourceManager resourceManager()
		{
			return stringRes;
		}
		/// <summary>
		/// Unlike unregisterCertsOnly, this checks the settings first and refreshes the store list
		/// afterwards.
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
            // Both lists are emptied, not freed; their handles still own them until Dispose.
            Native.ClearCertListPackage(p11Certs.GetRef());

            Native.ClearCertList(certStoreCertList.GetRef());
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

			/// <summary>
			/// Runs the steps that an exception in op_FunctionCall skipped; their own errors give way
			/// to the first one.
			/// </summary>
			private unsafe void ReleaseOnDispose()
			{
				// Each flag is set before its step runs, so the step that threw is not run again.
				// Example: if unregisterCerts throws, Dispose clears the lists, unloads the
				// library and logs out, and then the store error reaches the caller.
				if (!m_clearCertLists)
				{
					m_clearCertLists = true;
					try { m_app.clearCertLists(); } catch (Exception) { }
				}
				if (!m_p11LibReset)
				{
					m_p11LibReset = true;
					try { m_app.m_p11Lib.Reset(null); } catch (Exception) { }
				}
				if (!m_sessionManagerLogout)
				{
					m_sessionManagerLogout = true;
					try { m_app.m_sessionManager.logout(); } catch (Exception) { }
				}
			}

            public unsafe void op_FunctionCall()
			{
				// Order matters: certificates leave the stores while the lists still name them,
				// and the library is unloaded before logout.
				m_unregisterCerts = true;
				m_app.unregisterCerts();

				m_clearCertLists = true;
				m_app.clearCertLists();

				m_p11LibReset = true;
				m_app.m_p11Lib.Reset(null);

				m_sessionManagerLogout = true;
				m_app.m_sessionManager.logout();
            }

			protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
			{
				if (disposing)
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

		[HandleProcessCorruptedStateExceptions]
		protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				// The nested finally blocks make sure each later handle is disposed even if an
				// earlier step throws.
				try
				{
					m_p11Lib.Reset(null);
				}
				finally
				{
					try
					{
						m_p11Lib.Dispose();
					}
					finally
					{
						try
						{
							certStoreCertList.Dispose();
						}
						finally
						{
							p11Certs.Dispose();
						}
					}
				}
				return;
			}
			// On the finalizer path only the library is unloaded; the certificate handles are not
			// touched.
			m_p11Lib.Reset(null);
		}

		readonly Pkcs11CertListHandle p11Certs;

		readonly CertStoreListHandle certStoreCertList;

        private ResourceManager stringRes;

		readonly Pkcs11LibraryHandle m_p11Lib;

		SessionManager m_sessionManager;
	}
}
