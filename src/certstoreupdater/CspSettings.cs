/*
 * Holds five boolean application settings plus a password-change flag and an algorithm string, all
 * read from one ConfigFile and partly written back to it. loadAppSettings reads the file and fills
 * the fields, saveAppSettings writes the five booleans only after a change, and copy moves state
 * between instances without touching either file. Each of the five booleans has an Empty flag
 * recording that the file held the key with no value, which makes the next set call count as a
 * change.
 */
using System;



namespace certstoreupdater
{
    public class CspSettings
    {
        private bool m_registerRootCerts;
        private bool m_registerCaCerts;
        private bool m_registerOthersCerts;
        private bool m_registerRootCertsEmpty;
        private bool m_registerCaCertsEmpty;
        private bool m_registerOthersCertsEmpty;
        private bool m_openSessionOnStart;
        private bool m_runOnWindowsStartup;
        private bool m_openSessionOnStartEmpty;
        private bool m_runOnWindowsStartupEmpty;
        private bool m_pwdChangeEnabled;
        private string m_pwdAlgorithm;
        private bool m_operationChanged;
        /// <summary>
        /// Not transferred by copy, so each instance reads and writes its own file.
        /// </summary>
        private ConfigFile m_appConfigFile;

        public CspSettings(string configFileName)
        {
            // Defaults used when the file lacks a key or holds text bool.TryParse rejects: root
            // registration off, CA and others on, session opening on, startup run off.
            m_registerRootCerts = false;
            m_registerCaCerts = true;
            m_registerOthersCerts = true;
            m_registerRootCertsEmpty = false;
            m_registerCaCertsEmpty = false;
            m_registerOthersCertsEmpty = false;
            m_openSessionOnStart = true;
            m_runOnWindowsStartup = false;
            m_openSessionOnStartEmpty = false;
            m_runOnWindowsStartupEmpty = false;
            m_operationChanged = false;
            m_appConfigFile = new ConfigFile(configFileName);
        }

        public void copy(CspSettings cspCfgHelper)
        {
            // Copies every field except the config file, the password flag and the algorithm,
            // which keep this instance's values.
            m_registerRootCerts = cspCfgHelper.m_registerRootCerts;
            m_registerCaCerts = cspCfgHelper.m_registerCaCerts;
            m_registerOthersCerts = cspCfgHelper.m_registerOthersCerts;
            m_registerRootCertsEmpty = cspCfgHelper.m_registerRootCertsEmpty;
            m_registerCaCertsEmpty = cspCfgHelper.m_registerCaCertsEmpty;
            m_registerOthersCertsEmpty = cspCfgHelper.m_registerOthersCertsEmpty;
            m_openSessionOnStart = cspCfgHelper.m_openSessionOnStart;
            m_runOnWindowsStartup = cspCfgHelper.m_runOnWindowsStartup;
            m_openSessionOnStartEmpty = cspCfgHelper.m_openSessionOnStartEmpty;
            m_runOnWindowsStartupEmpty = cspCfgHelper.m_runOnWindowsStartupEmpty;
            m_operationChanged = cspCfgHelper.m_operationChanged;
        }

        public void saveAppSettings()
        {
            // Nothing is written unless a setter changed a value since the last load or save, or
            // copy brought a pending change over.
            if (m_operationChanged)
            {
                m_appConfigFile.setVariable("Certificate Registration", "RegisterRootCertificates", m_registerRootCerts);
                m_appConfigFile.setVariable("Certificate Registration", "RegisterCACertificates", m_registerCaCerts);
                m_appConfigFile.setVariable("Certificate Registration", "RegisterOthersCertificates", m_registerOthersCerts);
                m_appConfigFile.setVariable("Virtual Card Session", "OpenSessionOnStart", m_openSessionOnStart);
                m_appConfigFile.setVariable("Virtual Card Session", "RunApplicationOnSystemStartup", m_runOnWindowsStartup);
                // The two password entries are not set here but are written back unchanged with
                // the rest of the map from the last load.
                m_appConfigFile.save();
                m_operationChanged = false;
            }
        }

        public void loadAppSettings()
        {
            // load throws if the file cannot be opened, and then every field keeps its value.
            m_appConfigFile.load();
            loadAppSetting("Certificate Registration", "RegisterRootCertificates", ref m_registerRootCerts, ref m_registerRootCertsEmpty);
            loadAppSetting("Certificate Registration", "RegisterCACertificates", ref m_registerCaCerts, ref m_registerCaCertsEmpty);
            loadAppSetting("Certificate Registration", "RegisterOthersCertificates", ref m_registerOthersCerts, ref m_registerOthersCertsEmpty);
            loadAppSetting("Virtual Card Session", "OpenSessionOnStart", ref m_openSessionOnStart, ref m_openSessionOnStartEmpty);
            loadAppSetting("Virtual Card Session", "RunApplicationOnSystemStartup", ref m_runOnWindowsStartup, ref m_runOnWindowsStartupEmpty);
            // The password flag reads false when missing, empty or unparsable; the algorithm is
            // null when the key is missing but the empty string when the key has no value.
            m_pwdChangeEnabled = loadAppSetting("Virtual Card Password Algorithm", "PasswordChangeEnabled");
            m_pwdAlgorithm = loadAppSetting("Virtual Card Password Algorithm", "PasswordAlgorithm", null);
            // Reading the file is not a change, so a following save writes nothing until a setter
            // runs.
            m_operationChanged = false;
        }

        // Certificate Registration Section

        public bool getRegisterRootCerts() 
        {
            return m_registerRootCerts;
        }

        public void setRegisterRootCerts(bool registerRootCerts) 
        {
            // Also taken while the Empty flag is set, so the first call after loading an empty key
            // counts as a change even with an unchanged value, and then clears the flag; the other
            // four setters follow the same rule.
            if (m_registerRootCerts != registerRootCerts || m_registerRootCertsEmpty)
            {
                m_registerRootCerts = registerRootCerts;
                m_operationChanged = true;
                m_registerRootCertsEmpty = false;
            }
        }

        public bool isRegisterRootCertsEmpty() 
        {
            return m_registerRootCertsEmpty;
        }

        public bool getRegisterCaCerts() 
        {
            return m_registerCaCerts;
        }

        public void setRegisterCaCerts(bool registerCaCerts) 
        {
            if (m_registerCaCerts != registerCaCerts || m_registerCaCertsEmpty)
            {
                m_registerCaCerts = registerCaCerts;
                m_operationChanged = true;
                m_registerCaCertsEmpty = false;
            }
        }

        public bool isRegisterCaCertsEmpty() 
        {
            return m_registerCaCertsEmpty;
        }

        public bool getRegisterOthersCerts() 
        {
            return m_registerOthersCerts;
        }

        public void setRegisterOthersCerts(bool registerOthersCert)
        {
            if (m_registerOthersCerts != registerOthersCert || m_registerOthersCertsEmpty)
            {
                m_registerOthersCerts = registerOthersCert;
                m_operationChanged = true;
                m_registerOthersCertsEmpty = false;
            }
        }

        public bool isRegisterOthersCertsEmpty() 
        {
            return m_registerOthersCertsEmpty;
        }

        // Virtual Card Section

        public bool getOpenSessionOnStart() 
        {
            return m_openSessionOnStart;
        }

        public void setOpenSessionOnStart(bool openSessionOnStart) 
        {
            if (m_openSessionOnStart != openSessionOnStart || m_openSessionOnStartEmpty)
            {
                m_openSessionOnStart = openSessionOnStart;
                m_operationChanged = true;
                m_openSessionOnStartEmpty = false;
            }
        }

        public bool isOpenSessionOnStartEmpty() 
        {
            return m_openSessionOnStartEmpty;
        }

        public bool getRunOnWindowsStartup() 
        {
            return m_runOnWindowsStartup;
        }

        public void setRunOnWindowsStartup(bool runOnWindowsStartup) 
        {
            if (m_runOnWindowsStartup != runOnWindowsStartup || m_runOnWindowsStartupEmpty)
            {
                m_runOnWindowsStartup = runOnWindowsStartup;
                m_operationChanged = true;
                m_runOnWindowsStartupEmpty = false;
            }
        }

        public bool isRunOnWindowsStartupEmpty() 
        {
            return m_runOnWindowsStartupEmpty;
        }

        // Virtual Card Password Algorithm Section

        public bool isPasswordChangeEnabled() 
        {
            return m_pwdChangeEnabled;
        }

        public string getPasswordAlgId() 
        {
            return m_pwdAlgorithm;
        }

        /// <summary>
        /// True from the first effective setter call until saveAppSettings writes the file or
        /// loadAppSettings rereads it.
        /// </summary>
        public bool getOperationChanged()
        {
            return m_operationChanged;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case with surrounding whitespace;
        /// any other text, an empty value and a missing key all give false.
        /// </summary>
        private bool loadAppSetting(string section, string variable)
        {
            bool valueBool = false;
            if (m_appConfigFile.existVariable(section, variable))
            {
                string valueString = m_appConfigFile.getVariable(section, variable);
                if (valueString.Equals(string.Empty))
                {
                    return false;
                }
                if (Boolean.TryParse(valueString, out valueBool))
                {
                    return valueBool;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the stored text as is, including the empty string for a key with no value;
        /// defaultValue is used only when the section or key is absent.
        /// </summary>
        private string loadAppSetting(string section, string variable, string defaultValue)
        {
            if (m_appConfigFile.existVariable(section, variable))
            {
                return m_appConfigFile.getVariable(section, variable);
            }
            return defaultValue;
        }

        /// <summary>
        /// Leaves value untouched when the key is missing or unparsable, so the constructor default
        /// or an earlier load survives; an empty value sets valueReq, which is only ever raised
        /// here and never cleared.
        /// </summary>
        private void loadAppSetting(string section, string variable, ref bool value, ref bool valueReq)
        {
            bool valueBool = false;
            if (m_appConfigFile.existVariable(section, variable))
            {
                string valueString = m_appConfigFile.getVariable(section, variable);
                if (valueString.Equals(string.Empty))
                {
                    valueReq = true;
                }
                else if (Boolean.TryParse(valueString, out valueBool))
                {
                    value = valueBool;
                }
            }
        }
    }
}
