/*
 * Creates an activation context from a resource of shell32.dll in the system directory and
 * activates it on the constructing thread. Dispose deactivates it, using the cookie from
 * activation, and then releases the context. Any failure, including missing kernel32 entry points,
 * leaves the scope inactive instead of throwing, so callers check adquired(), and Dispose can be
 * called in any state.
 */
using System;
using System.Runtime.InteropServices;

namespace certstoreupdater
{
    /// <summary>
    /// Activates the common controls v6 activation context (the one shell32 carries) for as long as
    /// the scope lives; adquired() is false where no such context can be made.
    /// </summary>
    internal class ActivationContextScope : IDisposable
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ACTCTX
        {
            public int cbSize;
            public uint dwFlags;
            public string lpSource;
            public ushort wProcessorArchitecture;
            public ushort wLangId;
            public string lpAssemblyDirectory;
            public IntPtr lpResourceName;
            public string lpApplicationName;
            public IntPtr hModule;
        }

        private const uint ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID = 0x4;
        private const uint ACTCTX_FLAG_RESOURCE_NAME_VALID = 0x8;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateActCtx(ref ACTCTX actctx);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr lpCookie);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeactivateActCtx(uint dwFlags, IntPtr lpCookie);

        [DllImport("kernel32.dll")]
        private static extern void ReleaseActCtx(IntPtr hActCtx);

        /// <summary>
        /// CreateActCtx returns INVALID_HANDLE_VALUE (-1) on failure, so -1, not zero, marks "no
        /// context".
        /// </summary>
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);
        private IntPtr m_context = InvalidHandle;
        private IntPtr m_cookie;
        private bool m_adquired;

        public ActivationContextScope()
        {
            // DllNotFoundException or EntryPointNotFoundException, which occur where kernel32 or
            // these functions are absent, leave m_adquired false.
            try
            {
                ACTCTX context = new ACTCTX();
                context.cbSize = Marshal.SizeOf(typeof(ACTCTX));
                // These flags make CreateActCtx read lpAssemblyDirectory and lpResourceName, which
                // it otherwise ignores.
                context.dwFlags = ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID | ACTCTX_FLAG_RESOURCE_NAME_VALID;
                context.lpSource = "shell32.dll";
                context.lpAssemblyDirectory = Environment.SystemDirectory;
                // An integer resource ID passed as a pointer value, as MAKEINTRESOURCE does.
                context.lpResourceName = (IntPtr)124;
                m_context = CreateActCtx(ref context);
                // ActivateActCtx is skipped when creation failed; a context that was created but
                // failed to activate stays in m_context, and Dispose still releases it.
                m_adquired = m_context != InvalidHandle && ActivateActCtx(m_context, out m_cookie);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        public bool adquired()
        {
            return m_adquired;
        }

        public void Dispose()
        {
            // Deactivation comes before release; both fields are reset afterwards, so a second
            // Dispose does nothing.
            if (m_adquired)
            {
                DeactivateActCtx(0, m_cookie);
                m_adquired = false;
            }
            if (m_context != InvalidHandle)
            {
                ReleaseActCtx(m_context);
                m_context = InvalidHandle;
            }
        }
    }
}
