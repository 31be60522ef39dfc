using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;

namespace certstoreupdater {
	/**
	 * This listener is called when authentication has started/stopped. The proper UI is produced by it.
	 */
	public interface AuthListener {
		/// <summary>
		/// Called when login begins, so the interface can show its login state.
		/// </summary>
		void onAuthenticationStarted();

		void onAsyncAuthenticationFinished();

		/// <summary>
		/// Called when the session is no longer valid.
		/// </summary>
		void onInvalidSession();

	}

} // namespace certstoreupdater
