// Stand-in for the maker's settings library: the local cache of the global settings
// (settings.json in the data folder), the composite settings with the registry's proxy, and the
// API endpoint, which testing mode may take from the registry.
using System;
using System.Collections.Generic;
using System.IO;
using GarsaviaClientSharedCode.Abstract;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract.DataStorage;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Abstract.WebComms;
using GarsaviaSharedCode.Models.DataStorage.ActiveDirectory.Settings;
using GarsaviaSharedCode.Models.DataStorage.Settings;
using Newtonsoft.Json;

namespace GarsaviaSharedCode.Models.DataStorage.ActiveDirectory.Settings
{
    public class GarsaviaForAdSharedSettingsV5
    {
        public string ApiKey { get; set; }
        public string AdApiEndpoint { get; set; }
        public GeneralSettings General { get; set; } = new GeneralSettings();
        public CustomPasswordDictionarySettings CustomPasswordDictionary { get; set; } = new CustomPasswordDictionarySettings();
        public ClientSettings Client { get; set; } = new ClientSettings();
        public List<GarsaviaPolicy> Policies { get; set; } = new List<GarsaviaPolicy>();
    }

    public class GeneralSettings
    {
        public int NetworkTimeout { get; set; } = 10000;
    }

    public class CustomPasswordDictionarySettings
    {
        public bool Enabled { get; set; }
        public string[] Terms { get; set; } = new string[0];
    }

    public class ClientSettings
    {
        public bool Enabled { get; set; }
        public Guid[] CredentialProviderWhitelist { get; set; } = new Guid[0];
    }

    public class GarsaviaPolicy
    {
        public string DisplayName { get; set; }
        public string[] AppliesTo { get; set; } = new string[0];
        public bool IsDefault { get; set; }
        public PasswordPolicySettings PasswordPolicy { get; set; } = new PasswordPolicySettings();
        public CredentialMonitoringSettings CredentialMonitoring { get; set; } = new CredentialMonitoringSettings();
    }

    public class PasswordPolicySettings
    {
        public bool EnforceOnPasswordChange { get; set; }
        public bool ExposedPasswordsOnly { get; set; }
        public bool FuzzyPasswordMatching { get; set; }
        public bool RootPasswordDetection { get; set; }
        public LengthPolicy MinimumPasswordLengthPolicy { get; set; } = new LengthPolicy();
        public LengthPolicy MaximumPasswordLengthPolicy { get; set; } = new LengthPolicy();
        public PasswordComplexityPolicy PasswordComplexityPolicy { get; set; } = new PasswordComplexityPolicy();
        public EnabledPolicy PasswordSimilarityBlockingPolicy { get; set; } = new EnabledPolicy();
        public RepeatingCharacterBlockingPolicy RepeatingCharacterBlockingPolicy { get; set; } = new RepeatingCharacterBlockingPolicy();
        public UserAttributeBlockingPolicy UserAttributeBlockingPolicy { get; set; } = new UserAttributeBlockingPolicy();
    }

    public class EnabledPolicy
    {
        public bool Enabled { get; set; }
    }

    public class LengthPolicy : EnabledPolicy
    {
        public int MinimumLength { get; set; }
        public int MaximumLength { get; set; }
    }

    public class RepeatingCharacterBlockingPolicy : EnabledPolicy
    {
        public int MaxRepeatCharacters { get; set; }
    }

    public class PasswordComplexityPolicy
    {
        public bool RequireOneUppercaseChar { get; set; }
        public bool RequireOneLowercaseChar { get; set; }
        public bool RequireOneNumber { get; set; }
        public bool RequireOneSymbol { get; set; }
    }

    public class UserAttributeBlockingPolicy
    {
        public bool BlockUserName { get; set; }
        public bool BlockUserDisplayName { get; set; }
        public bool BlockUserEmail { get; set; }
    }

    public class CredentialMonitoringSettings
    {
        public bool MonitoringEnabled { get; set; }
    }
}

namespace GarsaviaSharedCode.Models.DataStorage.Settings
{
    public class GarsaviaForAdCompositeSettings
    {
        public GarsaviaForAdSharedSettingsV5 SharedSettings { get; set; }
        public string ProxyAddress { get; set; }
    }

    public class ProxySettings
    {
        public string Address { get; set; }
    }

    public class RestClientSettings : IRestClientSettings
    {
        private readonly GarsaviaForAdCompositeSettings settings;

        public RestClientSettings(GarsaviaForAdCompositeSettings settings)
        {
            this.settings = settings;
        }

        public ProxySettings ToProxySettings() => new ProxySettings { Address = settings?.ProxyAddress };
    }
}

namespace GarsaviaSharedCode.Abstract.WebComms
{
    public interface IRestClientSettings
    {
        ProxySettings ToProxySettings();
    }
}

namespace GarsaviaClientSharedCode.Abstract
{
    public interface IGlobalSettingsRepository
    {
        /// <summary>
        /// True while the settings cache file exists.
        /// </summary>
        bool HasSettings { get; }

        /// <summary>
        /// Null without settings.
        /// </summary>
        GarsaviaForAdSharedSettingsV5 Settings { get; }

        void WatchForCacheFileChanges();

        event EventHandler SettingsReloaded;
    }
}

namespace GarsaviaSharedCode.Abstract.DataStorage
{
    public interface IReadonlyCompositeSettingsProvider
    {
        GarsaviaForAdCompositeSettings Load(string domainName = null);
        IRestClientSettings LoadRestSettings(GarsaviaForAdCompositeSettings compositeSettings);
    }

    public interface ITestingModeAdjustedValueProvider
    {
        string GetEndpointUrlForAdApi();
    }
}

namespace GarsaviaSharedCode.Abstract.DataStorage.Local
{
    public interface IDataCache
    {
    }

    public interface IDataCachingPolicy
    {
    }
}

namespace GarsaviaSharedCode.Concrete.DataStorage
{
    using GarsaviaSharedCode.Abstract.DataStorage.Local;

    public class DataCachingPolicy : IDataCachingPolicy
    {
    }
}

namespace GarsaviaSharedCode.Concrete.DataStorage.Local
{
    using GarsaviaSharedCode.Abstract.DataStorage.Local;

    public class DataCache : IDataCache
    {
    }

    public static class PersistentDataCache
    {
        /// <summary>
        /// The unencrypted cache file of earlier versions.
        /// </summary>
        public static string GetCacheFilename() => Path.Combine(Constants.LocalStorage.CurrentAppDataFolder, "cache.json");
    }
}

namespace GarsaviaClientSharedCode.Concrete
{
    public class GlobalSettingsRepository : IGlobalSettingsRepository, IDisposable
    {
        private readonly object syncObject = new object();
        private GarsaviaForAdSharedSettingsV5 settings;
        private DateTime settingsWriteTime;
        private FileSystemWatcher watcher;

        public event EventHandler SettingsReloaded;

        private static string FilePath => Path.Combine(Constants.LocalStorage.CurrentAppDataFolder, "settings.json");

        public bool HasSettings => File.Exists(FilePath);

        /// <summary>
        /// Read again whenever the file has changed since it was last read.
        /// </summary>
        public GarsaviaForAdSharedSettingsV5 Settings
        {
            get
            {
                lock (syncObject)
                {
                    if (!HasSettings)
                    {
                        return settings = null;
                    }

                    var writeTime = File.GetLastWriteTimeUtc(FilePath);
                    if (settings == null || writeTime != settingsWriteTime)
                    {
                        settings = JsonConvert.DeserializeObject<GarsaviaForAdSharedSettingsV5>(File.ReadAllText(FilePath));
                        settingsWriteTime = writeTime;
                    }

                    return settings;
                }
            }
        }

        public void WatchForCacheFileChanges()
        {
            Directory.CreateDirectory(Constants.LocalStorage.CurrentAppDataFolder);
            watcher?.Dispose();
            watcher = new FileSystemWatcher(Constants.LocalStorage.CurrentAppDataFolder, "settings.json");
            watcher.Changed += HandleFileChanged;
            watcher.Created += HandleFileChanged;
            watcher.Deleted += HandleFileChanged;
            watcher.Renamed += HandleFileChanged;
            watcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            watcher?.Dispose();
            watcher = null;
        }

        private void HandleFileChanged(object sender, FileSystemEventArgs args)
        {
            lock (syncObject)
            {
                settings = null;
            }

            SettingsReloaded?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ReadonlyCompositeSettingsProvider : IReadonlyCompositeSettingsProvider
    {
        private readonly IGlobalSettingsRepository settingsRepository;
        private readonly IRegistryOperations registryOperations;

        public ReadonlyCompositeSettingsProvider(IGlobalSettingsRepository settingsRepository, IRegistryOperations registryOperations)
        {
            this.settingsRepository = settingsRepository;
            this.registryOperations = registryOperations;
        }

        /// <summary>
        /// The settings are global: every domain gets the same.
        /// </summary>
        public GarsaviaForAdCompositeSettings Load(string domainName = null)
        {
            return new GarsaviaForAdCompositeSettings
            {
                SharedSettings = settingsRepository.Settings,
                ProxyAddress = registryOperations.ReadStringFromHKLM(Constants.LocalStorage.CurrentRegistryRoot, "ProxyAddress")
            };
        }

        public IRestClientSettings LoadRestSettings(GarsaviaForAdCompositeSettings compositeSettings) => new RestClientSettings(compositeSettings);
    }

    /// <summary>
    /// In testing mode (registry TestingMode non-zero) the endpoint is the registry's
    /// TestingModeAdApiEndpoint, else the settings' AdApiEndpoint.
    /// </summary>
    public class TestingModeAdjustedValueProvider : ITestingModeAdjustedValueProvider
    {
        private readonly IGlobalSettingsRepository settingsRepository;
        private readonly IRegistryOperations registryOperations;

        public TestingModeAdjustedValueProvider(IGlobalSettingsRepository settingsRepository, IRegistryOperations registryOperations)
        {
            this.settingsRepository = settingsRepository;
            this.registryOperations = registryOperations;
        }

        public string GetEndpointUrlForAdApi()
        {
            var root = Constants.LocalStorage.CurrentRegistryRoot;
            return registryOperations.ReadDWordFromHKLM(root, "TestingMode", 0) != 0
                ? registryOperations.ReadStringFromHKLM(root, "TestingModeAdApiEndpoint")
                : settingsRepository.Settings?.AdApiEndpoint;
        }
    }
}
