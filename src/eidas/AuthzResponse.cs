using System;
using System.Runtime.InteropServices;
using certstoreupdater;

namespace eidas.clnt
{
    /// <summary>
    /// The authorization response that the redirect carries: code, state and error.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AuthzResponse
    {
        public NativeBuffer code;
        public NativeBuffer state;
        public NativeBuffer error;
    }

    public enum BrowserType
    {
        Login,
        Authz
    }

    /// <summary>
    /// Owns a native AuthzResponse, freed with its texts on Dispose.
    /// </summary>
    public unsafe class AuthzResponseBuffer : IDisposable
    {
        private AuthzResponse* m_ptr;

        public AuthzResponseBuffer()
        {
            m_ptr = (AuthzResponse*)Module1.@new((ulong)sizeof(AuthzResponse));
        }

        public AuthzResponse* GetPointer()
        {
            return m_ptr;
        }

        public void Dispose()
        {
            if (m_ptr != null)
            {
                Native.FreeBuffer(&m_ptr->code);
                Native.FreeBuffer(&m_ptr->state);
                Native.FreeBuffer(&m_ptr->error);
                Module1.delete(m_ptr);
                m_ptr = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
