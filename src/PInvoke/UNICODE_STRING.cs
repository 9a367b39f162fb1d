/*
 * A counted UTF-16 string whose two lengths are in bytes and exclude any terminator. Buffer holds
 * a pointer, or an offset in the unlock blob.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct UNICODE_STRING
    {
        [MarshalAs(UnmanagedType.U2)] public ushort Length;
        [MarshalAs(UnmanagedType.U2)] public ushort MaximumLength;
        public IntPtr Buffer;
    }
}
