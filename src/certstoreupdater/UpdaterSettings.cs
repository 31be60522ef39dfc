/*
 * Combines install, application and PKCS#11 settings behind one load, save and copy, and keeps the
 * per-user autostart Run entry in line with the run-on-startup setting. The constructor needs the
 * registry ConfigPath value and a config folder from the environment, and throws
 * UpdaterException_UpdaterError when either is missing. load reads install data, then the
 * application file, then the PKCS#11 file, and afterwards adds or removes the Run entry to match
 * the loaded flag; save writes both files and then adds or deletes the entry without checking it
 * first.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace certstoreupdater
{
    public class UpdaterSettings : IDisposable
    {
        private string m_authPolicy;
        private string m_authMethod;
        private System.Resources.ResourceManager m_stringResources;
        private CspSettings m_cspSettings;
        private P11SettingsEidas m_p11Settings;
        private InstallSettings m_installSettings;

        public UpdaterSettings(System.Resources.ResourceManager stringResources)
        {
            m_stringResources = stringResources;
            m_installSettings = new InstallSettings();
            // The file name is appended directly, so ConfigPath must end with a path separator for
            // the file to land inside that folder.
            string configFile = getConfigInstallPath() + "cspeidas.cnf";
            m_cspSettings = new CspSettings(configFile);
            // p11ConfigFolder throws when neither environment variable is set, so construction
            // fails before any file is read.
            m_p11Settings = new P11SettingsEidas(p11ConfigFolder());
        }

        /// <summary>
        /// Called from Dispose; the false argument means a missing key raises no exception, but
        /// DeleteSubKey throws InvalidOperationException if the key has subkeys.
        /// </summary>
        private void deleteUserRegistryKey() { Microsoft.Win32.Registry.CurrentUser.DeleteSubKey("SOFTWARE\\Alvalin eIDAS Virtual Smart Card", false); }

        public void load() 
        {
            m_installSettings.load();

            m_cspSettings.loadAppSettings();
            m_p11Settings.load();
            bool checkRunOnStartup = checkRunOnWindowsStartup();
            // The registry is touched only when the entry and the setting disagree, so a matching
            // state causes no write.
            if (m_cspSettings.getRunOnWindowsStartup())
            {
                if (!checkRunOnStartup)
                {
                    addRunOnWindowsStartup();
                }
            }
            else
            {
                if (checkRunOnStartup)
                {
                    removeRunOnWindowsStartup();
                }
            }
        }

        public void save() 
        {
            m_cspSettings.saveAppSettings();
            m_p11Settings.save();
            // Unlike load, save writes or deletes the entry unconditionally, which also refreshes
            // the stored program path.
            if (m_cspSettings.getRunOnWindowsStartup())
            {
                addRunOnWindowsStartup();
            }
            else
            {
                removeRunOnWindowsStartup();
            }
        }

        public void copy(UpdaterSettings source)
        {
            m_installSettings.copy(source.m_installSettings);
            m_cspSettings.copy(source.m_cspSettings);
            // Install and application settings are plain field copies, while the PKCS#11 settings
            // get a new native copy owned by this instance.
            m_p11Settings.CopyFrom(source.m_p11Settings);
        }

        public System.Resources.ResourceManager resourceManager()
        {
            return m_stringResources;
        }

        public CspSettings cspSettings()
        {
            return m_cspSettings;
        }

        public P11SettingsEidas p11Settings()
        {
            return m_p11Settings;
        }

        public InstallSettings installSettings()
        {
            return m_installSettings;
        }

        [HandleProcessCorruptedStateExceptions()]
        [return: MarshalAs(UnmanagedType.U1)]
        private bool checkRunOnWindowsStartup()
        {
            Microsoft.Win32.RegistryKey regShell = null;
            bool exist = false;
            string registryValue = null;
            Microsoft.Win32.RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser;
            try
            {
                regShell = currentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
                if (regShell != null)
                {
                    registryValue = (string)regShell.GetValue("TrustedX eIDAS Virtual Smart Card");
                    // An entry counts as present only if it holds a non-empty string; a non-string
                    // value makes the cast throw.
                    exist = !string.IsNullOrEmpty(registryValue);
                    regShell.Close();
                }
            }
            finally 
            {
                if (regShell != null)
                {
                    regShell.Close();
                }
            }
            return exist;
        }

        [HandleProcessCorruptedStateExceptions()]
        private void addRunOnWindowsStartup() 
        {
            Microsoft.Win32.RegistryKey regShell = null;
            string installPath = m_installSettings.getInstallPath();
            // Without an install path nothing is written, so the setting can be on while no Run
            // entry exists.
            if (!string.IsNullOrEmpty(installPath)) 
            {
                Microsoft.Win32.RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser;
                try 
                {
                    regShell = currentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    if (regShell != null) 
                    {
                        // The install path already ends in a separator, so the program file name
                        // is joined to it directly.
                        regShell.SetValue("TrustedX eIDAS Virtual Smart Card", installPath + "vsc.exe", Microsoft.Win32.RegistryValueKind.String);
                        regShell.Close();
                    }
                }
                finally
                {
                    if (regShell != null) 
                    {
                        regShell.Close();
                    }
                }
            }
        }

        [HandleProcessCorruptedStateExceptions()]
        private void removeRunOnWindowsStartup() 
        {
            Microsoft.Win32.RegistryKey regShell = null;
            Microsoft.Win32.RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser;
            try 
            {
                regShell = currentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (regShell != null) 
                {
                    // The false argument lets a missing value pass silently, so removal can be
                    // repeated.
                    regShell.DeleteValue("TrustedX eIDAS Virtual Smart Card", false);
                    regShell.Close();
                }
            }
            finally 
            {
                if (regShell != null) 
                {
                regShell.Close();
                }
            }
        }

        private string p11ConfigFolder()
        {
            // Case: Environment variable "P11EIDAS_CONFIG" is defined
            var configFolder = System.Environment.GetEnvironmentVariable("P11EIDAS_CONFIG");
            if (!string.IsNullOrEmpty(configFolder))
            {
                return configFolder;
            }

            // Case: Environment variable "HOME" is defined
            configFolder = System.Environment.GetEnvironmentVariable("HOME");
            if (!string.IsNullOrEmpty(configFolder))
            {
                return configFolder + "\\" + ".p11eidas";
            }

            // If any of these cases are not fulfilled, then the configuration directory path couldn't be obtained
            throw new UpdaterException_UpdaterError(m_stringResources.GetString("error.message.incorrectInstalation"),
                m_stringResources.GetString("error.message.missingEnvironmentVariable") + "P11EIDAS_CONFIG");
        }

        private string getConfigInstallPath() 
        {
            // Registry.GetValue returns null both when the key is missing and when ConfigPath is
            // absent, since the default passed is null, and either case throws below.
            string exeDir = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE" + "\\" + "SOFTWARE\\Alvalin eIDAS Virtual Smart Card", "ConfigPath", null);
            if (exeDir == null) 
            {
                throw new UpdaterException_UpdaterError(
                    m_stringResources.GetString("error.message.incorrectInstalation"), 
                    m_stringResources.GetString("error.message.missingRegistryEntry") +
                    "SOFTWARE\\Alvalin eIDAS Virtual Smart Card" + "\\" + InstallSettings.getVersion());
            }
            return exeDir;
        }

        private string appConfigFilePath() 
        {
            return getConfigInstallPath() + "cspeidas.cnf";
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                deleteUserRegistryKey();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
