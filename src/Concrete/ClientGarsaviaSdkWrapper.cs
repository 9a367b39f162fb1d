/*
 * Client-side SDK wrapper that passes its four dependencies unchanged to GarsaviaSdkWrapperBase
 * and changes only how proxy settings reach the SDK.
 */
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.DataStorage;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using System.Runtime.InteropServices;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class ClientGarsaviaSdkWrapper : GarsaviaSdkWrapperBase
    {
        public ClientGarsaviaSdkWrapper(
            ILoggerService logger,
            IReadonlyCompositeSettingsProvider settingsProvider,
            ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider,
            IWebProxyFactory proxyFactory) : base(logger, settingsProvider, testingModeAdjustedValueProvider, proxyFactory)
        {
        }

        protected override void Proxify(GarsaviaSharedCode.Models.DataStorage.Settings.GarsaviaForAdCompositeSettings settings, GarsaviaClient.Garsavia sdk)
        {
            // The composite settings are first wrapped as RestClientSettings and converted to
            // proxy settings, then handed with the SDK instance to the base overload that applies
            // them.
            base.Proxify(new GarsaviaSharedCode.Models.DataStorage.Settings.RestClientSettings(settings).ToProxySettings(), sdk);
        }
    }
}
