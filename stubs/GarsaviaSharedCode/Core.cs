// Stand-in for the maker's shared library (GarsaviaSharedCode): global names and folders, small
// utilities, the fatal error log and the JSON settings.
using System;
using System.IO;
using System.Reflection;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GarsaviaSharedCode
{
    public static class Constants
    {
        public const int S_OK = 0;

        public static string CurrentAppTitle { get; set; }
        public static string CurrentAppName { get; set; }

        public static class LocalStorage
        {
            private static string commonDataFolder;

            public static string CurrentRegistryRoot { get; set; }
            public static string CurrentAppDataFolder { get; set; }

            /// <summary>
            /// $ProgramData/Garsavia unless set.
            /// </summary>
            public static string CommonDataFolder
            {
                get => commonDataFolder ?? Windows.ActiveDirectory.DataFolder;
                set => commonDataFolder = value;
            }
        }

        internal static string LogFolder => Path.Combine(LocalStorage.CurrentAppDataFolder ?? LocalStorage.CommonDataFolder, "Logs");

        internal static string AppName => CurrentAppName ?? "Garsavia";
    }

    public static class Utilities
    {
        /// <summary>
        /// The Windows application event log stand-in is a text file in the log folder.
        /// </summary>
        public static void WriteClientEventToWinAppLog(string message, ILoggerService logger = null)
        {
            try
            {
                AppendLine("WindowsApplicationEventLog.log", $"{DateTime.Now:O} [{Constants.CurrentAppTitle}] {message}");
                logger?.Info(LogEventCategory.Client, LogEventFunctionalArea.Client, message);
            }
            catch (Exception)
            {
                // The event log never stops the caller.
            }
        }

        public static void ForceGarbageCollectionAndWait()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public static string GetCurrentProcessUsername(ILoggerService logger)
        {
            var username = $"{Environment.UserDomainName}\\{Environment.UserName}";
            logger?.Debug(LogEventCategory.Client, LogEventFunctionalArea.Client, $"Current process user: {username}");
            return username;
        }

        /// <summary>
        /// The file the assembly was loaded from, not a shadow copy.
        /// </summary>
        public static string GetAssemblyFileLocation(Assembly assembly)
        {
            return new Uri(assembly.CodeBase).LocalPath;
        }

        internal static void AppendLine(string logFileName, string line)
        {
            Directory.CreateDirectory(Constants.LogFolder);
            lock (typeof(Utilities))
            {
                File.AppendAllText(Path.Combine(Constants.LogFolder, logFileName), line + Environment.NewLine);
            }
        }
    }

    public static class FatalErrorLogger
    {
        public static void Fatal(string appTitle, string appName, Exception exception)
        {
            try
            {
                Utilities.AppendLine($"{appName ?? Constants.AppName}.fatal.log", $"{DateTime.Now:O} [{appTitle}] {exception}");
            }
            catch (Exception)
            {
                // The last resort never throws.
            }
        }
    }

    public static class JsonHelpers
    {
        public static JsonSerializerSettings GetSerializerSettings(Formatting formatting)
        {
            var settings = new JsonSerializerSettings { Formatting = formatting, NullValueHandling = NullValueHandling.Ignore };
            settings.Converters.Add(new StringEnumConverter());
            return settings;
        }
    }
}
