/*
 * Declares a hook, keyed by a numeric scenario ID, that credential provider code can call so that
 * a configured test scenario raises an exception.
 */
using System.Runtime.InteropServices;
using ZenveLin.Interop;
using ZenveLin.Abstract;
using ZenveLin.Models;

namespace ZenveLin.Abstract
{
    [ComVisible(false)]
    public interface ICredentialProviderTestingHelper
    {
        void ExecuteTestThrowIfScenarioConfigured(uint scenarioId);
    }
}
