/*
 * Keeps one native PKCS#11 configuration object in a Pkcs11ConfigHandle together with a flag for
 * unsaved changes. load fills a new object from p11eidas.cnf in the configuration folder, setProxy
 * edits four of its fields, save passes it to savePkcs11Config only while changes are pending, and
 * CopyFrom swaps in a native copy of another instance's object. setProxy and save use the held
 * pointer, which is null until load or CopyFrom stores one.
 */
namespace certstoreupdater {
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.ExceptionServices;

    public class P11SettingsEidas : IDisposable {
        private readonly Pkcs11ConfigHandle m_p11Config;
        private string m_configFolder;
        private bool m_changesPendding;

        public P11SettingsEidas(string configFolder) {
            m_configFolder = configFolder;
            m_p11Config = new Pkcs11ConfigHandle();
            m_changesPendding = false;
        }

        /// <summary>
        /// Reads p11eidas.cnf from the configuration folder; no changes are pending after it.
        /// </summary>
        public unsafe void load() {
            string path = System.IO.Path.Combine(m_configFolder, "p11eidas.cnf");
            // Allocated before the try; the catch destroys and deletes it on any failure and
            // rethrows, so the handle never receives a half-filled object.
            pkcs11.certstoreupdater.Pkcs11ConfigEidas* config = (pkcs11.certstoreupdater.Pkcs11ConfigEidas*) Module1.@new( (ulong) sizeof(pkcs11.certstoreupdater.Pkcs11ConfigEidas) );
            // Fields are addressed by index: field i, for i from 1 to FieldCount-1, takes the
            // entry named by Keys[i-1], a section and key pair.
            NativeBuffer* fields = (NativeBuffer*) config;
            try {
                Native.SetBuffer( &config->path, path );
                using ( ConfigFile file = new ConfigFile( path ) ) {
                    file.load();
                    for ( int i = 1; i < pkcs11.certstoreupdater.Pkcs11ConfigEidas.FieldCount; i++ ) {
                        string[] key = pkcs11.certstoreupdater.Pkcs11ConfigEidas.Keys[i - 1];
                        // getVariable gives the empty string for a missing entry, so each of these
                        // fields is set even when the file lacks its key.
                        Native.SetBuffer( fields + i, file.getVariable( key[0], key[1] ) );
                    }
                }
            }
            catch {
                Module1.destroyPkcs11Config( config );
                Module1.delete( config );
                throw;
            }
            // Reset frees the previous object, so reloading drops unsaved proxy edits.
            this.m_p11Config.Reset( config );
            m_changesPendding = false;
        }

        /// <summary>
        /// Stores the proxy values; a change marks the configuration pending.
        /// </summary>
        public unsafe void setProxy( string host, string port, string user, string password ) {
            pkcs11.certstoreupdater.Pkcs11ConfigEidas* config = m_p11Config.GetRef();
            string[] values = { host, port, user, password };
            // The four proxy values go to consecutive fields starting at proxyHost, in the order
            // host, port, user, password.
            NativeBuffer* fields = &config->proxyHost;
            for ( int i = 0; i < values.Length; i++ ) {
                // Only differing text is rewritten, so passing the current values leaves nothing
                // pending.
                if ( Native.GetString( fields + i ) != values[i] ) {
                    Native.SetBuffer( fields + i, values[i] );
                    m_changesPendding = true;
                }
            }
        }

        public unsafe void save() {
			if ( m_changesPendding ) {
				Module1.savePkcs11Config( this.m_p11Config.op_MemberSelection() );
				m_changesPendding = false;
			}
        }

		public unsafe void CopyFrom( P11SettingsEidas other ) {
			pkcs11.certstoreupdater.Pkcs11ConfigEidas* memory = (pkcs11.certstoreupdater.Pkcs11ConfigEidas*) Module1.@new( 904ul );
			pkcs11.certstoreupdater.Pkcs11ConfigEidas* copied = null;
			bool constructed = false;
			try {
				if ( memory != null ) {
					pkcs11.certstoreupdater.Pkcs11ConfigEidas* source = other.m_p11Config.GetRef();
					copied = Module1.copyPkcs11Config( memory, source );
				}
				constructed = true;
			}
			finally {
				if ( !constructed ) {
					Module1.delete( memory );
				}
			}
			// Frees this instance's previous object; when allocation returned null, copied is null
			// and the handle is left empty.
			this.m_p11Config.Reset( copied );
			// The source's pending flag comes along, so save here writes only if the source had
			// unsaved changes.
			m_changesPendding = other.m_changesPendding;
		}

		public bool changesPending() {
			return m_changesPendding;
		}

		public unsafe pkcs11.certstoreupdater.Pkcs11ConfigEidas* config() {
			return m_p11Config.GetRef();
		}

		private P11SettingsEidas self() {
			return this;
		}

        public void ReleaseOwnedResources() {             }

        [HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
    
            if (disposing) {
                // Free any other managed objects here.
                try {
                }
                finally {

                    this.m_p11Config.Dispose();

                }
            }
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
