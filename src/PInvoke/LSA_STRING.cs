/*
 * A counted ANSI string: byte lengths followed by a pointer, filled by LsaStringWrapper.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
    [ComVisible(false)]
    public struct LSA_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }
}
