/*
 * Owns one native Pkcs11ConfigEidas object through a raw pointer and releases it when the pointer
 * is replaced or the handle is disposed. Reset is the single release path: Dispose and both
 * release helpers call Reset(null), and Reset passes the old object to destroyPkcs11Config and
 * then delete only when a different pointer arrives. GetRef and op_MemberSelection hand out the
 * pointer while the handle keeps ownership.
 */
using System;
using System.Runtime.ExceptionServices;

internal partial class Pkcs11ConfigHandle : IDisposable
{
    private unsafe pkcs11.certstoreupdater.Pkcs11ConfigEidas* m_ptr;

    public unsafe Pkcs11ConfigHandle()
    {
        m_ptr = null;
    }

    public unsafe pkcs11.certstoreupdater.Pkcs11ConfigEidas* GetRef()
    {
        return m_ptr;
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            ReleaseOnDispose();
        }
        else
        {
            ReleaseOnFinalize();
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    public unsafe pkcs11.certstoreupdater.Pkcs11ConfigEidas* op_MemberSelection()
    {
        return m_ptr;
    }

    public unsafe void Reset(pkcs11.certstoreupdater.Pkcs11ConfigEidas* ptr)
    {
        pkcs11.certstoreupdater.Pkcs11ConfigEidas* current = m_ptr;
        // Passing the pointer already held does nothing, so Reset(GetRef()) never releases the
        // object in use.
        if (ptr != current)
        {
            if (current != null)
            {
                Module1.destroyPkcs11Config(current);
                Module1.delete(current);
            }
            m_ptr = ptr;
        }
    }

    private unsafe void ReleaseOnDispose()
    {
        Reset(null);
    }

    private unsafe void ReleaseOnFinalize()
    {
        Reset(null);
    }
}
