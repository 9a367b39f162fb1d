using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Xunit;

// ContainerRegistration keeps one container per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenveLin.Tests
{
    /// <summary>
    /// Points the data folder (ProgramData) and Mono's registry at temp folders of this test run,
    /// and writes the settings, directory and registry values that a test needs.
    /// </summary>
    public static class TestEnvironment
    {
        public const string RegistryRoot = "SOFTWARE\\Garsavia\\Garsavia for Active Directory Client";

        public static readonly string Root = Path.Combine(Path.GetTempPath(), "zenvelin-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "ProgramData"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Directory.CreateDirectory(DataFolder);

            // Windows' password provider, creatable through COM activation; this also loads the
            // ole32 stand-in, which CredentialProvider needs.
            Windows.PasswordProvider.Register();

            // As the COM classes do first, for tests that start with the container.
            ContainerRegistration.InitGlobalNames();
        }

        /// <summary>
        /// Runs the static constructor.
        /// </summary>
        public static void Init()
        {
        }

        public static string DataFolder => Path.Combine(Root, "ProgramData", "Garsavia");

        public static string SettingsFile => Path.Combine(DataFolder, "settings.json");

        public static string LogFolder => Path.Combine(DataFolder, "Logs");

        /// <summary>
        /// Settings and directory as in the example data, the client enabled and the smart card
        /// provider on the whitelist; no registry values. The container is disposed first, so
        /// the next provider or filter starts afresh.
        /// </summary>
        public static void Reset(bool withSettings = true)
        {
            ContainerRegistration.DisposeContainer();

            using (var key = Registry.LocalMachine.CreateSubKey(RegistryRoot))
            {
                foreach (var name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }
            }

            CopyExampleData("directory.json");
            if (withSettings)
            {
                CopyExampleData("settings.json");
            }
            else
            {
                File.Delete(SettingsFile);
            }
        }

        public static void SetRegistryValue(string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryRoot))
            {
                key.SetValue(name, value);
            }
        }

        public static void EditSettings(Func<string, string> edit)
        {
            File.WriteAllText(SettingsFile, edit(File.ReadAllText(SettingsFile)));
        }

        public static string ReadLog(string fileName)
        {
            var path = Path.Combine(LogFolder, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        private static void CopyExampleData(string fileName)
        {
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", fileName);
            File.Copy(source, Path.Combine(DataFolder, fileName), true);
        }
    }

    /// <summary>
    /// Native arrays as LogonUI hands them to the filter.
    /// </summary>
    public sealed class NativeProviderList : IDisposable
    {
        public NativeProviderList(Guid[] providers, bool[] allowed)
        {
            Count = (uint)providers.Length;
            Providers = Marshal.AllocHGlobal(16 * providers.Length);
            Allowed = Marshal.AllocHGlobal(4 * providers.Length);
            for (var i = 0; i < providers.Length; i++)
            {
                Marshal.Copy(providers[i].ToByteArray(), 0, IntPtr.Add(Providers, 16 * i), 16);
                Marshal.WriteInt32(Allowed, 4 * i, allowed[i] ? 1 : 0);
            }
        }

        public uint Count { get; }
        public IntPtr Providers { get; }
        public IntPtr Allowed { get; }

        public bool[] ReadAllowed()
        {
            var result = new bool[Count];
            for (var i = 0; i < Count; i++)
            {
                result[i] = Marshal.ReadInt32(Allowed, 4 * i) != 0;
            }

            return result;
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(Providers);
            Marshal.FreeHGlobal(Allowed);
        }
    }
}
