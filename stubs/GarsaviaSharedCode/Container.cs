// Stand-in for the maker's Autofac modules and container holder: registers the stand-ins of
// this folder under the services that the credential provider resolves.
using Autofac;
using GarsaviaClientSharedCode.Concrete;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Concrete.ActiveDirectory;
using GarsaviaSharedCode.Concrete.DotNetFramework;
using GarsaviaSharedCode.Concrete.Logging;
using GarsaviaSharedCode.Concrete.PolicyEnforcement;
using GarsaviaSharedCode.Concrete.WebComms;

namespace GarsaviaSharedCode.Concrete
{
    public class SharedCodeContainerModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<RegistryOperations>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<FileOperations>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<WebProxyFactory>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<ExternalProcessRunner>().AsImplementedInterfaces().InstancePerDependency();
            builder.RegisterType<PrincipalIdentifier>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<GarsaviaLicenseManager>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<LdapTracer>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<AdDataAccessProvider>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<DomainNameConverter>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<LogArchiver>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<JsonRestClient>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<ActiveDirectoryPasswordChecker>().AsImplementedInterfaces().SingleInstance();
        }
    }

    /// <summary>
    /// The logger and its configuration: the owner disposes them, not the container.
    /// </summary>
    public class ExternallyOwnedLoggerModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LoggerConfigurationBuilder>().AsSelf().As<ILoggerConfigurationBuilder>().SingleInstance().ExternallyOwned();
            builder.RegisterType<LogVerbosityManager>().As<ILogVerbosityManager>().SingleInstance().ExternallyOwned();
            builder.RegisterType<LoggerService>().As<ILoggerService>().SingleInstance().ExternallyOwned();
        }
    }

    public static class ContainerHolder
    {
        public static AutofacContainerProxy Container { get; set; }
    }

    public class AutofacContainerProxy : System.IDisposable
    {
        public AutofacContainerProxy(IContainer container)
        {
            Container = container;
        }

        public IContainer Container { get; private set; }

        public void Dispose()
        {
            Container?.Dispose();
            Container = null;
        }
    }
}

namespace GarsaviaClientSharedCode
{
    public class GarsaviaClientSharedCodeModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<GlobalSettingsRepository>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<ReadonlyCompositeSettingsProvider>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<TestingModeAdjustedValueProvider>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<UserPasswordChangeContextDataProvider>().AsImplementedInterfaces().SingleInstance();
        }
    }
}
