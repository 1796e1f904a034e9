using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;

namespace KIPService
{
	public partial class KIPServiceWinService
	{
		/// <summary>
		/// The main entry point for the process.
		/// </summary>
		static void Main(string[] args)
		{
			ServiceBase.Run(new KIPServiceWinService());
		}

		/// <summary>
		/// The main service thread: answers requests on the listener socket and withdraws the rights
		/// of granted processes when they exit, until the close event is set.
		/// </summary>
		private void Main()
		{
			IAsyncResult accept = null;

			while (true)
			{
				if (accept == null)
				{
					accept = m_ListenerSocket.BeginAccept(null, null);
				}

				// Close event first, then the pending accept, then one handle per granted process.
				ArrayList handles = new ArrayList();
				handles.Add(m_CloseEvent);
				handles.Add(accept.AsyncWaitHandle);

				// A process already gone when the wait is set up counts as exited: the wait then
				// times out after a second and its rights are withdrawn, or retried while that fails.
				bool exited = false;
				foreach (int processId in m_Connections.Keys)
				{
					Process p = GetRunningProcess(processId);
					if (p == null)
					{
						exited = true;
					}
					else
					{
						handles.Add(new ProcessWaitHandle(processId, p));
					}
				}

				int index = WaitHandle.WaitAny((WaitHandle[])handles.ToArray(typeof(WaitHandle)), exited ? 1000 : Timeout.Infinite);
				if (index == 0)
				{
					break;
				}

				if (index == 1)
				{
					Socket client = m_ListenerSocket.EndAccept(accept);
					accept = null;
					Answer(client);
				}
				else
				{
					CheckProcesses(false);
				}
			}
		}

		/// <summary>
		/// Reads one request from the client, answers it in ASCII and closes the connection.
		/// </summary>
		private void Answer(Socket client)
		{
			using (NetworkStream stream = new NetworkStream(client, true))
			{
				try
				{
					BinaryReader reader = new BinaryReader(stream);
					byte[] bytes = reader.ReadBytes(reader.ReadByte());

					string answer = "Access denied";
					try
					{
						KIPCommon.Service.RequestMessage rm = new KIPCommon.Service.RequestMessage(bytes);
						string pin = KIPCommon.Configuration.PIN;
						if (pin != null && pin != string.Empty && rm.PIN == pin && GrantAccess(rm.PID))
						{
							answer = "Access granted";
						}
					}
					catch (ArgumentException ex)
					{
						answer = ex.Message;
					}

					byte[] answerBytes = System.Text.Encoding.ASCII.GetBytes(answer);
					stream.Write(answerBytes, 0, answerBytes.Length);
				}
				catch (IOException)
				{
					// The client went away before the request or the answer was complete.
				}
			}
		}

		/// <summary>
		/// Withdraws the rights of every granted process that has exited, or of all of them.
		/// </summary>
		private void CheckProcesses(bool all)
		{
			// DenyAccess removes entries, so the keys are copied first.
			foreach (int processId in new ArrayList(m_Connections.Keys))
			{
				if (all || GetRunningProcess(processId) == null)
				{
					DenyAccess(processId);
				}
			}
		}

		/// <summary>
		/// The process with this id, or null when it has exited.
		/// </summary>
		private static Process GetRunningProcess(int processId)
		{
			try
			{
				Process p = Process.GetProcessById(processId);
				return p.HasExited ? null : p;
			}
			catch (ArgumentException)
			{
				return null;
			}
		}
	}
}
