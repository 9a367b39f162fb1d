/*
 * NTSTATUS logon error codes, hidden from COM. The unchecked casts keep each high-bit hex value as
 * a negative int.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke;

[ComVisible( false )]
public static class Constants
{
	public const int STATUS_PASSWORD_MUST_CHANGE = unchecked( ( int )0xC0000224 );
	public const int STATUS_ACCOUNT_RESTRICTION = unchecked( ( int )0xC000006E );
	public const int STATUS_LOGON_FAILURE = unchecked( ( int )0xC000006D );
}
