using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Management;
using System.Security.Principal;
using System.Net.Sockets;
using System.Net;
using System.Threading;

using KIPCommon;

/// <summary>
/// This class is a hybrid WaitHandle that is derived from a Process handle.
/// </summary>
class ProcessWaitHandle : WaitHandle
{
	public int ProcessID
	{
		get
		{
			return this.processID;
		}
	}
	/// <summary>
	/// The wait handle takes over the process handle, so it is signalled when the process exits;
	/// the id is kept separately for lookups after exit.
	/// </summary>
	public ProcessWaitHandle(int processID, Process process)
	{
		this.processID = processID;
		Handle = process.Handle;
	}
	private int processID;
}

namespace KIPService
{
	/// <summary>
	/// TcpListener that allows one to access the Socket in order to do an Asynchronous Accept.
	/// </summary>
	class KIPTcpListener : TcpListener
	{
		public KIPTcpListener(IPAddress ipAddress, int port) : base(ipAddress, port)
		{
		}
		private System.IAsyncResult m_AsyncResult = null;
        public IAsyncResult BeginAccept()
        {
            // The pending result is kept so that EndAccept can complete this same accept.
            m_AsyncResult = base.Server.BeginAccept(null, null);
            return m_AsyncResult;
        }
        public Socket EndAccept()
        {
            Socket result = base.Server.EndAccept(this.m_AsyncResult);
            this.m_AsyncResult = null;
            return result;
        }

        /// <summary>
        /// Each call starts a new asynchronous accept that is never completed with EndAccept, and
        /// its result is not stored for EndAccept to use.
        /// </summary>
        public WaitHandle GetWaitHandle()
        {
            return base.Server.BeginAccept(null, null).AsyncWaitHandle;
        }
	}

	/// <summary>
	/// Service that grants or denies access to Protected Folders.
	/// </summary>
	public partial class KIPServiceWinService : System.ServiceProcess.ServiceBase
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;

		private System.Diagnostics.EventLog m_EventLog;

		/// <summary>
		/// ManualResetEvent that is set at the exit of the main service thread.
		/// </summary>
		private System.Threading.ManualResetEvent m_CloseEvent;

		/// <summary>
		/// Socket listening for connections.
		/// </summary>
		private Socket m_ListenerSocket;

		private System.Threading.Thread m_MainThread;

		private System.Collections.Hashtable m_Connections;

		public KIPServiceWinService()
		{
			// The flag becomes true only when InitializeComponent succeeds; on an exception the
			// base component is disposed before the exception propagates.
			bool initialized = false;

			try
			{
				// This call is required by the Windows.Forms Designer.
				InitializeComponent();

				initialized = true;
			}
			finally
			{
				if( !initialized )
				{
					base.Dispose( true );
				}
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				try
				{
					if (components != null) 
					{
						components.Dispose();
					}
				}
				finally
				{
					base.Dispose( disposing );
				}
			}
			else
			{
				base.Dispose( disposing );
			}
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.m_EventLog = new System.Diagnostics.EventLog();
			((System.ComponentModel.ISupportInitialize)(this.m_EventLog)).BeginInit();
			// 
			// m_EventLog
			// 
            this.m_EventLog.Log = "Media Center";
			this.m_EventLog.Source = "Keep It Private";
			// 
			// KIPServiceWinService
			// 
			this.ServiceName = "Keep It Private Service";
			((System.ComponentModel.ISupportInitialize)(this.m_EventLog)).EndInit();
		}

		/// <summary>
		/// Callback from the service that starts the service. This allows the 
		/// service to do startup tasks - not that this method should return
		/// in a reasonable amount of time (30 seconds is what NT allows).
		/// </summary>
		protected override void OnStart(string[] args)
		{
			// The connection table maps process id to user name and is rebuilt empty on every
			// start.
			m_Connections = new Hashtable();
			m_EventLog.WriteEntry("Starting", EventLogEntryType.Information);
			
			// All folders are reset before the listener opens, so no rights granted before a
			// restart survive once clients can connect.
			DenyAccessToAll();

			m_CloseEvent = new System.Threading.ManualResetEvent(false);

			// Only the first address reported for the machine name is bound, so clients must reach
			// the service on that address and on the configured port.
			IPAddress addr = System.Net.Dns.GetHostEntry(Environment.MachineName).AddressList[0];
			IPEndPoint ep  = new IPEndPoint(addr, KIPCommon.Configuration.Port);
			this.m_ListenerSocket = new Socket (ep.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			this.m_ListenerSocket.Bind (ep);
			// A backlog of 1000 pending connections is requested; the operating system may cap it
			// lower.
			this.m_ListenerSocket.Listen (1000);
			
			this.m_MainThread = new Thread(new ThreadStart(this.Main));
			this.m_MainThread.Start();
		}

		/// <summary>
		/// Callback from the service that stops the service. 
		/// </summary>
		protected override void OnStop()
		{
			// The close event is signalled first so the main thread stops taking connections
			// before rights are withdrawn and the listener is closed.
			this.m_CloseEvent.Set();
			this.CheckProcesses(true);

			DenyAccessToAll();

			if (this.m_ListenerSocket != null)
			{
				this.m_ListenerSocket.Close();
				this.m_ListenerSocket = null;
			}

			this.m_MainThread = null;

			this.m_CloseEvent.Close();
			this.m_CloseEvent = null;
		}

		private string GetUserNameForProcess(int processID)
		{
			// Names cached at grant time are used first, so that access can still be revoked under
			// the same user name after the process has exited.
			if (m_Connections.ContainsKey(processID))
			{
				return (string)m_Connections[processID];
			}

			return KIPCommon.Service.GetUserName(processID);
		}

		/// <summary>
		/// Change permissions on the protected folders.
		/// </summary>
		private bool GrantAccess(int processId, string szFolder, SetDACLBehavior behavior)
		{
			int iCnt = 0;

			// Rights are applied depth first: every subfolder is handled before the folder itself,
			// and a failure in a subfolder does not change the returned result.
			String[] szDir = Directory.GetDirectories(szFolder, "*.*");  

			if(szDir.Length > 0)              
			{                                    
				for (iCnt = 0; iCnt < szDir.Length; iCnt++)
				{
					GrantAccess(processId, szDir[iCnt], behavior);              
				}                                    
			}                                    

            return FolderSecurity.SetDACL(GetUserNameForProcess(processId), szFolder, behavior);
		}

		/// <summary>
		/// Change permissions on the protected folders.
		/// </summary>
		private bool GrantAccess(int processId)
		{
			Process p = Process.GetProcessById(processId);
			
			if (p != null)
			{
				m_EventLog.WriteEntry(string.Format("Access Granted to process {0} owned by user {1}", p.ProcessName, GetUserNameForProcess(processId)), EventLogEntryType.Information);
			}
			else
			{
				m_EventLog.WriteEntry(string.Format("Access Granted to invalid process {0}", processId), EventLogEntryType.Error);
			}

			// A repeat grant for a process already present first revokes its old rights and drops
			// the entry, so that Add below does not throw on a duplicate key.
			if (m_Connections.ContainsKey(processId))
			{
				GrantOrDeny(processId, SetDACLBehavior.DenyAccess);
				m_Connections.Remove(processId);
			}

			// The user name is resolved before the entry is added, so it comes from
			// KIPCommon.Service.GetUserName rather than from the table.
			m_Connections.Add(processId, GetUserNameForProcess(processId));

			return GrantOrDeny(processId, SetDACLBehavior.GrantAccess);
		}

		/// <summary>
		/// Change permissions on the protected folders.
		/// </summary>
		private bool GrantOrDeny(int processId, SetDACLBehavior behavior)
		{
			bool bRes = true;

			foreach (string szFolder in KIPCommon.Configuration.Folders)
			{
				if (Directory.Exists(szFolder))
				{
					if (!this.GrantAccess(processId, szFolder, behavior))
					{
						bRes = false;
					}

                    if (behavior == SetDACLBehavior.GrantAccess)
                    {
                        FolderSecurity.UnHideFolder(szFolder, true);
                    }
                    else if (behavior == SetDACLBehavior.AllowAccessToAll || ((behavior == SetDACLBehavior.DenyAccess) && (m_Connections.Count <= 1)))
                    {
                        FolderSecurity.UnHideFolder(szFolder, false);
                    }
				}
			}

			return bRes;
		}

		/// <summary>
		/// Change permissions on the protected folders.
		/// </summary>
		private void DenyAccess(int processID)
		{
			if (m_Connections.ContainsKey(processID))
			{
				string strUserName = GetUserNameForProcess(processID);

				m_EventLog.WriteEntry(string.Format("Deny access to user {0}", strUserName), EventLogEntryType.Information);

				// The entry is kept when any folder fails to be denied, so that a later call can
				// retry the revocation for the same process.
				if (GrantOrDeny(processID, SetDACLBehavior.DenyAccess))
				{
					m_Connections.Remove(processID);
				}
			}
		}

		/// <summary>
		/// Change permissions on the protected folders.
		/// </summary>
		private void DenyAccessToAll()
		{
			// Process id 0 is never looked up here, because AllowAccessToAll takes the path that
			// ignores connections; it resets every configured folder and hides it.
			GrantOrDeny(0, SetDACLBehavior.AllowAccessToAll);
		}
	}

    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
		private System.ServiceProcess.ServiceInstaller serviceInstaller;
        private System.ComponentModel.Container components;

        public ProjectInstaller()
        {
			bool initialized = false;

			try
			{
				// This call is required by the Windows.Forms Designer.
				InitializeComponent();

				initialized = true;
			}
			finally
			{
				if( !initialized )
				{
					base.Dispose( true );
				}
			}
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller
			// 
			this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller.Password = "0";
			this.serviceProcessInstaller.Username = "0";
			// 
			// serviceInstaller
			// 
			this.serviceInstaller.DisplayName = "Keep It Private Service";
			this.serviceInstaller.ServiceName = "Keep It Private Service";
			this.serviceInstaller.ServicesDependedOn = new string[] {
																		"Server"};
			this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					  this.serviceProcessInstaller,
																					  this.serviceInstaller});
        }
        #endregion

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				try
				{
					if (components != null) 
					{
						components.Dispose();
					}
				}
				finally
				{
					base.Dispose( disposing );
				}
			}
			else
			{
				base.Dispose( disposing );
			}
		}
    }

	[RunInstaller(true)]
	public class ServiceInstaller : System.Configuration.Install.Installer
	{
		private System.ServiceProcess.ServiceController serviceController1;
		private System.ComponentModel.Container components;

		public ServiceInstaller()
		{
			bool initialized = false;

			try
			{
				// This call is required by the Windows.Forms Designer.
				InitializeComponent();

				initialized = true;
			}
			finally
			{
				if( !initialized )
				{
					base.Dispose( true );
				}
			}
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceController1 = new System.ServiceProcess.ServiceController();
		}
		#endregion

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				try
				{
					if (components != null) 
					{
						components.Dispose();
					}
				}
				finally
				{
					base.Dispose( disposing );
				}
			}
			else
			{
				base.Dispose( disposing );
			}
		}
	}
}
