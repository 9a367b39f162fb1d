/*
 * Wraps a supplied delegate as a credential factory: each Create call passes the inner Windows
 * credential to that delegate and returns whatever it builds, so the delegate given at
 * construction decides the concrete wrapper type.
 */
using System;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Interop;
using GarsaviaSharedCode;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class GarsaviaCredentialProviderCredentialFactory : IGarsaviaCredentialProviderCredentialFactory
    {
        private readonly Func<ICredentialProviderCredential2, IGarsaviaCredentialProviderCredential> innerFactory;

        public GarsaviaCredentialProviderCredentialFactory(Func<ICredentialProviderCredential2, IGarsaviaCredentialProviderCredential> innerFactory)
        {
            this.innerFactory = innerFactory;
        }

        public IGarsaviaCredentialProviderCredential Create(ICredentialProviderCredential2 innerCredential)
        {
            return this.innerFactory.Invoke(innerCredential);
        }
    }
}
