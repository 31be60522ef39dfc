/*
 * Bridges native structs and managed objects, with all struct and buffer memory coming from
 * Module1.@new and going back through Module1.delete. Managed objects (certificate lists, the
 * loaded PKCS#11 library, the agent) are stored in native fields as GCHandle pointers: NewHandle
 * creates them, Target resolves them, and FreeHandle releases them, disposing the object. Text
 * buffers hold NUL-terminated UTF-8. The Create functions allocate a struct and its handles. The
 * Destroy functions free only the handles and leave the struct's own memory allocated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using certstoreupdater;
using device.clnt;
using pkcs11.certstoreupdater;

namespace std
{
    /// <summary>
    /// A certificate list: the GCHandle of a List&lt;X509Certificate2&gt;.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CertList
    {
        public IntPtr list;
    }
}

namespace certstoreupdater
{
    /// <summary>
    /// Text or bytes in native memory; data is NUL-terminated, size excludes the NUL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct NativeBuffer
    {
        public sbyte* data;
        public ulong size;
    }
}

/// <summary>
/// Creates, clears and destroys the native structs; memory comes from Module1.@new and goes back
/// through delete.
/// </summary>
unsafe internal static class Native
{
    public static void delete(void* ptr)
    {
        Module1.delete(ptr);
    }

    /// <summary>
    /// GCHandle.Alloc makes a normal (strong) handle, so the target stays alive until FreeHandle
    /// frees it, and the IntPtr can be kept in native memory.
    /// </summary>
    public static IntPtr NewHandle(object target)
    {
        return GCHandle.ToIntPtr(GCHandle.Alloc(target));
    }

    public static T Target<T>(IntPtr handle) where T : class
    {
        // A zero handle gives null, so a struct whose handle FreeHandle has zeroed reads as having
        // no object; a live target of another type throws InvalidCastException.
        return handle == IntPtr.Zero ? null : (T)GCHandle.FromIntPtr(handle).Target;
    }

    /// <summary>
    /// Frees a GCHandle, disposing its object where it is IDisposable.
    /// </summary>
    public static void FreeHandle(ref IntPtr handle)
    {
        if (handle != IntPtr.Zero)
        {
            GCHandle gcHandle = GCHandle.FromIntPtr(handle);
            // The caller's field is zeroed before Dispose runs, so it no longer names the handle
            // even if Dispose throws, and a second FreeHandle call does nothing.
            handle = IntPtr.Zero;
            try
            {
                (gcHandle.Target as IDisposable)?.Dispose();
            }
            finally
            {
                // The handle is freed even when Dispose throws; that exception still propagates.
                gcHandle.Free();
            }
        }
    }

    // Buffers

    public static void SetBuffer(NativeBuffer* buffer, string text)
    {
        // The old contents are always freed first, so a null text leaves the buffer empty (data
        // null, size 0); buffer must not be null, and its data must be null or from Module1.@new.
        FreeBuffer(buffer);
        if (text == null)
        {
            return;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // One extra byte for the NUL: "héllo" is 6 UTF-8 bytes, so 7 bytes are allocated and size
        // becomes 6.
        buffer->data = (sbyte*)Module1.@new((ulong)bytes.Length + 1);
        Marshal.Copy(bytes, 0, (IntPtr)buffer->data, bytes.Length);
        buffer->data[bytes.Length] = 0;
        buffer->size = (ulong)bytes.Length;
    }

    public static string GetString(NativeBuffer* buffer)
    {
        // Unlike FreeBuffer, this accepts a null pointer; it reads exactly size bytes rather than
        // scanning to the NUL.
        if (buffer == null || buffer->data == null)
        {
            return null;
        }
        return Encoding.UTF8.GetString((byte*)buffer->data, (int)buffer->size);
    }

    public static void FreeBuffer(NativeBuffer* buffer)
    {
        // buffer itself is dereferenced, so it must not be null.
        if (buffer->data != null)
        {
            Module1.delete(buffer->data);
        }
        buffer->data = null;
        buffer->size = 0;
    }

    // Certificate lists

    public static List<X509Certificate2> Certs(std.CertList* list)
    {
        return Target<List<X509Certificate2>>(list->list);
    }

    public static std.CertList* CreateCertList()
    {
        // The caller owns both the native struct and the new empty list behind its handle.
        std.CertList* list = (std.CertList*)Module1.@new((ulong)sizeof(std.CertList));
        list->list = NewHandle(new List<X509Certificate2>());
        return list;
    }

    public static void ClearCertList(std.CertList* list)
    {
        // A destroyed list has a zero handle, so Certs gives null and clearing does nothing.
        List<X509Certificate2> certs = Certs(list);
        if (certs != null)
        {
            certs.Clear();
        }
    }

    public static void DestroyCertList(std.CertList* list)
    {
        // A List is not IDisposable, so this only frees the handle; the struct memory stays
        // allocated.
        FreeHandle(ref list->list);
    }

    public static CertListPackage* CreateCertListPackage()
    {
        // Each of the four lists gets its own handle; ClearCertListPackage and
        // DestroyCertListPackage walk the same four fields.
        CertListPackage* package = (CertListPackage*)Module1.@new((ulong)sizeof(CertListPackage));
        package->root.list = NewHandle(new List<X509Certificate2>());
        package->ca.list = NewHandle(new List<X509Certificate2>());
        package->own.list = NewHandle(new List<X509Certificate2>());
        package->other.list = NewHandle(new List<X509Certificate2>());
        return package;
    }

    public static void ClearCertListPackage(CertListPackage* package)
    {
        ClearCertList(&package->root);
        ClearCertList(&package->ca);
        ClearCertList(&package->own);
        ClearCertList(&package->other);
    }

    public static void DestroyCertListPackage(CertListPackage* package)
    {
        DestroyCertList(&package->root);
        DestroyCertList(&package->ca);
        DestroyCertList(&package->own);
        DestroyCertList(&package->other);
    }

    // PKCS#11 library

    public static Pkcs11Helper* CreatePkcs11Helper(string libraryPath)
    {
        Pkcs11Helper* helper = (Pkcs11Helper*)Module1.@new((ulong)sizeof(Pkcs11Helper));
        try
        {
            helper->library = NewHandle(Pkcs11Helper.loadLibrary(libraryPath));
        }
        catch
        {
            // If loadLibrary throws, the struct memory is given back before rethrowing, so the
            // caller gets no pointer.
            Module1.delete(helper);
            throw;
        }
        return helper;
    }

    public static void DestroyPkcs11Helper(Pkcs11Helper* helper)
    {
        // FreeHandle disposes the library, since Pkcs11Interop's IPkcs11Library is IDisposable.
        FreeHandle(ref helper->library);
    }

    // User info

    public static void InvalidateUserInfo(UserInfo* userInfo)
    {
        if (userInfo != null)
        {
            // Only the flag is cleared; the user and token buffers stay allocated.
            userInfo->valid = 0;
        }
    }

    // Agent

    public static AgentHelper* CreateAgentHelper(SessionManager sessionManager)
    {
        AgentHelper* helper = (AgentHelper*)Module1.@new((ulong)sizeof(AgentHelper));
        // Agent's constructor captures the calling thread's SynchronizationContext and starts its
        // listener, so the calling thread is the one its requests run on.
        helper->agent = NewHandle(new Agent(sessionManager));
        return helper;
    }

    public static void DestroyAgentHelper(AgentHelper* helper)
    {
        // FreeHandle calls Agent.Dispose, which stops the listener and waits up to two seconds for
        // its thread.
        FreeHandle(ref helper->agent);
    }
}
