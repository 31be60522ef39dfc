namespace certstoreupdater {
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.ExceptionServices;

    public class P11SettingsEidas : IDisposable {
        private readonly Pkcs11ConfigHandle m_p11Config;
        private string m_configFolder;
        private bool m_changesPendding;

        /// <summary>
        /// Changes are written only when some are pending, and the pending flag is then cleared.
        /// </summary>
        public unsafe void save() {
			if ( m_changesPendding ) {
				Module1.cka( this.m_p11Config.op_MemberSelection() );
				m_changesPendding = false;
			}
        }

		public unsafe void CopyFrom( P11SettingsEidas other ) {
			// Allocates native storage of 904 bytes for a copy of the other instance's
			// configuration.
			pkcs11.certstoreupdater.Pkcs11ConfigEidas* memory = (pkcs11.certstoreupdater.Pkcs11ConfigEidas*) Module1.@new( 904ul );
			pkcs11.certstoreupdater.Pkcs11ConfigEidas* copied = null;
			bool constructed = false;
			try {
				if ( memory != null ) {
					pkcs11.certstoreupdater.Pkcs11ConfigEidas* source = other.m_p11Config.GetRef();
					copied = Module1.cjz( memory, source );
				}
				constructed = true;
			}
			finally {
				// The memory is freed only when something threw before the copy finished; on
				// success the handle below takes ownership of it.
				if ( !constructed ) {
					Module1.delete( (void*) memory );
				}
			}
			// Reset frees the configuration held before, so any pointer obtained earlier from
			// config() no longer points to valid memory.
			this.m_p11Config.Reset( copied );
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
