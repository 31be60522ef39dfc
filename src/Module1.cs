using System;
using System.Runtime.InteropServices;

internal class Module1
{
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
