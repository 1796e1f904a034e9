using System;

namespace KIPCommon
{
	/// <summary>
	/// Public door to the COM activation helpers in NativeMethods.
	/// </summary>
	public class Helper
	{
		/// <summary>
		/// Creates the coclass as an in-process server with no outer object and returns the
		/// requested interface; both are identified by the GUIDs of the two types.
		/// </summary>
		public static object CoCreateInstance(Type coClass, Type iface)
		{
			Guid clsid = coClass.GUID;
			Guid iid = iface.GUID;
			return NativeMethods.CoCreateInstance(ref clsid, null, (int)NativeMethods.CLSCTX.CLSCTX_INPROC_SERVER, ref iid);
		}
	}
}
