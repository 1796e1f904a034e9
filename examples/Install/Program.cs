using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace Install
{
	/// <summary>
	/// Example host that does InstallUtil's part: Install.exe [/u] ASSEMBLY runs each
	/// [RunInstaller(true)] installer of the assembly with the parameter assemblypath.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// At least one argument is required. The assembly is always the last argument, so both
			// "ASSEMBLY" and "/u ASSEMBLY" work.
			bool uninstall = args[0] == "/u";
			string path = Path.GetFullPath(args[args.Length - 1]);

			foreach (Type type in Assembly.LoadFrom(path).GetTypes())
			{
				RunInstallerAttribute attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
				if (attribute == null || !attribute.RunInstaller)
				{
					continue;
				}

				try
				{
					Installer installer = (Installer)Activator.CreateInstance(type);
					installer.Context = new InstallContext();
					installer.Context.Parameters["assemblypath"] = path;

					IDictionary state = new Hashtable();
					if (uninstall)
					{
						installer.Uninstall(state);
					}
					else
					{
						installer.Install(state);
						// Commit runs only if Install returned. A failure is printed, and the loop
						// goes on with the next installer type.
						installer.Commit(state);
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("{0}: {1}", type.FullName, ex);
				}
			}
		}
	}
}
