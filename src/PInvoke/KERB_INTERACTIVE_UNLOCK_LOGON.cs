/*
 * Adds a LUID after the logon header; the marshaled size of this struct decides where packed
 * strings begin.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct KERB_INTERACTIVE_UNLOCK_LOGON
    {
        public KERB_INTERACTIVE_LOGON Logon;
        public LUID LogonId;
    }
}
