/*
 * Looks up the COM class registered under a CLSID from ComConstants and creates it. The "as" cast
 * yields null when the object does not implement ICredentialProvider.
 */
using System;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Interop;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class SystemPasswordCredentialProviderFactory : ISystemPasswordCredentialProviderFactory
    {
        public ICredentialProvider Create()
        {
            var type = Type.GetTypeFromCLSID(ComConstants.SystemPasswordCredentialProviderClsid);
            return Activator.CreateInstance(type) as ICredentialProvider;
        }
    }
}
