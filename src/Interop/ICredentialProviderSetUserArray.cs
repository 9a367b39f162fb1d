using System.Runtime.InteropServices;
namespace ZenveLin.Interop
{
    [ComImport, Guid("095C1484-1C0C-4388-9C6D-500E61BF84BD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface ICredentialProviderSetUserArray
    {
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetUserArray([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderUserArray users);
    }

    /// <summary>
    /// Only handed on to the wrapped provider, so none of its methods are declared.
    /// </summary>
    [ComImport, Guid("90C119AE-0F18-4520-A1F1-114366A40FE8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface ICredentialProviderUserArray
    {
    }
}
