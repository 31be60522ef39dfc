/*
 * Tests the settings layer: the INI-style ConfigFile reader and writer, the CSP settings flags,
 * the Windows Run entry that follows the start-up setting, missing installation registry values,
 * and the settings dialog. Tests that touch the shared CSP config file or the machine registry
 * values save the old content first and restore it in finally. This way a failing assertion leaves
 * later tests the original configuration. Scratch files come from Path.GetTempFileName.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using certstoreupdater;
using Microsoft.Win32;
using Xunit;

namespace vsc.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The current user's Run key; the value named RunValue holds the program path while start
        /// with Windows is on.
        /// </summary>
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string RunValue = "TrustedX eIDAS Virtual Smart Card";
        /// <summary>
        /// Full machine key holding the ConfigPath and InstallPath values that two tests remove and
        /// put back.
        /// </summary>
        private const string InstallKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Alvalin eIDAS Virtual Smart Card";

        [Fact]
        public void ConfigFileReadsSectionsSkipsCommentsAndKeepsEqualsInValues()
        {
            string path = Path.GetTempFileName();
            // Mixes # and indented ; comments, a blank line, an empty value and values holding =
            // signs. Only the first = may split key from value, so Password=a==b= reads a==b=. A
            // missing variable or section reads as an empty string, and existVariable must tell an
            // empty value from an absent one.
            File.WriteAllText(path, "# comment\n[Server]\n  ; another\nUrl=http://h/a?b=c\n\nEmpty=\n[Proxy]\nHost=p\nPassword=a==b=\n");
            using (ConfigFile file = new ConfigFile(path))
            {
                file.load();
                Assert.Equal("http://h/a?b=c", file.getVariable("Server", "Url"));
                Assert.Equal("a==b=", file.getVariable("Proxy", "Password"));
                Assert.True(file.existVariable("Server", "Empty"));
                Assert.Equal("", file.getVariable("Server", "Empty"));
                Assert.False(file.existVariable("Server", "Host"));
                Assert.Equal("", file.getVariable("Missing", "Host"));
                // A bool is stored as lowercase true. The second load checks that the new key and
                // the untouched keys both survive the save.
                file.setVariable("Proxy", "Port", true);
                file.save();
            }
            using (ConfigFile again = new ConfigFile(path))
            {
                again.load();
                Assert.Equal("true", again.getVariable("Proxy", "Port"));
                Assert.Equal("p", again.getVariable("Proxy", "Host"));
                Assert.Equal("http://h/a?b=c", again.getVariable("Server", "Url"));
            }
        }

        [Fact]
        public void ConfigFileSaveWritesNothingWithoutChanges()
        {
            string path = Path.GetTempFileName();
            // load then save with no setVariable must leave the file as it was, so the # kept
            // comment stays first.
            File.WriteAllText(path, "# kept\n[A]\nb=c\n");
            using (ConfigFile file = new ConfigFile(path))
            {
                file.load();
                file.save();
            }
            Assert.StartsWith("# kept", File.ReadAllText(path));
        }

        [Fact]
        public void CspSettingsEmptyValueIsFlaggedAndSavedExplicitlyWhenSet()
        {
            string path = Path.GetTempFileName();
            // Root has an empty value, CA is false, and the others flag is absent. Empty must read
            // as false but be flagged empty, while absent reads as true.
            File.WriteAllText(path, "[Certificate Registration]\nRegisterRootCertificates=\nRegisterCACertificates=false\n");
            CspSettings settings = new CspSettings(path);
            settings.loadAppSettings();
            Assert.True(settings.isRegisterRootCertsEmpty());
            Assert.False(settings.getRegisterRootCerts());
            Assert.False(settings.isRegisterCaCertsEmpty());
            Assert.False(settings.getRegisterCaCerts());
            Assert.True(settings.getRegisterOthersCerts());
            // Setting CA to its current false is no change. Setting root to false counts as one
            // because its stored value was empty, and the save then writes false explicitly.
            settings.setRegisterCaCerts(false);
            Assert.False(settings.getOperationChanged());
            settings.setRegisterRootCerts(false);
            Assert.True(settings.getOperationChanged());
            settings.saveAppSettings();
            Assert.Contains("RegisterRootCertificates=false", File.ReadAllText(path));
        }

        [Fact]
        public void CspSettingsReadsThePasswordChangeSettings()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "[Virtual Card Password Algorithm]\nPasswordChangeEnabled=true\nPasswordAlgorithm=SHA256\n");
            CspSettings settings = new CspSettings(path);
            settings.loadAppSettings();
            Assert.True(settings.isPasswordChangeEnabled());
            // The algorithm name comes back as written in the file.
            Assert.Equal("SHA256", settings.getPasswordAlgId());
        }

        [Fact]
        public void RunEntryFollowsTheSettingOnLoadAndSave()
        {
            string saved = File.ReadAllText(Env.CspConfig);
            try
            {
                Ui.Run(() =>
                {
                    // With start-up on, merely loading settings must create the Run value as the
                    // install path plus vsc.exe.
                    File.WriteAllText(Env.CspConfig, saved.Replace("RunApplicationOnSystemStartup=false", "RunApplicationOnSystemStartup=true"));
                    UpdaterSettings settings = Env.Settings();
                    Assert.Equal(settings.installSettings().getInstallPath() + "vsc.exe", runEntry());
                    File.WriteAllText(Env.CspConfig, saved);
                    // The result is discarded: loading with start-up off must remove the Run value
                    // on its own.
                    Env.Settings();
                    Assert.Null(runEntry());
                    // The older settings object still holds start-up on, so its save writes the
                    // value back, and saving after turning it off removes it.
                    settings.save();
                    Assert.NotNull(runEntry());
                    settings.cspSettings().setRunOnWindowsStartup(false);
                    settings.save();
                    Assert.Null(runEntry());
                });
            }
            finally
            {
                File.WriteAllText(Env.CspConfig, saved);
            }
        }

        private static string runEntry()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // OpenSubKey opens the key read-only, and GetValue gives null when the value is
                // absent.
                return (string)key.GetValue(RunValue);
            }
        }

        [Fact]
        public void MissingConfigPathIsAnInstallationError()
        {
            Env.Ensure();
            // Registry.GetValue returns null if the value is absent; the old path is kept so
            // finally can write it back.
            string configPath = (string)Registry.GetValue(InstallKey, "ConfigPath", null);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Alvalin eIDAS Virtual Smart Card", true))
            {
                key.DeleteValue("ConfigPath");
            }
            try
            {
                // Without ConfigPath, building UpdaterSettings must throw the incorrect
                // installation error, wrapping an inner exception whose message starts with the
                // missing registry entry text.
                UpdaterException_UpdaterError error = Assert.Throws<UpdaterException_UpdaterError>(() => new UpdaterSettings(Env.Strings));
                Assert.Equal(Env.Strings.GetString("error.message.incorrectInstalation"), error.Message);
                Assert.StartsWith(Env.Strings.GetString("error.message.missingRegistryEntry"), error.InnerException.Message);
            }
            finally
            {
                Registry.SetValue(InstallKey, "ConfigPath", configPath);
            }
        }

        [Fact]
        public void MissingInstallPathWritesNoRunEntry()
        {
            Env.Ensure();
            string saved = File.ReadAllText(Env.CspConfig);
            // The old InstallPath is kept for finally, then removed while start-up is switched on
            // in the CSP config.
            string installPath = (string)Registry.GetValue(InstallKey, "InstallPath", null);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Alvalin eIDAS Virtual Smart Card", true))
            {
                key.DeleteValue("InstallPath");
            }
            try
            {
                File.WriteAllText(Env.CspConfig, saved.Replace("RunApplicationOnSystemStartup=false", "RunApplicationOnSystemStartup=true"));
                // getInstallPath must give null, and no Run value may be written from it.
                Assert.Null(Env.Settings().installSettings().getInstallPath());
                Assert.Null(runEntry());
            }
            finally
            {
                Registry.SetValue(InstallKey, "InstallPath", installPath);
                File.WriteAllText(Env.CspConfig, saved);
            }
        }

        [Fact]
        public void SettingsDialogSavesBoxesAndProxyOnOk()
        {
            Env.Ensure();
            string savedCsp = File.ReadAllText(Env.CspConfig);
            try
            {
                Ui.RunWithForm((form, settings) =>
                {
                    // The handler ticks open-at-start, fills the proxy host and port, and clicks
                    // OK on the dialog that configure shows.
                    Ui.OnDialog(dialog =>
                    {
                        Reflect.Get<CheckBox>(dialog, "openStartCheckBox").Checked = true;
                        Reflect.Get<TextBox>(dialog, "proxyHostTextBox").Text = "proxy.example";
                        Reflect.Get<TextBox>(dialog, "proxyPortTextBox").Text = "3128";
                        Reflect.Get<Button>(dialog, "okButton").PerformClick();
                        return true;
                    });
                    Reflect.Call(form, "configure");
                    // OK must write OpenSessionOnStart to the CSP config, and the proxy host and
                    // port to p11eidas.cnf in the config folder.
                    Assert.Contains("OpenSessionOnStart=true", File.ReadAllText(Env.CspConfig));
                    string p11 = File.ReadAllText(Path.Combine(Env.ConfigFolder, "p11eidas.cnf"));
                    Assert.Contains("Host=proxy.example", p11);
                    Assert.Contains("Port=3128", p11);
                });
            }
            finally
            {
                File.WriteAllText(Env.CspConfig, savedCsp);
                // The p11 config is rewritten through Env.WriteP11Config with vsc, not restored
                // from saved text.
                Env.WriteP11Config("vsc");
            }
        }

        [Fact]
        public void ProxyPortMustBeNumericWhenAHostIsSet()
        {
            Ui.Run(() =>
            {
                using (SettingsEidasForm dialog = new SettingsEidasForm(Env.Settings(), Env.Strings))
                {
                    // Validation is driven by calling the text box's OnValidating through Reflect,
                    // without showing the dialog. With a host set, a non-numeric port must get the
                    // invalidProxyPort error, and a numeric one clears it to an empty string.
                    TextBox port = Reflect.Get<TextBox>(dialog, "proxyPortTextBox");
                    ErrorProvider errors = Reflect.Get<ErrorProvider>(dialog, "errorProvider");
                    Reflect.Get<TextBox>(dialog, "proxyHostTextBox").Text = "proxy.example";
                    port.Text = "http";
                    Reflect.Call(port, "OnValidating", new CancelEventArgs());
                    Assert.Equal(Env.Strings.GetString("error.message.invalidProxyPort"), errors.GetError(port));
                    port.Text = "8080";
                    Reflect.Call(port, "OnValidating", new CancelEventArgs());
                    Assert.Equal("", errors.GetError(port));
                }
            });
        }
    }
}
