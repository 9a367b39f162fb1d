// Stand-in for the maker's wrappers of .NET Framework services: the registry (HKLM), files,
// web proxies, external processes and a stopwatch.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using GarsaviaSharedCode.Models.DataStorage.Settings;
using Microsoft.Win32;

namespace GarsaviaSharedCode.Abstract.DotNetFramework
{
    public interface IRegistryOperations
    {
        string ReadStringFromHKLM(string keyName, string valueName, string defaultValue = null);
        uint ReadDWordFromHKLM(string keyName, string valueName, uint defaultValue);
    }

    public interface IFileOperations
    {
        bool FileExists(string path);
        void DeleteFile(string path);
    }

    public interface IWebProxyFactory
    {
        /// <summary>
        /// Null when the settings name no proxy.
        /// </summary>
        IWebProxy Create(ProxySettings proxySettings);
    }
}

namespace GarsaviaSharedCode.Abstract
{
    public interface IExternalProcessRunner
    {
        /// <summary>
        /// A disconnected process is started and left running (result 0); otherwise its output
        /// lines go to output and the result is its exit code.
        /// </summary>
        int Execute(string file, string arguments, CancellationToken cancellationToken, Action<string> output, bool isDisconnectedProcess);
    }
}

namespace GarsaviaSharedCode.Concrete.DotNetFramework
{
    using GarsaviaSharedCode.Abstract;
    using GarsaviaSharedCode.Abstract.DotNetFramework;

    public class RegistryOperations : IRegistryOperations
    {
        public string ReadStringFromHKLM(string keyName, string valueName, string defaultValue = null)
        {
            return ReadValue(keyName, valueName)?.ToString() ?? defaultValue;
        }

        public uint ReadDWordFromHKLM(string keyName, string valueName, uint defaultValue)
        {
            var value = ReadValue(keyName, valueName);
            return value == null ? defaultValue : Convert.ToUInt32(value);
        }

        private static object ReadValue(string keyName, string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyName.TrimEnd('\\')))
            {
                return key?.GetValue(valueName);
            }
        }
    }

    public class FileOperations : IFileOperations
    {
        public bool FileExists(string path) => File.Exists(path);

        public void DeleteFile(string path) => File.Delete(path);
    }

    public class WebProxyFactory : IWebProxyFactory
    {
        public IWebProxy Create(ProxySettings proxySettings)
        {
            return string.IsNullOrWhiteSpace(proxySettings?.Address) ? null : new WebProxy(proxySettings.Address);
        }
    }

    public class ExternalProcessRunner : IExternalProcessRunner
    {
        public int Execute(string file, string arguments, CancellationToken cancellationToken, Action<string> output, bool isDisconnectedProcess)
        {
            var startInfo = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = !isDisconnectedProcess
            };

            var process = Process.Start(startInfo);
            if (isDisconnectedProcess)
            {
                process.Dispose();
                return 0;
            }

            using (process)
            using (cancellationToken.Register(() => process.Kill()))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    output?.Invoke(line);
                }

                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}

namespace GarsaviaSharedCode.Concrete.Wrappers.DotNetFramework
{
    public class StopwatchWrapper
    {
        private readonly Stopwatch stopwatch = new Stopwatch();

        public void Start() => stopwatch.Start();

        public void Stop() => stopwatch.Stop();

        public string GetElapsedText() => $"{stopwatch.Elapsed.TotalMilliseconds:0} ms";
    }
}
