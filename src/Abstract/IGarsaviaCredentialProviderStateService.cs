using ZenveLin.Models;
using System.Runtime.InteropServices;

namespace ZenveLin.Abstract
{
    [ComVisible(false)]
    public interface IGarsaviaCredentialProviderStateService
    {
        /// <summary>
        /// Built from the settings on first use and kept until Reset.
        /// </summary>
        GarsaviaProviderState GetGarsaviaProviderState();
        void Reset();
    }
}
