/*
 * Tests the application shell. It covers starting the tray form and leaving it through the exit
 * menu, opening the session at start when the CSP config asks for it, refusing a second instance,
 * and the about dialog. Tests that edit the shared CSP config keep its text and write it back in
 * finally, so later tests see the original settings.
 */
using System.Linq;
using System.Windows.Forms;
using certstoreupdater;
using Xunit;

namespace vsc.Tests
{
    public class AppTests
    {
        [Fact]
        public void StartShowsTheTrayWithOpenSessionOnlyAndExitEndsTheLoop()
        {
            Ui.Run(() =>
            {
                App app = new App();
                UpdaterSettings settings = Env.Settings();
                using (EidasSessionManager sessionManager = new EidasSessionManager(settings, Env.Strings))
                {
                    MainEidasForm form = new MainEidasForm(Env.Strings, settings, sessionManager);
                    Assert.True(Reflect.Get<NotifyIcon>(form, "notifyIcon1").Visible);
                    Assert.True(Reflect.Get<ToolStripMenuItem>(form, "openSessionToolStripMenuItem").Enabled);
                    Assert.False(Reflect.Get<ToolStripMenuItem>(form, "closeSessionToolStripMenuItem").Enabled);
                    Assert.False(Reflect.Get<ToolStripMenuItem>(form, "showMenuItem").Enabled);
                    // A WinForms timer ticks only while messages are pumped on this thread, so
                    // this handler runs half a second into app.show. It records whether the form
                    // is hidden and then clicks Exit.
                    Timer exit = new Timer { Interval = 500 };
                    bool hidden = false;
                    exit.Tick += (s, e) =>
                    {
                        // Stopped first so the handler runs only once, even if the click pumps
                        // messages.
                        exit.Stop();
                        hidden = !form.Visible;
                        Reflect.Get<ToolStripMenuItem>(form, "exitMenuItem").PerformClick();
                    };
                    exit.Start();
                    // show must return 0 once Exit is clicked, and the form must be disposed by
                    // then.
                    Assert.Equal(0, app.show(form));
                    Assert.True(hidden);
                    Assert.True(form.IsDisposed);
                }
            });
        }

        [Fact]
        public void StartOpensTheSessionWhenOpenSessionOnStartIsSet()
        {
            string saved = System.IO.File.ReadAllText(Env.CspConfig);
            // Only the text OpenSessionOnStart=false is replaced; if the file holds no such line,
            // the config stays unchanged.
            System.IO.File.WriteAllText(Env.CspConfig, saved.Replace("OpenSessionOnStart=false", "OpenSessionOnStart=true"));
            try
            {
                Ui.RunWithForm((form, settings) =>
                {
                    Assert.True(Reflect.Get<UpdaterApp>(form, "updaterApp").isSessionOpen());
                    Assert.False(Reflect.Get<ToolStripMenuItem>(form, "openSessionToolStripMenuItem").Enabled);
                });
            }
            finally
            {
                System.IO.File.WriteAllText(Env.CspConfig, saved);
            }
        }

        [Fact]
        public void SecondInstanceIsRefusedWithTheRunningError()
        {
            Ui.Run(() =>
            {
                App first = new App();
                // first is kept alive until GC.KeepAlive at the end, so it still exists while the
                // second App makes its check and is refused.
                Assert.True(first.checkSingleInstance());
                Assert.False(new App().checkSingleInstance());
                Assert.Contains(Ui.Dialogs, text => text.Contains(Env.Strings.GetString("error.message.applicationRunning")));
                System.GC.KeepAlive(first);
            });
        }

        [Fact]
        public void AboutShowsTheVersionAndClosesOnAClick()
        {
            Ui.RunWithForm((form, settings) =>
            {
                // Set before the menu click that opens the dialog; the handler calls the dialog's
                // pictureBox2_Click.
                Ui.OnDialog(dialog =>
                {
                    Reflect.Call(dialog, "pictureBox2_Click", null, System.EventArgs.Empty);
                    return true;
                });
                Reflect.Get<ToolStripMenuItem>(form, "acercaDeToolStripMenuItem").PerformClick();
                // Exactly one dialog text must be recorded and it must contain the version; the
                // About item stays enabled afterwards.
                Assert.Contains("Version 2.1.0", Ui.Dialogs.Single());
                Assert.True(Reflect.Get<ToolStripMenuItem>(form, "acercaDeToolStripMenuItem").Enabled);
            });
        }
    }
}
