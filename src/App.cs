/*
 * Sets up the process before the tray form runs. It installs global handlers that turn uncaught
 * exceptions, on the UI thread or any other, into an error dialog. It then sets the UI culture
 * from the installed language, loads the string table and applies the WinForms rendering defaults.
 * checkSingleInstance uses a named mutex to detect another running copy and relies on the strings
 * the constructor loaded; show then runs the message loop.
 */
using System;
using System.Text;
using System.Windows.Forms;
using certstoreupdater;
using System.Resources;
using System.Threading;
using System.Globalization;

class App
{
    private ResourceManager m_stringResources;
    /// <summary>
    /// Keeps the SingleInstance, and so its named mutex, reachable for as long as this App is.
    /// </summary>
    private SingleInstance m_single;

    public App()
    {
        Module1.initializeCrtHeap();
        // Handlers are installed first so a failure in the rest of the setup already reaches the
        // error dialog. CatchException must be set before any window is created, or WinForms
        // refuses the mode.
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandled);
        Application.ThreadException += new ThreadExceptionEventHandler(OnUnhandledThread);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        // Set before the ResourceManager is used so GetString returns the installed language's
        // strings.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo(InstallSettings.getInstalledLanguage());
        m_stringResources = new ResourceManager("certstoreupdater.certstoreupdater.strings", System.Reflection.Assembly.GetExecutingAssembly());

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

    }

    public ResourceManager getStringResources()
    {
        return m_stringResources;
    }

    /// <summary>
    /// Runs the message loop with the form until it closes; the exit code is 0. The form starts
    /// minimized, which hides it in the tray.
    /// </summary>
    public int show(Form form)
    {
        form.WindowState = FormWindowState.Minimized;
        Application.Run(form);
        return 0;
    }

    public bool checkSingleInstance()
    {
        //CONFIGURAR EL PROCESO SOLO PUEDE INICIARSE UNA VEZ
        SingleInstance single = new SingleInstance("VirtualSmartCardEidasIsRunning");
        m_single = single;
        if (!single.createdNew())
        {
            ErrorDialog errorDialog = new ErrorDialog(System.IntPtr.Zero, m_stringResources);
            ErrorContext.Value errorContext = new ErrorContext.Value("error.context.openapplication");
            errorDialog.show(errorContext, m_stringResources.GetString("error.message.applicationRunning"));
            return false;
        }
        return true;
    }

    public static void OnUnhandledThread(object sender, ThreadExceptionEventArgs e)
    {
        // A static handler cannot reach the instance field, so each loads its own copy of the same
        // string table.
        ResourceManager stringResources =	new ResourceManager("certstoreupdater.certstoreupdater.strings", System.Reflection.Assembly.GetExecutingAssembly());
        ErrorDialog errorDialog = new ErrorDialog(System.IntPtr.Zero, stringResources);
        ErrorContext.Value errorContext = new ErrorContext.Value("error.context.openapplication");
        errorDialog.show(errorContext, e.Exception);
        Application.ExitThread();
    }

    public static void OnUnhandled(object sender, UnhandledExceptionEventArgs eventArgs) 
    {
        ResourceManager stringResources = new ResourceManager("certstoreupdater.certstoreupdater.strings", System.Reflection.Assembly.GetExecutingAssembly());

        // ExceptionObject need not be an Exception; in that case null is passed to the dialog.
        Exception exception = eventArgs.ExceptionObject as Exception;
        ErrorDialog errorDialog = new ErrorDialog(System.IntPtr.Zero, stringResources);
        errorDialog.show(new ErrorContext.Value("error.context.openapplication"), exception);
        Application.Exit();
    }
}
