using System.Runtime.InteropServices;
namespace ZenveLin.Interop
{
    /// <summary>
    /// Given to a provider by Advise; the provider calls it when its set of credentials changes.
    /// </summary>
    [ComImport, Guid("34201E5A-A787-41A3-A5A4-BD6DCF2A854E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface ICredentialProviderEvents
    {
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int CredentialsChanged([In] ulong upAdviseContext);
    }
}
