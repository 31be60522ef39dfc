/*
 * Gathers installation data from the product's local-machine registry key: the PKCS#11 library and
 * CSP names through load, a static helper for the language and an instance helper for the install
 * path. The four certificate store names are fixed in the constructor and are not read from
 * anywhere. copy transfers all six fields from another instance.
 */
using System;
using System.Linq;

namespace certstoreupdater
{
    public class InstallSettings
    {
        private string m_pkcs11Library;
        private string m_csp;
        private string m_myCertStore;
        private string m_rootCertStore;
        private string m_caCertStore;
        private string m_othersCertStore;

        /// <summary>
        /// Library and CSP start empty and stay empty unless load finds non-empty registry values
        /// for them.
        /// </summary>
        public InstallSettings()
        {
            string emptyValue = "";
            m_pkcs11Library = emptyValue;
            m_csp = emptyValue;
            m_myCertStore = "MY";
            m_rootCertStore = "Root";
            m_caCertStore = "CA";
            m_othersCertStore = "AddressBook";
        }

        public void load() 
		{
            Microsoft.Win32.RegistryKey regShell = null;
            string registryValue = null;
            Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
            try
            {
                regShell = localMachine.OpenSubKey("SOFTWARE\\Alvalin eIDAS Virtual Smart Card");
                // A missing key is not an error: both fields keep their earlier values, whether
                // defaults or copied ones.
                if (regShell != null)
                {
                    // The cast throws InvalidCastException when the value exists but is not a
                    // string, such as a DWORD; a missing value gives null and keeps the default.
                    registryValue = (string)regShell.GetValue("Pkcs11Library");
                    if (!string.IsNullOrEmpty(registryValue))
                    {
                        m_pkcs11Library = registryValue;
                    }

                    registryValue = (string)regShell.GetValue("CSP");
                    if (!string.IsNullOrEmpty(registryValue))
                    {
                        m_csp = registryValue;
                    }
                    regShell.Close();
                }
            }
            finally 
            {
                if (regShell != null) 
                {
                    // Close in finally also runs after an exception from GetValue or the cast, so
                    // the key handle is released on every path.
                    regShell.Close();
                }
            }
		}

        public void copy(InstallSettings installSettings)
        {
            m_pkcs11Library = installSettings.m_pkcs11Library;
            m_csp = installSettings.m_csp;
            m_myCertStore = installSettings.m_myCertStore;
            m_rootCertStore = installSettings.m_rootCertStore;
            m_caCertStore = installSettings.m_caCertStore;
            m_othersCertStore = installSettings.m_othersCertStore;
        }

        /// <summary>
        /// Fixed string that UpdaterSettings appends to its missing-registry-entry error message.
        /// </summary>
        public static string getVersion()
        {
            return "2.1.0";
        }

        public static int getInstalledLanguage()
        {
            Microsoft.Win32.RegistryKey shell = null;
            try
            {
                string MY_SOFTWARE_PATH = "SOFTWARE\\Alvalin eIDAS Virtual Smart Card";
                shell = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(MY_SOFTWARE_PATH);
                if (shell != null)
                {
                    // GetValue returns null or another type when "Language" is missing or not a
                    // DWORD, and then 0 is returned.
                    if (shell.GetValue("Language") is int valueInt)
                    {
                        return valueInt;
                    }
                }
            }
            finally 
            {
                if (shell != null)
                {
                    shell.Close(); 
                }
            }
            // 0 is returned when the key or its "Language" DWORD does not exist.
            return 0;
        }

        public string getInstallPath()
        {
            string installPath = null;
            // try to read from "HKLM\SOFTWARE\Alvalin eIDAS Virtual Smart Card"
            Microsoft.Win32.RegistryKey regShell = null;
            Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
            try {                
                regShell = localMachine.OpenSubKey("SOFTWARE\\Alvalin eIDAS Virtual Smart Card");
                if (regShell != null)
                {
                    // A non-string value makes this cast throw instead of returning null.
                    installPath = (string)regShell.GetValue("InstallPath");
                    regShell.Close();
                    // installPath stays null when the "InstallPath" value is missing.
                    if (installPath != null && !installPath.EndsWith("/") && !installPath.EndsWith("\\"))
                    {
                        // A path without a trailing slash or backslash gains a backslash, so
                        // "D:\Tools" becomes "D:\Tools\" while "D:\Tools/" is left as is; callers
                        // append a file name directly.
                        installPath += "\\";
                    }
                }
            }
            finally 
            {
                if (regShell != null) 
                {
                    regShell.Close();
                }
            }
            return installPath;
        }

        // Modules Setting

        public string pkcs11Library()
        {
            return m_pkcs11Library;
        }

        public string csp()
        {
            return m_csp;
        }

        // Certificate Registration Setting

        public string ownCertificateStore()
        {
            // The four store names are the standard Windows store names set in the constructor;
            // load never changes them.
            return m_myCertStore;
        }

        public string rootCertificateStore()
        {
            return m_rootCertStore;
        }

        public string caCertificateStore()
        {
            return m_caCertStore;
        }

        public string othersCertificateStore()
        {
            return m_othersCertStore;
        }
    }
}
