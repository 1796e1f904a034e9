using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using KIPCommon;
using Microsoft.Win32;
using Xunit;

namespace KIP.Tests
{
	/// <summary>
	/// Each job through the built programs, as a user starts them; run inside the loopback-only
	/// network namespace (README).
	/// </summary>
	public class JobTests
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		static readonly string Events = Path.Combine(Path.GetTempPath(), "kip-events");

		static string Run(string file, string arguments, string windir = null)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			// Mono's local event log store writes entries as files under Events, which the first
			// test searches for "*.log".
			psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Events;
			if (windir != null)
			{
				psi.EnvironmentVariables["windir"] = windir;
			}
			using (Process p = Process.Start(psi))
			{
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output.Trim();
			}
		}

		static void Until(Func<bool> condition, string what)
		{
			// 200 tries of 100 ms give the condition about 20 seconds. The final check runs once
			// more, so the latest state decides.
			for (int i = 0; i < 200 && !condition(); ++i)
			{
				Thread.Sleep(100);
			}
			Assert.True(condition(), what);
		}

		static bool Listening()
		{
			try
			{
				new TcpClient(Environment.MachineName, 4811).Close();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		static void SetValue(string key, string name, object value)
		{
			using (RegistryKey rKey = Registry.LocalMachine.CreateSubKey(key))
			{
				rKey.SetValue(name, value);
				rKey.Flush();
			}
		}

		static void WithService(string pin, Action test)
		{
			// Port 4811 must match the port that Listening and the raw-socket test connect to.
			SetValue(@"SOFTWARE\KeepItPrivate\Settings", "Port", 4811);
			SetValue(@"SOFTWARE\KeepItPrivate\Settings", "PIN", pin);
			// The Folders key is recreated empty so that no folders remain from an earlier run.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\KeepItPrivate\Folders", false);
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\KeepItPrivate\Folders").Flush();
			if (Directory.Exists(Events))
			{
				Directory.Delete(Events, true);
			}
			string lockFile = Path.Combine(Path.GetTempPath(), "kip-test.lock");

			// mono-service writes its process ID to lockFile. The finally block kills that ID and
			// waits for the file to vanish, so the next test can bind the same port.
			Run("mono-service", string.Format("-l:{0} -d:{1} KIPService.exe", lockFile, Bin));
			try
			{
				Until(Listening, "the service listens");
				test();
			}
			finally
			{
				Run("kill", File.ReadAllText(lockFile).Trim());
				Until(() => !File.Exists(lockFile), "the service stops");
			}
		}

		static string Client(string pin)
		{
			return Run("mono", Path.Combine(Bin, "KIPClient.exe") + " " + pin);
		}

		[Fact]
		public void ServiceAnswersTheClientAndDeniesAccessWhenItExits()
		{
			WithService("1234", () =>
			{
				Assert.Equal("Access denied", Client("4321"));
				// The quotes reach the client as one empty argument, so an empty PIN is sent.
				Assert.Equal("Access denied", Client("\"\""));
				Assert.Equal("Access granted", Client("1234"));

				Until(() => Array.Exists(Directory.GetFiles(Events, "*.log", SearchOption.AllDirectories),
					f => File.ReadAllText(f).Contains("Deny access to user")), "the exited client's access is denied");
			});
		}

		[Fact]
		public void ServiceRejectsMalformedRequestsAndDeniesWithoutAConfiguredPin()
		{
			WithService("", () =>
			{
				Assert.Equal("Access denied", Client("\"\""));

				using (TcpClient client = new TcpClient(Environment.MachineName, 4811))
				{
					// This four-byte request fails the length check, and the service sends that
					// error back as text.
					client.GetStream().Write(new byte[] { 3, 1, 2, 3 }, 0, 4);
					byte[] answer = new byte[256];
					int bytes = client.GetStream().Read(answer, 0, answer.Length);
					Assert.StartsWith("Invalid request message length.", System.Text.Encoding.ASCII.GetString(answer, 0, bytes));
				}
			});
		}

		[Fact]
		public void RequestAccessWithoutClientOrEhShellReportsTheMissingProcess()
		{
			Assert.Contains("Cannot find ehShell.exe process", Service.RequestAccess("1234"));
		}

		[Fact]
		public void ServiceIsNotSafeForScriptingByUntrustedCallers()
		{
			Guid iid = new Guid("00020400-0000-0000-C000-000000000046"); // IDispatch
			int supported, enabled;
			new Service().GetInterfaceSafetyOptions(ref iid, out supported, out enabled);
			Assert.Equal(0, enabled & (int)ObjectSafetyFlags.INTERFACESAFE_FOR_UNTRUSTED_CALLER);
			Assert.Throws<System.Runtime.InteropServices.COMException>(() => new Service().SetInterfaceSafetyOptions(ref iid,
				(int)ObjectSafetyFlags.INTERFACESAFE_FOR_UNTRUSTED_CALLER, (int)ObjectSafetyFlags.INTERFACESAFE_FOR_UNTRUSTED_CALLER));
		}

		[Fact]
		public void AddInInstallerRegistersAndUnregistersTheEntryPoints()
		{
			string windir = Path.Combine(Path.GetTempPath(), "kip-windir");
			Directory.CreateDirectory(Path.Combine(windir, "ehome"));
			File.Copy(Path.Combine(Bin, "ehome", "registermceapp.exe"), Path.Combine(windir, "ehome", "registermceapp.exe"), true);
			string log = Path.Combine(windir, "ehome", "registermceapp.log");
			File.Delete(log);

			string install = Path.Combine(Bin, "Install.exe");
			string addIn = Path.Combine(Bin, "MediaCenterKIP.dll");
			SetValue(@"SYSTEM\WPA\MediaCenter", "Installed", 1);
			SetValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center", "Ident", "5.0");

			Run("mono", install + " " + addIn, windir);
			Run("mono", install + " /u " + addIn, windir);

			// FileInfo.DirectoryName has no trailing separator while Bin has one, and RegisterApp
			// joins the folder and file name with a backslash.
			string dir = Bin.TrimEnd('/');
			Assert.Equal(new string[] {
				"/allusers " + dir + @"\KIPAddIn.xml",
				"/allusers " + dir + @"\KIPAddInPicture.xml",
				"/allusers " + dir + @"\KIPAddInVideo.xml",
				"/u /allusers " + dir + @"\KIPAddIn.xml",
				"/u /allusers " + dir + @"\KIPAddInPicture.xml",
				"/u /allusers " + dir + @"\KIPAddInVideo.xml" }, File.ReadAllLines(log));

			File.Delete(log);
			// Ident 2.8 fails IsMCE, so neither run starts registermceapp and no log is written.
			SetValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center", "Ident", "2.8");
			Run("mono", install + " " + addIn, windir);
			Run("mono", install + " /u " + addIn, windir);
			Assert.False(File.Exists(log));
		}
	}
}
