/*
 * Owns a native Pkcs11Helper, the loaded library. Reset frees the held helper before storing a new
 * one, Release hands it back without freeing it, and disposal resets to null.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using pkcs11.certstoreupdater;

unsafe internal partial class Pkcs11LibraryHandle: IDisposable
{
    public Pkcs11Helper* GetPointer()
    {
        return m_ptr;
    }

    /// <summary>
    /// Passing the same pointer again does nothing, which keeps a helper from being freed while it
    /// is still held.
    /// </summary>
    public void Reset(Pkcs11Helper* ptr)
    {
        Pkcs11Helper* current = m_ptr;
        if (ptr != current)
        {
            if (current != null)
            {
                Native.DestroyPkcs11Helper(current);
                Native.delete(current);
            }
            m_ptr = ptr;
        }
    }

    public void Reset()
    {
        this.Reset(null);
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

    public Pkcs11LibraryHandle(Pkcs11Helper* ptr)
    {
        m_ptr = ptr;
    }

    public Pkcs11LibraryHandle()
    {
        m_ptr = null;
    }

    public Pkcs11Helper* op_MemberSelection()
    {
        return m_ptr;
    }

    /// <summary>
    /// The caller takes ownership: Reset and Dispose no longer free this helper, so it has to be
    /// destroyed and deleted elsewhere.
    /// </summary>
    public Pkcs11Helper* Release()
    {
        Pkcs11Helper* rval = m_ptr;
        m_ptr = null;
        return rval;
    }

    private Pkcs11Helper* m_ptr;

    private void ReleaseOnDispose()
    {
        Reset(null);
    }

    private void ReleaseOnFinalize()
    {
        Reset(null);
    }
}
