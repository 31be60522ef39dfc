/*
 * Owns a native CertListPackage. GetRef and op_MemberSelection both lend the pointer, Reset swaps
 * in a new one after destroying and deleting the old one, and disposal resets to null.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using pkcs11.certstoreupdater;

unsafe internal partial class Pkcs11CertListHandle: IDisposable
{
    public CertListPackage* GetRef()
    {
        return m_ptr;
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

    public Pkcs11CertListHandle(CertListPackage* ptr)
    {
        m_ptr = ptr;
    }

    public CertListPackage* op_MemberSelection()
    {
        return m_ptr;
    }

    /// <summary>
    /// Reset with the pointer already held is a no-op. With null it frees the package and leaves
    /// the handle empty, so later GetRef calls return null.
    /// </summary>
    public void Reset(CertListPackage* ptr)
    {
        CertListPackage* current = m_ptr;
        if (ptr != current)
        {
            if (current != null)
            {
                Native.DestroyCertListPackage(current);
                Native.delete(current);
            }
            m_ptr = ptr;
        }
    }

    private CertListPackage* m_ptr;

    private void ReleaseOnDispose()
    {
        Reset(null);
    }

    private void ReleaseOnFinalize()
    {
        Reset(null);
    }
}
