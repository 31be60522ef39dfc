/*
 * Reads and writes a sectioned text file of key=value lines, kept in memory as a map of section
 * names to maps of keys and string values. load replaces the whole in-memory map with the file's
 * content and clears the modified flag; setVariable and unsetVariable edit the map and set the
 * flag; save rewrites the file only while the flag is set. getVariable and existVariable only read
 * the map, so they see nothing from disk until load has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace certstoreupdater
{
    public class ConfigFile : IDisposable
    {
        /// <summary>
        /// A line whose first non-blank character is '#' or ';' is skipped as a comment; these
        /// marks are not recognised after other text on a line.
        /// </summary>
        private static string[] LineComments = { "#", ";" };
        private string m_filePath;
        private Dictionary<string, Dictionary<string, string>> m_configData;
        /// <summary>
        /// Set by every edit and cleared by load and save; save writes nothing while it is false.
        /// </summary>
        private bool m_modified;

        public ConfigFile(string filePath)
        {
            m_filePath = filePath;
            m_configData = new Dictionary<string, Dictionary<string, string>>();
        }

        private void freeManagedResources()
        {
        }

        public void load() 
		{
            string line = null;
            StreamReader reader = new StreamReader(m_filePath);
            
            // Lines go into a fresh map that replaces m_configData only after the whole file is
            // read, so a read or parse error leaves the earlier content in place.
            Dictionary<string, Dictionary<string, string>> loadedData = new Dictionary<string, Dictionary<string, string>>();

            char[] separator = { '=' };
            // Stays null until the first section header; every key=value line is added to the most
            // recent section.
            Dictionary<string, string> loadedSection = null;

            try
            {
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(line.Trim()))
                    {
                        continue;
                    }

                    if (Array.IndexOf(LineComments, line.Trim().First().ToString()) != -1)
                    {
                        continue;
                    }

                    // A line is a section header only when its first non-blank character is '['; a
                    // '[' later in a line stays part of the key or value.
                    int startIndex = line.IndexOf("[");
                    if (line.Trim().First() == '[')
                    {
                        int endIndex = line.IndexOf("]", startIndex);
                        // The text between the first '[' and the next ']' becomes the name, so
                        // "[Proxy] x" gives "Proxy"; a repeated section name makes Add throw.
                        string sectionName = line.Substring(startIndex + 1, endIndex - startIndex - 1);

                        loadedSection = new Dictionary<string, string>();
                        loadedData.Add(sectionName, loadedSection);
                    }
                    else
                    {
                        // Empty pieces are kept, so "a==b" reads back as key "a" and value "=b", and
                        // "p=abc=" as value "abc=".
                        string[] parts = line.Split(separator, StringSplitOptions.None);
                        int partsSize = parts.Length;

                        if (partsSize > 0)
                        {
                            // A line without '=' splits into one part and is stored as a key with
                            // the empty value.
                            string value = "";
                            if (partsSize >= 2)
                            {
                                value = parts[1];
                            }
                            for (int i = 2; i < partsSize; i++)
                            {
                                value += "=" + parts[i];
                            }
                            // Keys and values are stored untrimmed, so "a = b" gives key "a " and
                            // value " b"; a repeated key in one section makes Add throw.
                            loadedSection.Add(parts[0], value);
                        }
                    }
                }
            }
            finally
            {
                reader.Close();
            }

            IDisposable disposableData = m_configData as IDisposable;
            if (disposableData != null)
            {
                disposableData.Dispose();
            }
            m_configData = loadedData;
            m_modified = false;
        }

        public void save() 
		{
			if (m_modified)
			{
				// The file is truncated and rebuilt from the map alone, so comment lines and
				// layout from the last load are not kept.
				StreamWriter writer = new StreamWriter(m_filePath, false);
				foreach (KeyValuePair<string, Dictionary<string, string>> valuePair in m_configData) 
				{
					writer.Write("[");
					writer.Write(valuePair.Key);
					writer.Write("]");
					writer.WriteLine();
					foreach (KeyValuePair<string, string> ele in valuePair.Value) 
					{
						writer.Write(ele.Key);
						writer.Write("=");
						writer.Write(ele.Value);
						writer.WriteLine();
					}
					writer.WriteLine();
				}
				writer.Close();
				m_modified = false;
			}
		}

        public string getVariable(string section, string variable) 
		{
            string variableValue = null;
            Dictionary<string, string> variableConfig = null;

            if (m_configData.TryGetValue(section, out variableConfig) && variableConfig.TryGetValue(variable, out variableValue))
			{
                return variableValue;
			}
			// A missing section or key yields the empty string, the same result as a key stored
			// with no value; existVariable tells the two apart.
			return "";
		}

        public void setVariable(string section, string variable, bool value)
        {
            string valueString;
            if (value)
            {
                valueString = "true";
            }
            else 
            {
                valueString = "false";
            }
            setVariable(section, variable, valueString);
        }

        public void setVariable(string section, string variable, string value)
        {
            Dictionary<string, string> variableSection = null;
            if (!m_configData.TryGetValue(section, out variableSection))
            {
                variableSection = new Dictionary<string, string>();
                m_configData.Add(section, variableSection);
            }
            else
            {
                // An existing key is removed first, so Add can replace it without throwing.
                if (variableSection.ContainsKey(variable))
                {
                    variableSection.Remove(variable);
                }
            }
            variableSection.Add(variable, value);
            m_modified = true;
        }

        public void unsetVariable(string section, string variable)
        {
            Dictionary<string, string> variableSection = null;
            if (m_configData.TryGetValue(section, out variableSection))
            {
                if (variableSection.ContainsKey(variable))
                    variableSection.Remove(variable);
            }
            // The flag is set even when the section or key was absent, so the next save still
            // rewrites the file.
            m_modified = true;
        }

        public bool existVariable(string section, string variable)
        {
            Dictionary<string, string> variableSection = null;
            string variableValue = null;
            if (m_configData.TryGetValue(section, out variableSection) && variableSection.TryGetValue(variable, out variableValue))
            {
                return true;
            }
            return false;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                freeManagedResources();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
