/*
 * Owns one native AgentHelper pointer. Reset destroys and deletes the held helper before taking a
 * new one, and both disposal paths reset to null, so the helper is freed once and the handle ends
 * empty.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using pkcs11.certstoreupdater;

unsafe internal partial class AgentHandle: IDisposable
{
    public AgentHandle()
    {
        m_ptr = null;
    }

    private AgentHelper* m_ptr;

    /// <summary>
    /// Passing the pointer already held does nothing, so it is never freed while still stored.
    /// </summary>
    public void Reset(AgentHelper* ptr)
    {
        AgentHelper* current = m_ptr;
        if (ptr != current)
        {
            if (current != null)
            {
                Native.DestroyAgentHelper(current);
                Native.delete(current);
            }
            m_ptr = ptr;
        }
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
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void ReleaseOnDispose()
    {
        Reset(null);
    }

    private void ReleaseOnFinalize()
    {
        Reset(null);
    }
}
