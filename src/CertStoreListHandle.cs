/*
 * Holds a native std.CertList pointer given at construction and destroys and deletes it on either
 * disposal path; GetRef lends the pointer without giving up ownership.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

unsafe internal partial class CertStoreListHandle: IDisposable
{
    public std.CertList* GetRef()
    {
        return this.m_ptr;
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            ReleaseOnDispose();
            return;
        }
        ReleaseOnFinalize();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public CertStoreListHandle(std.CertList* ptr)
    {
        m_ptr = ptr;
    }

    private std.CertList* m_ptr;

    private void ReleaseOnDispose()
    {
        // The field is cleared before freeing, so a second Dispose finds null and frees nothing.
        std.CertList* ptr = m_ptr;
        m_ptr = null;
        if (ptr != null)
        {
            Native.DestroyCertList(ptr);
            Native.delete(ptr);
        }
    }

    private void ReleaseOnFinalize()
    {
        ReleaseOnDispose();
    }
}
