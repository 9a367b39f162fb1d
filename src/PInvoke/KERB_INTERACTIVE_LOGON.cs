/*
 * Sequential layout of the Kerberos interactive logon header: a message type and then three
 * counted UTF-16 strings.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class KERB_INTERACTIVE_LOGON
    {
        public uint MessageType;
        public UNICODE_STRING LogonDomainName;
        public UNICODE_STRING UserName;
        public UNICODE_STRING Password;
    }
}
