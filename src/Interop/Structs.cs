using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZenveLin.Interop;

/// <summary>
/// Both fields share offset zero, so the four-byte union holds only one handle form at a time.
/// </summary>
[StructLayout( LayoutKind.Explicit, Size = 4, Pack = 4 )]
[TypeIdentifier( "D545DB01-E522-4A63-AF83-D8DDF954004F", "ZenveLin.Interop.__MIDL_IWinTypes_0009" )]
public struct __MIDL_IWinTypes_0009
{
	[FieldOffset( 0 )]
	public int hInproc;

	[FieldOffset( 0 )]
	public int hRemote;
}

/// <summary>
/// Field order and four-byte packing must match the native remotable handle layout.
/// </summary>
[StructLayout( LayoutKind.Sequential, Pack = 4 )]
[TypeIdentifier( "D545DB01-E522-4A63-AF83-D8DDF954004F", "ZenveLin.Interop._RemotableHandle" )]
public struct _RemotableHandle
{
	public int fContext;

	public __MIDL_IWinTypes_0009 u;
}

/// <summary>
/// Serialized credential handed between LogonUI, the providers and LSA; the buffer is owned by
/// whoever receives it.
/// </summary>
[StructLayout( LayoutKind.Sequential, Pack = 4 )]
public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
{
	public uint ulAuthenticationPackage;

	public System.Guid clsidCredentialProvider;

	public uint cbSerialization;

	public System.IntPtr rgbSerialization;
}

/// <summary>
/// One field of a tile; the label is a native wide string.
/// </summary>
[StructLayout( LayoutKind.Sequential, Pack = 4 )]
public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
{
	public uint dwFieldID;

	public _CREDENTIAL_PROVIDER_FIELD_TYPE cpft;

	[MarshalAs( UnmanagedType.LPWStr )]
	public string pszLabel;

	public System.Guid guidFieldType;
}
