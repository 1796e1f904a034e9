/*
 * Declares the COM IObjectSafety interface and its option flags, through which a host asks an
 * object whether it is safe for untrusted callers and data; Service implements it.
 */
using System;
using System.Runtime.InteropServices;

namespace KIPCommon
{
	#region ObjectSafetyFlags
	[FlagsAttribute]
	public enum ObjectSafetyFlags
	{
		INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001,
		INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002,
		INTERFACE_USES_DISPEX = 0x00000004,
		INTERFACE_USES_SECURITY_MANAGER = 0x00000008,
		/// <summary>
		/// Combines the untrusted-caller and untrusted-data bits, giving 0x3.
		/// </summary>
		SafeForScripting = (INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA)
	}
	#endregion

	#region IObjectSafety
	[Guid("CB5BDC81-93C1-11cf-8F20-00805F2CD064")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComVisible(true)]
	[ComImport]
	public interface IObjectSafety
	{
		void GetInterfaceSafetyOptions(
			ref Guid riid,
			out int supportedOptions,
			out int enabledOptions);

		void SetInterfaceSafetyOptions(
			ref Guid riid,
			int optionSetMask,
			int enabledOptions);
	}
	#endregion
}
