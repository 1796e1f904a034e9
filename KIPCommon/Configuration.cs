/*
 * Reads the program's settings from the local machine registry under SOFTWARE\KeepItPrivate and
 * keeps each one in a static field after the first read. Server, Port and PIN come from the
 * Settings subkey, and Folders collects every value under the Folders subkey. BaseDirectory comes
 * from the assembly's own location, or from an ini file beside it. A getter goes back to the
 * registry only while its field is null, empty or zero. SetDirty clears the Server, PIN and folder
 * fields so that their next read reloads them; the cached port is left as it is.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text;

using Microsoft.Win32;

namespace KIPCommon
{
	public class Configuration
	{
		#region server
		static private string m_sServer;
		public static string Server
		{
			get
			{
				if (m_sServer == null || m_sServer == string.Empty)
				{
					using (RegistryKey rKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\KeepItPrivate\\Settings", false))
					{
						// If the Settings key is missing, this leaves null, and the check below
						// turns that into the local machine name.
						m_sServer = rKey == null ? null : (string) rKey.GetValue("Server");
						if (m_sServer == null || m_sServer == string.Empty)
						{
							m_sServer = System.Environment.MachineName;
						}
					}
				}
				return m_sServer;
			}
		}
		#endregion

		#region Port
		static private int m_sPort;
		public static int Port
		{
			get
			{
				if (m_sPort == 0)
				{
					using (RegistryKey rKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\KeepItPrivate\\Settings", false))
					{
						// GetValue returns its default of 0 when the value is absent. Since 0 also
						// means "not loaded", a stored 0 is replaced by 4811 below.
						m_sPort = rKey == null ? 0 : (int) rKey.GetValue("Port", 0);
						if (m_sPort == 0)
						{
							m_sPort = 4811; // default port
						}
					}
				}
				return m_sPort;
			}
		}
		#endregion

		#region PIN
		static private string m_sPIN;
		public static string PIN
		{
			get
			{
				if (m_sPIN == null || m_sPIN == string.Empty)
				{
					using (RegistryKey rKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\KeepItPrivate\\Settings", false))
					{
						// There is no fallback here: with no key or no value the property returns
						// null, and the registry is read again on the next call.
						m_sPIN = rKey == null ? null : (string) rKey.GetValue("PIN");
					}
				}
				return m_sPIN;
			}
		}
		#endregion

        #region BaseDirectory

        static private string m_sBasePath;

        public static string BaseDirectory
        {
            get
            {
                if (m_sBasePath == null)
                {
                    // CodeBase is a file URI, and LocalPath turns it into a file system path; the
                    // ini file is looked for in that path's directory.
                    string path = new Uri(typeof(Configuration).Assembly.CodeBase).LocalPath;
                    string dir = new FileInfo(path).Directory.FullName;
                    string iniFile = System.IO.Path.Combine(dir, "__AssemblyInfo__.ini");
                    if (File.Exists(iniFile))
                    {
                        StringBuilder buffer = new StringBuilder();
                        buffer.EnsureCapacity(4096);
                        // When the ini file exists, its AssemblyInfo/URL entry replaces the
                        // assembly path, so BaseDirectory becomes that URL's folder. The result is
                        // cached, and SetDirty does not clear it.
                        NativeMethods.GetPrivateProfileString("AssemblyInfo", "URL", string.Empty, buffer, 4096, iniFile);
                        path = new Uri(buffer.ToString()).LocalPath;
                    }

                    m_sBasePath = new System.IO.FileInfo(path).Directory.FullName;
                }
                return m_sBasePath;
            }
        }
        #endregion

		#region Folders
		static private System.Collections.Specialized.StringCollection m_sfolders;

		public static void SetDirty()
		{
			m_sfolders = null;

			m_sServer = null;

			m_sPIN = null;
		}

		public static System.Collections.Specialized.StringCollection Folders
		{
			get
			{
				// An empty collection counts as not loaded, so a Folders key with no values is
				// read again on every access.
				if (m_sfolders == null || m_sfolders.Count == 0)
				{
					m_sfolders = new System.Collections.Specialized.StringCollection();

					using(RegistryKey rKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\KeepItPrivate\\Folders"))
					{
						if (rKey != null)
						{
							string[] valueNames = rKey.GetValueNames();

							for (int i = 0; i < valueNames.Length; ++i)
							{
								string str = rKey.GetValue(valueNames[i]).ToString();
								m_sfolders.Add(str);
							}
						}
					}
					
				}
				return m_sfolders;
			}
		}
		#endregion
	}
}
