/*
 * Sends an access request carrying a PIN and a process id to a server over TCP, and returns the
 * server's text reply; the Service class also exposes this call to COM. RequestAccess chooses the
 * process whose id is sent, builds a RequestMessage and frames it with a leading length byte.
 * RequestMessage defines the byte layout for both building and parsing a message, using the
 * big-endian integer helpers. Process owners are found through NativeMethods.GetProcessOwner,
 * which opens the process token with Win32 calls. The server address and port come from
 * Configuration.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

using Microsoft.Win32;

namespace KIPCommon
{
    [System.Runtime.InteropServices.ComVisible(true)]
	[System.Runtime.InteropServices.Guid("0AC45756-1174-4382-BAC4-6843246AF7A4")]
	[System.Runtime.InteropServices.ProgId("KIPCommon.Service")]
    public class Service : IObjectSafety
    {
        #region Utility methods

        /// <summary>
        /// Writes a non-negative int as its shortest big-endian byte sequence. For 300, the
        /// remainders are 44 and then 1, stored as {44, 1} and reversed to {1, 44}. Zero returns a
        /// single 0 byte, and a negative input skips the loop and gives an empty array.
        /// </summary>
        internal static byte[] ConvertIntToByteArray(int dwInput)
        {
	        byte[] pInput = new byte[8];
            int i = 0;

            if (dwInput == 0)
            {
                return new byte[] { 0 };
            }

	        int remain = dwInput;
	        int quotient;

	        while(remain > 0) 
            {
		        quotient = remain % 256;
		        pInput[i] = (byte)quotient;
		        remain = (remain - quotient) / 256;

		        ++i;
	        }

            byte[] numbers = new byte[i];

	        for (int j = 0; j < i; ++j) 
            {
                numbers[j] = pInput[i - j - 1];
	        }

            return numbers;
        }

        /// <summary>
        /// Reverses ConvertIntToByteArray by reading the most significant byte first, so {1, 44}
        /// gives 1*256 + 44 = 300. An empty array gives 0.
        /// </summary>
        internal static int ConvertByteArrayToInt(byte[] input)
        {
	        int val = 0;
	        for (int i = 0; i < input.Length; ++i) 
	        {
		        val *= 256;
		        val += input[i];
	        }

	        return val;
        }

        /// <summary>
        /// This instance wrapper lets COM clients, which create the class through its ProgId, reach
        /// the static RequestAccess.
        /// </summary>
        public string DoRequestAccess(string pin)
        {
            return RequestAccess(pin);
        }

        #endregion

        #region IObjectSafety
		public void GetInterfaceSafetyOptions(ref Guid riid, out int supportedOptions, out int enabledOptions)
		{
			// The object sends PINs and gets folders opened, so it is not safe for untrusted callers or data.
			supportedOptions = enabledOptions = 0;
		}

		/// <summary>
		/// A zero mask is accepted and ignored. Any request to set an option fails with E_FAIL, in
		/// line with the empty options reported above.
		/// </summary>
		public void SetInterfaceSafetyOptions(ref Guid riid, int optionSetMask, int enabledOptions) 
		{
			if (optionSetMask != 0)
			{
				throw new System.Runtime.InteropServices.COMException("Safety options are not supported.", unchecked((int)0x80004005)); // E_FAIL
			}
		}
		#endregion

        #region Public methods

        /// <summary>
        /// Never throws: any failure, whether in finding the process, connecting or reading, comes
        /// back as the exception text in place of a reply, so the caller always gets a string.
        /// </summary>
        public static string RequestAccess(string pin)
        {
            string resultstr = string.Empty;
            try
            {
                Process pComCaller = Process.GetCurrentProcess();
                // Inside a process whose name starts with KIPClient, that process's id is sent;
                // otherwise the request is made for the ehshell process owned by the current user.
                if (!pComCaller.ProcessName.StartsWith("KIPClient"))
                {
                    pComCaller = GetEhShellProcess();
                }

                int processId = pComCaller.Id;
                using (TcpClient client = new TcpClient(Configuration.Server, Configuration.Port))
                {
                    RequestMessage rm = new RequestMessage(pin, processId);

                    // Get a client stream for reading and writing.
                    byte[] rmBytes = rm.ToByteArray();
                    NetworkStream stream = client.GetStream();
                    // The length byte goes first so the server knows how many message bytes
                    // follow. A message is 16 bytes plus at most four PID bytes, so one byte can
                    // hold its length.
                    stream.WriteByte((byte)rmBytes.Length);
                    
                    // Send the message to the connected TcpServer. 
                    stream.Write(rmBytes, 0, rmBytes.Length);
                    
                    // Receive the TcpServer.response.                    
                    rmBytes = new byte[256];
                    // One Read call returns whatever has arrived, up to 256 bytes, and that is
                    // decoded as ASCII.
                    Int32 bytes = stream.Read(rmBytes, 0, rmBytes.Length);
                    resultstr = System.Text.Encoding.ASCII.GetString(rmBytes, 0, bytes);
                }
            }
            catch (Exception ex)
            {
                resultstr = ex.ToString();
            }
            return resultstr;
        }

        public static Process GetEhShellProcess()
        {
            Process[] processes = Process.GetProcessesByName("ehshell");
            string name = Environment.UserDomainName + "\\" + Environment.UserName;
            foreach (Process process in processes)
            {
                System.Security.Principal.WindowsIdentity creator = NativeMethods.GetProcessOwner(process);
                if (creator != null && string.Compare(name, creator.Name, true) == 0)
                {
                    return process;
                }
            }

            throw new InvalidOperationException("Cannot find ehShell.exe process for user: " + name);
        }

        /// <summary>
        /// Process id 0 is reported as SYSTEM without a lookup. An unknown id, an unreadable token
        /// or any other failure gives an empty string.
        /// </summary>
        public static string GetUserName(int processId)
        {
            try
            {
                if (processId == 0)
                {
                    return "SYSTEM";
                }

                Process p = Process.GetProcessById(processId);
                if (p != null)
                {
                    System.Security.Principal.WindowsIdentity creator = NativeMethods.GetProcessOwner(p);
                    if (creator != null)
                    {
                        return creator.Name;
                    }
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
        #endregion

        #region RequestMessage

        /// <summary>
        /// Wire layout: byte 0 holds the PIN length, bytes 1 onward the ASCII PIN, and from offset
        /// 16 the PID as big-endian bytes. PIN 1234 with PID 300 gives 18 bytes: 4, then
        /// '1','2','3','4', then zero padding, then 1 and 44 at offsets 16 and 17.
        /// </summary>
        public struct RequestMessage
        {
            private string _PIN;
            private int _PID;
            private const int PINSIZE = 8;

            public RequestMessage(string pin, int pid)
            {
                _PIN = pin;
                _PID = pid;
            }

            public RequestMessage(byte[] bytes)
            {
                if (bytes == null)
                {
                    throw new ArgumentNullException("bytes");
                }

                // Accepts 16 to 20 bytes: the fixed 16-byte PIN area plus zero to four PID bytes.
                // With zero PID bytes, the PID parses as 0.
                if (bytes.Length < (PINSIZE * 2) || bytes.Length > (PINSIZE * 2) + sizeof(int))
                {
                    throw new ArgumentException("Invalid request message length.", "bytes");
                }

                byte pinLength = bytes[0];
                // Limits the PIN to 15 bytes so that it fits between the length byte and offset
                // 16.
                if (pinLength > (PINSIZE * 2) - 1)
                {
                    throw new ArgumentException("Invalid PIN length in request message.", "bytes");
                }

                _PIN = System.Text.Encoding.ASCII.GetString(bytes, 1, pinLength);

                byte[] byPID = new byte[bytes.Length - (PINSIZE * 2)];
                Array.Copy(bytes, (PINSIZE * 2), byPID, 0, byPID.Length);
                _PID = ConvertByteArrayToInt(byPID);
            }

            public byte[] ToByteArray()
            {
                byte[] byPin = System.Text.Encoding.ASCII.GetBytes(this.PIN);
                byte[] byPId = ConvertIntToByteArray(_PID);

                byte[] bytes = new byte[(PINSIZE * 2) + byPId.Length];
                // The length byte uses the string's character count, which equals the number of
                // ASCII bytes copied after it.
                bytes[0] = (byte)_PIN.Length;
                byPin.CopyTo(bytes, 1);
                byPId.CopyTo(bytes, (PINSIZE * 2));

                return bytes;
            }

            public string PIN
            {
                get { return _PIN; }
            }

            public int PID
            {
                get { return _PID; }
            }

        }

        #endregion
    }

    /// <summary>
    /// Holds the Win32 imports used by Configuration and Service, together with the interop types
    /// their signatures need.
    /// </summary>
    internal class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern IntPtr CreateEvent(SecurityAttributes lpSecurityAttributes, int bManualReset, int bInitialState, string lpName);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int SetEvent(IntPtr hEvent);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int ResetEvent(IntPtr hEvent);

        [System.Runtime.InteropServices.DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int OpenProcessToken(IntPtr processHandle, TOKEN_ACCESS desiredAccess, out IntPtr tokenHandle);
        
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern int GetPrivateProfileString(string strSectionName, string strKeyName, string strDefaultValue, System.Text.StringBuilder strReturnValue, int cbSize, string strFileName);

        [System.Runtime.InteropServices.DllImport ("ole32.dll", ExactSpelling=true, PreserveSig=false)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		public static extern object CoCreateInstance(
			[System.Runtime.InteropServices.In] ref System.Guid clsid,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]object punkOuter,
			int context,
			[System.Runtime.InteropServices.In] ref System.Guid iid
			);

        [System.Runtime.InteropServices.DllImport("Shell32.dll")]
        public static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, System.Text.StringBuilder lpszPath, int nFolder, bool fCreate);

        [System.Flags]
        public enum TOKEN_ACCESS : uint
        {
            TOKEN_QUERY = 0x0008,
        }

		public enum CLSCTX : int
		{
			CLSCTX_INPROC_SERVER = 0x1,
		}

        /// <summary>
        /// Sequential layout matches the native SECURITY_ATTRIBUTES that CreateEvent takes. The
        /// constructor leaves nLength at 0 and the descriptor empty.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public class SecurityAttributes
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;

            public SecurityAttributes()
            {
                this.nLength = 0;
                this.lpSecurityDescriptor = IntPtr.Zero;
                this.bInheritHandle = false;
            }
        }

        /// <summary>
        /// Opens the process token for query only and wraps it in a WindowsIdentity. Returns null
        /// if the token cannot be opened or if any step throws. The token handle is closed in
        /// finally on every path, after the identity has been built from it.
        /// </summary>
        public static System.Security.Principal.WindowsIdentity GetProcessOwner(Process process)
        {
            IntPtr tokenhandle = IntPtr.Zero;
            try
            {
                if (NativeMethods.OpenProcessToken(process.Handle,
                                                   NativeMethods.TOKEN_ACCESS.TOKEN_QUERY,
                                                   out tokenhandle) == 0)
                {
                    return null;
                }

                return new System.Security.Principal.WindowsIdentity(tokenhandle);
            }
            catch { }
            finally
            {
                NativeMethods.CloseHandle(tokenhandle);
            }

            return null;
        }
    }
}
