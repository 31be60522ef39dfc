using System;

namespace certstoreupdater
{
    /// <summary>
    /// The sign identities last fetched from the server (JSON), in native memory.
    /// </summary>
    public unsafe class SignIdentityStore : IDisposable
    {
        private NativeBuffer m_identities;

        public void set(string identities)
        {
            fixed (NativeBuffer* buffer = &m_identities)
            {
                Native.SetBuffer(buffer, identities);
            }
        }

        public void Release()
        {
            fixed (NativeBuffer* buffer = &m_identities)
            {
                Native.FreeBuffer(buffer);
            }
        }

        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }
    }
}
