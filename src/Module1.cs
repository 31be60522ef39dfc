using System;
using System.Runtime.InteropServices;

internal class Module1
{
    [STAThread]
    internal static int Main()
    {
        return main();
    }

    /// <summary>
    /// C++ operator new: native memory, zeroed, freed by delete.
    /// </summary>
    internal static unsafe void* @new(ulong size)
    {
        IntPtr memory = Marshal.AllocHGlobal((IntPtr)(long)size);
        for (ulong i = 0; i < size; i++)
        {
            ((byte*)memory)[i] = 0;
        }
        return (void*)memory;
    }

    internal static unsafe void delete(void* ptr)
    {
        if (ptr != null)
        {
            Marshal.FreeHGlobal((IntPtr)ptr);
        }
    }

    /// <summary>
    /// The CRT heap of the mixed assembly; the native memory here is the process heap, ready at
    /// start.
    /// </summary>
    internal static void initializeCrtHeap()
    {
    }

    /// <summary>
    /// Destroys a PKCS#11 configuration: frees its texts, not the struct itself.
    /// </summary>
    internal static unsafe void destroyPkcs11Config(pkcs11.certstoreupdater.Pkcs11ConfigEidas* config)
    {
        certstoreupdater.NativeBuffer* fields = (certstoreupdater.NativeBuffer*)config;
        for (int i = 0; i < pkcs11.certstoreupdater.Pkcs11ConfigEidas.FieldCount; i++)
        {
            Native.FreeBuffer(fields + i);
        }
    }

    /// <summary>
    /// Copy constructor: fills target with copies of source's texts and returns target.
    /// </summary>
    internal static unsafe pkcs11.certstoreupdater.Pkcs11ConfigEidas* copyPkcs11Config(pkcs11.certstoreupdater.Pkcs11ConfigEidas* target, pkcs11.certstoreupdater.Pkcs11ConfigEidas* source)
    {
        certstoreupdater.NativeBuffer* to = (certstoreupdater.NativeBuffer*)target;
        certstoreupdater.NativeBuffer* from = (certstoreupdater.NativeBuffer*)source;
        for (int i = 0; i < pkcs11.certstoreupdater.Pkcs11ConfigEidas.FieldCount; i++)
        {
            to[i] = default(certstoreupdater.NativeBuffer);
            Native.SetBuffer(to + i, Native.GetString(from + i));
        }
        return target;
    }

    /// <summary>
    /// Saves a PKCS#11 configuration into its file; other keys of the file stay.
    /// </summary>
    internal static unsafe void savePkcs11Config(pkcs11.certstoreupdater.Pkcs11ConfigEidas* config)
    {
        certstoreupdater.NativeBuffer* fields = (certstoreupdater.NativeBuffer*)config;
        string path = Native.GetString(&config->path);
        using (certstoreupdater.ConfigFile file = new certstoreupdater.ConfigFile(path))
        {
            if (System.IO.File.Exists(path))
            {
                file.load();
            }
            for (int i = 1; i < pkcs11.certstoreupdater.Pkcs11ConfigEidas.FieldCount; i++)
            {
                string[] key = pkcs11.certstoreupdater.Pkcs11ConfigEidas.Keys[i - 1];
                file.setVariable(key[0], key[1], Native.GetString(fields + i) ?? "");
            }
            file.save();
        }
    }

    /// <summary>
    /// Destroys a user record: frees its texts, not the struct itself.
    /// </summary>
    internal static unsafe void destroyUserInfo(device.clnt.UserInfo* userInfo)
    {
        Native.FreeBuffer(&userInfo->user);
        Native.FreeBuffer(&userInfo->token);
    }

    [STAThread]
    internal static int main()
    {
        App app = new App();
        // Returning before settings load or the session opens means a second copy never touches
        // settings or the signing service; exit code 0 marks this as a normal exit.
        if (!app.checkSingleInstance())
        {
            return 0;
        }
        certstoreupdater.UpdaterSettings settings = new certstoreupdater.UpdaterSettings(app.getStringResources());
        settings.load();
        certstoreupdater.EidasSessionManager eidasSessionManager = new certstoreupdater.EidasSessionManager(settings, app.getStringResources());
        System.Windows.Forms.Form mainForm = new certstoreupdater.MainEidasForm(app.getStringResources(), settings, eidasSessionManager);
        return app.show(mainForm);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsWindowsVistaOrLater()
    {
        // Major version 6 is Vista, so any later Windows passes this check.
        return Environment.OSVersion.Version.Major >= 6;
    }
}
