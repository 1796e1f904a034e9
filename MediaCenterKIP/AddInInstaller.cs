/*
 * Hooks the add-in into Media Center and registers the KIPCommon assembly for COM during a .NET
 * installer run. Install and Uninstall each call the base class first. Then, if IsMCE finds Media
 * Center installed with an Ident of at least 3.0, they run registermceapp.exe once per
 * registration XML file, adding /u on removal. Last, they register or unregister the
 * KIPCommon.Service assembly with RegistrationServices, and any exception is rethrown as
 * InstallException. The COM interop declarations at the end describe the WSH shell and shortcut
 * objects that CreateShortcut uses to write .lnk files.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Configuration.Install;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;
using MediaCenter.KIP.IWshRuntimeLibrary;
using KIPCommon;

namespace MediaCenter.KIP
{
  /// <summary>
  /// Summary description for AddInInstaller.
  /// </summary>
  [RunInstaller( true ) ]
  public class AddInInstaller : Installer
  {
    /// <summary>
    /// Built once in InitializeComponent and shared by every RegisterApp call, which swaps in a new
    /// StartInfo each time, so the calls must run one after another.
    /// </summary>
    private Process mceRegisterApp = null;
    /// <summary>
    /// Designer container; Dispose releases it only when it is non-null.
    /// </summary>
    private System.ComponentModel.Container components = null;

    public AddInInstaller()
    {
      // This call is required by the Designer.
      InitializeComponent();
    }

    /// <summary>
    /// True only when both registry checks pass. Installed=1 with Ident "3.0" gives true;
    /// Installed=1 with Ident "2.8" fails because 2.8 &lt; 3.0; a missing key gives false.
    /// </summary>
    private bool IsMCE()
    {
      bool bMediaCenter = false;
      bool bFeature = false;

      using( RegistryKey rk = Registry.LocalMachine.OpenSubKey( @"SYSTEM\WPA\MediaCenter" ) )
      {
        if( rk != null )
        {
          object o = rk.GetValue( "Installed" );
          // Values that are not an int, such as a string, count as 0, which means not installed.
          int i = o is int ? (int) o : 0;
          bMediaCenter = ( 0 != i );
        }

        // The Ident key is read only after the Installed flag is found set.
        if( bMediaCenter )
        {
          using( RegistryKey rkIdent = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center" ) )
          {
            if( rkIdent != null )
            {
              string s = rkIdent.GetValue( "Ident" ) as string;
              // A missing or empty Ident leaves bFeature false, so IsMCE returns false.
              if( null != s && 0 < s.Length )
              {
                // InvariantCulture makes "3.0" parse with a dot on any locale. A non-numeric Ident
                // throws FormatException, which Install and Uninstall turn into InstallException.
                float f = float.Parse( s, CultureInfo.InvariantCulture );
                bFeature = f >= 3.0f;
              }
            }
          }
        }
      }

      if( !bMediaCenter )
        return false;

      if( !bFeature )
        return false;

      return true;
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      // Managed resources are released only on an explicit Dispose, not from a finalizer path.
      if( disposing && ( null != components ) )
      {
        components.Dispose();
      }

      base.Dispose( disposing );
    }

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.mceRegisterApp = new System.Diagnostics.Process();
    }
    #endregion

    #region Override Installer class methods
    public override void Install( IDictionary stateSaver )
    {
      try
      {
        // The base installers run before anything is registered, so an exception there skips both
        // the Media Center and COM registration.
        base.Install( stateSaver );

        // When IsMCE is false, only the Media Center step is skipped; the COM registration below
        // still runs.
        if( IsMCE() )
        {
          // Each XML file gets its own registermceapp run, in this order. RegisterApp does not
          // inspect the tool's exit code, so only a failure to start the tool raises an exception
          // here.
          RegisterApp( true, @"KIPAddIn.xml" );
          RegisterApp( true, @"KIPAddInPicture.xml" );
          RegisterApp( true, @"KIPAddInVideo.xml" );
        }

        // Register the COM object.
        RegistrationServices rs = new RegistrationServices();
        // SetCodeBase records the assembly's file location in the COM registration, so clients can
        // load it from the install folder.
        rs.RegisterAssembly( typeof( KIPCommon.Service ).Assembly, AssemblyRegistrationFlags.SetCodeBase );
      }
      catch( Exception ex )
      {
        // The original exception is kept as the inner exception, so its details reach the install
        // log.
        throw new InstallException( ex.Message, ex );
      }
    }

    /// <summary>
    /// Mirrors Install step for step, with /u passed to registermceapp and the assembly
    /// unregistered.
    /// </summary>
    public override void Uninstall( IDictionary savedState )
    {
      try
      {
        base.Uninstall( savedState );

        if( IsMCE() )
        {
          RegisterApp( false, @"KIPAddIn.xml" );
          RegisterApp( false, @"KIPAddInPicture.xml" );
          RegisterApp( false, @"KIPAddInVideo.xml" );
        }

        // Unregister the COM object.
        RegistrationServices rs = new RegistrationServices();
        rs.UnregisterAssembly( typeof( KIPCommon.Service ).Assembly );
      }
      catch( Exception ex )
      {
        throw new InstallException( ex.Message, ex );
      }
    }
    #endregion

    /// <summary>
    /// Builds and runs registermceapp.exe, blocking until it exits. For example, unregistering
    /// KIPAddIn.xml with the assembly at C:\App\KIP.dll runs %windir%\ehome\registermceapp.exe with
    /// the arguments: /u /allusers "C:\App\KIPAddIn.xml".
    /// </summary>
    private void RegisterApp( bool bRegister, string sRegistrationFile )
    {
      StringBuilder sbFile = new StringBuilder();
      // A null windir appends nothing, which leaves a rooted "\ehome\..." path.
      sbFile.Append( System.Environment.GetEnvironmentVariable( "windir" ) );
      sbFile.Append( @"\ehome\registermceapp.exe" );

      StringBuilder sbArgs = new StringBuilder();
      if( !bRegister )
        sbArgs.Append( @"/u " );
      sbArgs.Append( @"/allusers " );
      // "assemblypath" is supplied by the installer context, so the registration XML files must
      // sit in the same folder as the installed assembly.
      FileInfo fiAssembly = new FileInfo( Context.Parameters[ "assemblypath" ] );
      // The path is quoted so folders with spaces reach the tool as one argument.
      sbArgs.AppendFormat( @"""{0}\{1}""", fiAssembly.DirectoryName, sRegistrationFile );

      ProcessStartInfo psi = new ProcessStartInfo( sbFile.ToString(), sbArgs.ToString() );
      psi.CreateNoWindow = true;
      psi.RedirectStandardOutput = true;
      // UseShellExecute must be false for the output redirection and the hidden window to take
      // effect.
      psi.UseShellExecute = false;
      mceRegisterApp.StartInfo = psi;

      mceRegisterApp.Start();
      // Waiting here makes each registration finish before the next starts, and keeps Install from
      // returning until all of them are done.
      mceRegisterApp.WaitForExit();
    }

    /// <summary>
    /// Deletes folder\name.lnk if it exists. A failure is shown in a message box rather than
    /// thrown, so the install carries on.
    /// </summary>
    private void DeleteShortcut( string folder, string name )
    {
      string sPathName = Path.Combine( folder, name + ".lnk" );

      FileInfo fi = new FileInfo( sPathName );
      if( fi.Exists )
      {
        try
        {
          fi.Delete();
        }
        catch( Exception ex )
        {
          MessageBox.Show( string.Format( "The shortcut \"{0}\" could not be deleted.\n\n{1}", sPathName, ex.ToString() ) ,
             "Delete Shortcut", MessageBoxButtons.OK, MessageBoxIcon.Asterisk );
        }
      }
    }

    /// <summary>
    /// Writes folder\name.lnk pointing at target, through the WSH shell object obtained from
    /// Helper.CoCreateInstance with the coclass and interface types below. Any failure is reported
    /// in a message box and not rethrown.
    /// </summary>
    private void CreateShortcut( string folder, string name, string target, string description )
    {
      string sPathName = Path.Combine( folder, name + ".lnk" );

      try
      {
        IWshShell oShell = (IWshShell) Helper.CoCreateInstance( typeof( WshShellClass ), typeof( IWshShell ) );
        // The shell returns the shortcut as an IDispatch object, which is cast to IWshShortcut. No
        // file exists until Save is called.
        IWshShortcut oShortcut = (IWshShortcut) oShell.CreateShortcut( sPathName );

        oShortcut.TargetPath = target;
        oShortcut.Description = description;

        oShortcut.Save();
      }
      catch( Exception ex )
      {
        MessageBox.Show( string.Format( "The shortcut \"{0}\" could not be created.\n\n{1}", sPathName, ex.ToString() ),
           "Create Shortcut", MessageBoxButtons.OK, MessageBoxIcon.Asterisk );
      }
    }
  }
}

namespace MediaCenter.KIP.IWshRuntimeLibrary {
/// <summary>
/// The WSH shell object's coclass; CreateShortcut activates it through Helper.CoCreateInstance.
/// </summary>
[ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")]
internal class WshShellClass {
}

/// <summary>
/// Dual COM interface of the shell object. For a ComImport interface, member order fixes the vtable
/// slots and each DispId must match the COM type, so members must not be reordered or removed.
/// </summary>
[ComImport, TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual), Guid("F935DC21-1CF0-11D0-ADB9-00C04FD58A0B")]
internal interface IWshShell {
	/// <summary>
	/// Returns the shell's special-folders collection as an untyped COM object.
	/// </summary>
	[DispId(100)]
    object SpecialFolders
	{
		[DispId(100)]
		[return: MarshalAs(UnmanagedType.Interface)]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		get;
    }
	/// <summary>
	/// Holds a vtable slot so the members after it keep their positions; nothing here calls it.
	/// </summary>
	[DispId(200)]
    object _dummy00();
	/// <summary>
	/// Optional parameters are passed by reference as VARIANTs, so callers must supply object
	/// variables rather than literals.
	/// </summary>
	[DispId(1000)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
    int Run([In, MarshalAs(UnmanagedType.BStr)] string Command, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object WindowStyle, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object WaitOnReturn);
	[DispId(1001)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
    int Popup([In, MarshalAs(UnmanagedType.BStr)] string Text, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object SecondsToWait, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Title, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Type);
	/// <summary>
	/// Only member of this interface used by CreateShortcut. It returns an object that is cast to
	/// IWshShortcut.
	/// </summary>
	[DispId(1002)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
    [return: MarshalAs(UnmanagedType.IDispatch)]
    object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
	[DispId(0x3ee)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string ExpandEnvironmentStrings([In, MarshalAs(UnmanagedType.BStr)] string Src);
	[return: MarshalAs(UnmanagedType.Struct)]
    [DispId(0x7d0)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
    object RegRead([In, MarshalAs(UnmanagedType.BStr)] string Name);
	[DispId(0x7d1)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
    void RegWrite([In, MarshalAs(UnmanagedType.BStr)] string Name, [In, MarshalAs(UnmanagedType.Struct)] ref object Value, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Type);
	[DispId(0x7d2)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
    void RegDelete([In, MarshalAs(UnmanagedType.BStr)] string Name);
}

/// <summary>
/// Extends IWshShell; its members follow the inherited slots in the vtable.
/// </summary>
[TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual), ComImport, Guid("24BE5A30-EDFE-11D2-B933-00104B365C9F")]
internal interface IWshShell2 : IWshShell {
	[DispId(0xbb8)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
	bool LogEvent([In, MarshalAs(UnmanagedType.Struct)] ref object Type, [In, MarshalAs(UnmanagedType.BStr)] string Message, [Optional, In, MarshalAs(UnmanagedType.BStr)] string Target);
	[DispId(0xbc2)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
	bool AppActivate([In, MarshalAs(UnmanagedType.Struct)] ref object App, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Wait);
	[DispId(0xbc3)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
	void SendKeys([In, MarshalAs(UnmanagedType.BStr)] string Keys, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Wait);
}

/// <summary>
/// Extends both earlier interfaces and adds Exec and CurrentDirectory.
/// </summary>
[Guid("41904400-BE18-11D3-A28B-00104BD35090"), TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual), ComImport]
internal interface IWshShell3 : IWshShell2, IWshShell {
	[DispId(0xbc4)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
	[return: MarshalAs(UnmanagedType.Interface)]
	object Exec([In, MarshalAs(UnmanagedType.BStr)] string Command);
	[DispId(0xbc5)]
	string CurrentDirectory
	{
		[return: MarshalAs(UnmanagedType.BStr)]
		[DispId(0xbc5)]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[DispId(0xbc5)]
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		set;
    }
}

/// <summary>
/// Shortcut object. DefaultMember makes FullName the value read when the object is used without a
/// member name.
/// </summary>
[TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual), ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), DefaultMember("FullName")]
internal interface IWshShortcut {
	/// <summary>
	/// Read-only full path of the .lnk file.
	/// </summary>
	[DispId(0)]
	string FullName
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[DispId(0)]
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
    }
	[DispId(1000)]
	string Arguments
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[return: MarshalAs(UnmanagedType.BStr)]
		[DispId(1000)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[DispId(1000)]
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		set;
    }
	[DispId(1001)]
	string Description
	{
		[DispId(1001)]
		[return: MarshalAs(UnmanagedType.BStr)]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		[DispId(1001)]
		set;
    }
	[DispId(1002)]
	string Hotkey
	{
		[DispId(1002)]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
		[DispId(1002)]
		[param: MarshalAs(UnmanagedType.BStr)]
		[param: In]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		set;
    }
	[DispId(0x3eb)]
	string IconLocation
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[return: MarshalAs(UnmanagedType.BStr)]
		[DispId(0x3eb)]
		get;
		[DispId(0x3eb)]
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		set;
    }
	/// <summary>
	/// Write-only; the interface declares no getter for it.
	/// </summary>
	[DispId(0x3ec)]
	string RelativePath
	{
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		[DispId(0x3ec)]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		set;
    }
	/// <summary>
	/// Set by CreateShortcut to the file the shortcut opens.
	/// </summary>
	[DispId(0x3ed)]
	string TargetPath
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[DispId(0x3ed)]
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[param: MarshalAs(UnmanagedType.BStr)]
		[param: In]
		[DispId(0x3ed)]
		set;
    }
	/// <summary>
	/// Window style stored as a plain int and passed without marshalling attributes.
	/// </summary>
	[DispId(0x3ee)]
	int WindowStyle
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[DispId(0x3ee)]
		get;
		[param: In]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[DispId(0x3ee)]
		set;
    }
	[DispId(0x3ef)]
	string WorkingDirectory
	{
		[return: MarshalAs(UnmanagedType.BStr)]
		[DispId(0x3ef)]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		get;
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		[DispId(0x3ef)]
		set;
    }
	/// <summary>
	/// Hidden in the type library; reads an existing .lnk into this object.
	/// </summary>
	[DispId(0x7d0)]
	[TypeLibFunc(TypeLibFuncFlags.FHidden)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
	void Load([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
	/// <summary>
	/// Writes the shortcut to disk; property changes before this call are held only in memory.
	/// </summary>
	[DispId(0x7d1)]
	[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
	void Save();
}

}
