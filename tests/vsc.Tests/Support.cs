/*
 * Shared support for the tests. Env sets things up once, under a lock: the installed build, a
 * config folder holding p11eidas.cnf, two environment variables and a Python server process. Ui
 * runs each test body on one background STA thread that takes work from a blocking queue, and
 * Ui.Run calls Env.Ensure first, so every body runs after that setup. While a body runs, a
 * WinForms timer on the same thread records each new modal dialog in Dialogs and closes it or
 * leaves it open by the OnDialog handler; both are reset afterwards. Reflect reads, writes and
 * calls members by name, walking base types. Test parallelization is off for the assembly, since
 * these classes share static state, one port and one config file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace vsc.Tests
{
    /// <summary>
    /// What the tests share: the installation (stubs/install.sh), a signing-server stand-in on a
    /// port of their own, the browser engine stand-in, and one UI thread that runs every test body.
    /// </summary>
    static class Env
    {
        /// <summary>
        /// Fixed address. StartServer polls this URL whatever config it is given.
        /// </summary>
        public const string ServerUrl = "http://127.0.0.1:8941";
        /// <summary>
        /// Computed once, during static initialization, by walking up to the solution folder.
        /// </summary>
        public static readonly string Root = findRoot();
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "vsc-tests-p11");
        public static readonly string CspConfig = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".vsc", "cspeidas.cnf");
        public static readonly ResourceManager Strings = new ResourceManager("certstoreupdater.certstoreupdater.strings", typeof(certstoreupdater.UpdaterSettings).Assembly);
        private static Process s_server;
        public static readonly ConcurrentQueue<string> ServerLog = new ConcurrentQueue<string>();
        private static readonly object s_lock = new object();

        private static string findRoot()
        {
            // BaseDirectory ends with a separator. GetDirectoryName of "a/b/" gives "a/b", so
            // without the TrimEnd below the loop would stay on the same folder and never climb.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "vsc.slnx")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        /// <summary>
        /// Idempotent: s_server is assigned only after every earlier step succeeds. If the install
        /// assertion throws, the next call retries the whole setup.
        /// </summary>
        public static void Ensure()
        {
            lock (s_lock)
            {
                if (s_server != null)
                {
                    return;
                }
                // run asserts exit code 0, so a failed install throws out of Ensure before any
                // config or server exists.
                run("bash", "stubs/install.sh src/bin/Debug/net48");
                // A server left by a test run that was ended holds the port.
                Process.Start("pkill", "-f \"eidas-server.py " + ConfigFolder + "\"").WaitForExit();
                Directory.CreateDirectory(ConfigFolder);
                WriteP11Config("vsc");
                // Points the program under test at the folder holding the config file written
                // above.
                Environment.SetEnvironmentVariable("P11EIDAS_CONFIG", ConfigFolder);
                Environment.SetEnvironmentVariable("MONO_BROWSER_ENGINE", "webkit");
                // Kept for the whole run and killed at process exit. Tests needing another server
                // start their own with StartServer.
                s_server = StartServer(Path.Combine(ConfigFolder, "p11eidas.cnf"), 3600);
                AppDomain.CurrentDomain.ProcessExit += (s, e) => s_server.Kill();
            }
        }

        public static void WriteP11Config(string clientId, string url = ServerUrl)
        {
            File.WriteAllText(Path.Combine(ConfigFolder, "p11eidas.cnf"),
                "[Server]\nUrl=" + url + "\nClientId=" + clientId + "\nRedirectUri=" + url + "/callback\n\n[Proxy]\nHost=\nPort=\nUser=\nPassword=\n");
        }

        /// <summary>
        /// Starts the script from Root and copies each stderr line into ServerLog, including the
        /// null that arrives when the stream closes. It then polls /logout every 100 ms, up to 100
        /// tries (about 10 s plus request time). It returns the process even if the server never
        /// answered.
        /// </summary>
        public static Process StartServer(string config, int lifetime)
        {
            Process server = Process.Start(new ProcessStartInfo("python3",
                "stubs/eidas-server.py " + config + " " + Environment.GetEnvironmentVariable("HOME") + "/.vsc/card " + lifetime)
            { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardError = true });
            server.ErrorDataReceived += (s, e) => ServerLog.Enqueue(e.Data);
            server.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new System.Net.WebClient().DownloadString(ServerUrl + "/logout");
                    break;
                }
                catch (System.Net.WebException)
                {
                    Thread.Sleep(100);
                }
            }
            return server;
        }

        /// <summary>
        /// Runs a command from Root, blocks until it exits, and fails the test on a non-zero exit
        /// code.
        /// </summary>
        private static void run(string file, string args)
        {
            Process process = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = Root, UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>
        /// UpdaterSettings as Module1.main makes it, loaded.
        /// </summary>
        public static certstoreupdater.UpdaterSettings Settings(string clientId = "vsc", string url = ServerUrl)
        {
            // Order matters: load must read the file while it holds the requested client id and
            // url. The default "vsc" config is then put back, so code that reads the file later
            // sees the defaults.
            WriteP11Config(clientId, url);
            certstoreupdater.UpdaterSettings settings = new certstoreupdater.UpdaterSettings(Strings);
            settings.load();
            WriteP11Config("vsc");
            return settings;
        }
    }

    /// <summary>
    /// Runs test bodies on one UI thread, and answers the dialogs that open meanwhile.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Filled by Run and drained by the single UI thread. Because Run waits for each body,
        /// bodies run one after another.
        /// </summary>
        private static readonly BlockingCollection<Action> s_work = new BlockingCollection<Action>();
        /// <summary>
        /// Read by the timer tick on the UI thread and cleared after each body.
        /// </summary>
        private static Func<Form, bool> s_onDialog;
        /// <summary>
        /// Entries are "title|message|control texts". It is cleared when the body ends, so a test
        /// must inspect it inside the body.
        /// </summary>
        public static readonly List<string> Dialogs = new List<string>();

        static Ui()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action action in s_work.GetConsumingEnumerable())
                {
                    action();
                }
            });
            // Background, so the thread, which loops forever, does not keep the process alive. STA
            // is required for WinForms dialogs.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body)
        {
            Env.Ensure();
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                s_work.Add(() =>
                {
                    // Created on the UI thread, so it ticks only while the body pumps messages,
                    // for example inside a modal dialog's loop or PumpUntil.
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                    // Lets each form be recorded and answered once per Run.
                    HashSet<Form> seen = new HashSet<Form>();
                    timer.Tick += (s, e) => answerDialogs(seen);
                    timer.Start();
                    try
                    {
                        body();
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    finally
                    {
                        // The handler and Dialogs are reset before done is signalled, so the next
                        // Run starts clean.
                        timer.Dispose();
                        s_onDialog = null;
                        Dialogs.Clear();
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (failure != null)
            {
                // The original exception, with its UI-thread stack, is kept as the inner
                // exception.
                throw new Exception(failure.Message, failure);
            }
        }

        /// <summary>
        /// Runs the body with the program's main form, made as Module1.main makes it.
        /// </summary>
        public static void RunWithForm(Action<certstoreupdater.MainEidasForm, certstoreupdater.UpdaterSettings> body, string clientId = "vsc", string url = Env.ServerUrl)
        {
            // Settings, session manager and form are all made on the UI thread. They are disposed
            // in reverse order after the body, the form first.
            Run(() =>
            {
                certstoreupdater.UpdaterSettings settings = Env.Settings(clientId, url);
                using (certstoreupdater.EidasSessionManager sessionManager = new certstoreupdater.EidasSessionManager(settings, Env.Strings))
                using (certstoreupdater.MainEidasForm form = new certstoreupdater.MainEidasForm(Env.Strings, settings, sessionManager))
                {
                    body(form, settings);
                }
            });
        }

        /// <summary>
        /// Each dialog that opens is recorded (its text and its controls' texts) and handed to the
        /// handler; when it returns false, it is closed. Without a handler, the browser windows are
        /// left to finish by themselves and other dialogs are closed.
        /// </summary>
        public static void OnDialog(Func<Form, bool> handler)
        {
            s_onDialog = handler;
        }

        private static void answerDialogs(HashSet<Form> seen)
        {
            // ToList takes a snapshot, because closing a form changes OpenForms during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Visible || !form.Modal || !seen.Add(form))
                {
                    continue;
                }
                // Mono's message box draws its text, kept in a field of its own.
                FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                Dialogs.Add(form.Text + "|" + message?.GetValue(form) + "|" + string.Join("|", allTexts(form)));
                // With no handler, any form except a BrowserForm is closed. With a handler, the
                // form is closed only when the handler returns false.
                if (s_onDialog == null ? !(form is certstoreupdater.BrowserForm) : !s_onDialog(form))
                {
                    form.Close();
                }
            }
        }

        /// <summary>
        /// Depth-first: each child's text comes before the texts of its descendants.
        /// </summary>
        private static IEnumerable<string> allTexts(Control control)
        {
            foreach (Control child in control.Controls)
            {
                yield return child.Text;
                foreach (string text in allTexts(child))
                {
                    yield return text;
                }
            }
        }

        /// <summary>
        /// Handles messages until the condition holds or the time runs out.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return condition();
        }
    }

    static class Reflect
    {
        /// <summary>
        /// Static is included, so static fields and methods are found too.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

        public static T Get<T>(object target, string field)
        {
            // Each base type is searched in turn because a private field declared on a base type
            // is not returned by GetField on a derived type. The first match from the most derived
            // type wins, so a field of the same name hides the base one.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, All);
                if (info != null)
                {
                    return (T)info.GetValue(target);
                }
            }
            throw new MissingFieldException(field);
        }

        public static void Set(object target, string field, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, All);
                if (info != null)
                {
                    info.SetValue(target, value);
                    return;
                }
            }
            throw new MissingFieldException(field);
        }

        public static object Call(object target, string method, params object[] args)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                // Matches by name and parameter count only. Among overloads with the same count,
                // the first returned by GetMethods is taken.
                MethodInfo info = type.GetMethods(All).FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
                if (info != null)
                {
                    try
                    {
                        return info.Invoke(target, args);
                    }
                    catch (TargetInvocationException ex)
                    {
                        // Rethrows the inner exception with its own stack, so tests see the real
                        // exception type rather than TargetInvocationException.
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    }
                }
            }
            throw new MissingMethodException(method);
        }
    }
}
