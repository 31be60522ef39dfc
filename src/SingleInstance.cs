/*
 * Wraps a named system mutex whose creation tells whether another process already holds the name;
 * createdNew reports this and Dispose releases ownership.
 */
using System;
using System.Threading;

class SingleInstance : IDisposable
{
    private Mutex m_mutex;
    private bool m_createdNew;

    public SingleInstance (String mutexName)
    {
        this.m_mutex = new Mutex(true, mutexName, out this.m_createdNew);
    }

    public bool createdNew()
    {
        return m_createdNew;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.m_mutex.ReleaseMutex();
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}
