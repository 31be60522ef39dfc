/*
 * Holds one native UserInfo through a raw pointer and releases it when it is replaced or the
 * handle is disposed. Every release goes through Reset, which calls destroyUserInfo and then
 * delete on the old pointer only when a different one is passed. GetPointer, GetRef and
 * op_MemberSelection all return the pointer while the handle keeps ownership.
 */
using System;
using System.Runtime.ExceptionServices;

internal partial class UserInfoHandle : IDisposable
{
    private unsafe device.clnt.UserInfo* m_ptr;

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

    public unsafe UserInfoHandle()
    {
        m_ptr = null;
    }

    public unsafe device.clnt.UserInfo* op_MemberSelection()
    {
        return m_ptr;
    }

    public unsafe device.clnt.UserInfo* GetPointer()
    {
        return m_ptr;
    }

    public unsafe device.clnt.UserInfo* GetRef()
    {
        return m_ptr;
    }

    public unsafe void Reset(device.clnt.UserInfo* ptr)
    {
        device.clnt.UserInfo* current = m_ptr;
        // Same-pointer calls are ignored, so resetting to the held value keeps that object alive.
        if (ptr != current)
        {
            if (current != null)
            {
                Module1.destroyUserInfo(current);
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
