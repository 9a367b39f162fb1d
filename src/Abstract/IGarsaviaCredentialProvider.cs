using ZenveLin.Interop;
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.Abstract
{
    /// <summary>
    /// The provider that wraps another one; it also receives that provider's events and hands
    /// them on to LogonUI.
    /// </summary>
    [ComVisible(false)]
    public interface IGarsaviaCredentialProvider : ICredentialProvider, ICredentialProviderSetUserArray, ICredentialProviderEvents, IDisposable
    {
    }
}
