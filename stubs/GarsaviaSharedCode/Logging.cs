// Stand-in for the maker's logging library: a text debug log, a JSON audit log and the Windows
// application event log stand-in, all files in the log folder, and the archive of earlier logs.
using System;
using System.IO;
using System.Linq;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Models;
using Newtonsoft.Json;

namespace GarsaviaSharedCode.Abstract
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Critical,
        Fatal,
    }

    public interface ILoggerService : IDisposable
    {
        void Trace(LogEventCategory category, LogEventFunctionalArea area, string message);
        void Debug(LogEventCategory category, LogEventFunctionalArea area, string message);
        void Info(LogEventCategory category, LogEventFunctionalArea area, string message);
        void Warn(LogEventCategory category, LogEventFunctionalArea area, string message);
        void Error(LogEventCategory category, LogEventFunctionalArea area, string message);
        void Error(LogEventCategory category, LogEventFunctionalArea area, Exception exception, string message);
        void Critical(LogEventCategory category, LogEventFunctionalArea area, string message);
        void Critical(LogEventCategory category, LogEventFunctionalArea area, Exception exception, string message);
        void Fatal(LogEventCategory category, LogEventFunctionalArea area, Exception exception, string message);
        void Trace(string message);
        void Info(string message);
        void Configure(Action<ILoggerConfigurationBuilder> configure);
    }

    public interface ILoggerConfigurationBuilder : IDisposable
    {
        ILoggerConfigurationBuilder UseAsyncLogging();
        ILoggerConfigurationBuilder UseMultiProcessLogFiles();
        ILoggerConfigurationBuilder ConfigureTextDebugLog();
        ILoggerConfigurationBuilder ConfigureWindowsEventLog();
        ILoggerConfigurationBuilder ConfigureJsonAuditLog();
    }

    public interface ILogVerbosityManager : IDisposable
    {
        LogLevel MinimumLevel { get; }
    }

    public interface ILogArchiver
    {
        /// <summary>
        /// Moves the log named (null: this app's) into Archive/ and keeps the newest maxArchives.
        /// </summary>
        void ArchivePreviousAndPurgeOverflow(string logName, int maxArchives);
    }
}

namespace GarsaviaSharedCode.Concrete.Logging
{
    using GarsaviaSharedCode.Abstract;

    public class LoggerConfigurationBuilder : ILoggerConfigurationBuilder
    {
        public bool TextDebugLog { get; private set; }
        public bool WindowsEventLog { get; private set; }
        public bool JsonAuditLog { get; private set; }

        // Every write appends and closes the file under a lock, which is safe for several
        // processes and keeps calls in order; so these two change nothing here.
        public ILoggerConfigurationBuilder UseAsyncLogging() => this;
        public ILoggerConfigurationBuilder UseMultiProcessLogFiles() => this;

        public ILoggerConfigurationBuilder ConfigureTextDebugLog()
        {
            TextDebugLog = true;
            return this;
        }

        public ILoggerConfigurationBuilder ConfigureWindowsEventLog()
        {
            WindowsEventLog = true;
            return this;
        }

        public ILoggerConfigurationBuilder ConfigureJsonAuditLog()
        {
            JsonAuditLog = true;
            return this;
        }

        public void Dispose()
        {
            TextDebugLog = WindowsEventLog = JsonAuditLog = false;
        }
    }

    /// <summary>
    /// Minimum level from the registry value LogLevel (0 Trace … 6 Fatal), Trace when unset.
    /// </summary>
    public class LogVerbosityManager : ILogVerbosityManager
    {
        private readonly IRegistryOperations registryOperations;

        public LogVerbosityManager(IRegistryOperations registryOperations)
        {
            this.registryOperations = registryOperations;
        }

        public LogLevel MinimumLevel => (LogLevel)Math.Min(registryOperations.ReadDWordFromHKLM(Constants.LocalStorage.CurrentRegistryRoot, "LogLevel", 0), (uint)LogLevel.Fatal);

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Writes nothing until configured, and nothing after Dispose.
    /// </summary>
    public class LoggerService : ILoggerService
    {
        private readonly LoggerConfigurationBuilder configuration;
        private readonly ILogVerbosityManager verbosityManager;
        private bool disposed;

        public LoggerService(LoggerConfigurationBuilder configuration, ILogVerbosityManager verbosityManager)
        {
            this.configuration = configuration;
            this.verbosityManager = verbosityManager;
        }

        public void Configure(Action<ILoggerConfigurationBuilder> configure) => configure(configuration);

        public void Trace(LogEventCategory category, LogEventFunctionalArea area, string message) => Write(LogLevel.Trace, category, area, null, message);
        public void Debug(LogEventCategory category, LogEventFunctionalArea area, string message) => Write(LogLevel.Debug, category, area, null, message);
        public void Info(LogEventCategory category, LogEventFunctionalArea area, string message) => Write(LogLevel.Info, category, area, null, message);
        public void Warn(LogEventCategory category, LogEventFunctionalArea area, string message) => Write(LogLevel.Warn, category, area, null, message);
        public void Error(LogEventCategory category, LogEventFunctionalArea area, string message) => Write(LogLevel.Error, category, area, null, message);
        public void Error(LogEventCategory category, LogEventFunctionalArea area, Exception exception, string message) => Write(LogLevel.Error, category, area, exception, message);
        public void Critical(LogEventCategory category, LogEventFunctionalArea area, string message) => Write(LogLevel.Critical, category, area, null, message);
        public void Critical(LogEventCategory category, LogEventFunctionalArea area, Exception exception, string message) => Write(LogLevel.Critical, category, area, exception, message);
        public void Fatal(LogEventCategory category, LogEventFunctionalArea area, Exception exception, string message) => Write(LogLevel.Fatal, category, area, exception, message);
        public void Trace(string message) => Write(LogLevel.Trace, LogEventCategory.Unknown, LogEventFunctionalArea.Unknown, null, message);
        public void Info(string message) => Write(LogLevel.Info, LogEventCategory.Unknown, LogEventFunctionalArea.Unknown, null, message);

        public void Dispose()
        {
            disposed = true;
        }

        private void Write(LogLevel level, LogEventCategory category, LogEventFunctionalArea area, Exception exception, string message)
        {
            if (disposed || level < verbosityManager.MinimumLevel)
            {
                return;
            }

            try
            {
                var time = DateTime.Now;
                if (configuration.TextDebugLog)
                {
                    Utilities.AppendLine($"{Constants.AppName}.log", $"{time:O} {level.ToString().ToUpperInvariant()} [{category}/{area}] {message}{(exception == null ? "" : Environment.NewLine + exception)}");
                }

                if (configuration.JsonAuditLog)
                {
                    Utilities.AppendLine($"{Constants.AppName}.audit.json", JsonConvert.SerializeObject(new
                    {
                        Time = time,
                        Level = level.ToString(),
                        Category = category.ToString(),
                        Area = area.ToString(),
                        Message = message,
                        Exception = exception?.ToString()
                    }));
                }

                if (configuration.WindowsEventLog && level >= LogLevel.Error)
                {
                    Utilities.WriteClientEventToWinAppLog($"{level}: {message}");
                }
            }
            catch (Exception ex)
            {
                FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
            }
        }
    }

    public class LogArchiver : ILogArchiver
    {
        public void ArchivePreviousAndPurgeOverflow(string logName, int maxArchives)
        {
            var name = logName ?? Constants.AppName;
            var logFile = Path.Combine(Constants.LogFolder, name + ".log");
            var archiveFolder = Path.Combine(Constants.LogFolder, "Archive");

            if (File.Exists(logFile))
            {
                Directory.CreateDirectory(archiveFolder);
                File.Move(logFile, Path.Combine(archiveFolder, $"{name}.{DateTime.Now:yyyyMMddHHmmssfff}.log"));
            }

            if (Directory.Exists(archiveFolder))
            {
                // The timestamp in the name sorts the archives oldest first.
                foreach (var overflow in Directory.GetFiles(archiveFolder, name + ".*.log").OrderByDescending(x => x).Skip(maxArchives))
                {
                    File.Delete(overflow);
                }
            }
        }
    }
}
