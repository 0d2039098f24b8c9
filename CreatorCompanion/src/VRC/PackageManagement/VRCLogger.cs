using System;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Sinks;

namespace VRC.PackageManagement
{
    /// <summary>
    /// The app's logger. Before SetupUnityLogsAndField its events go to the Unity console only.
    /// </summary>
    public static class VRCLogger
    {
        private static ILogger _log = new LoggerConfiguration().WriteTo.Unity3D().CreateLogger();

        public static string LogFolder { get { return Path.Combine(Settings.AppFolder, "Logs"); } }

        /// <summary>
        /// This run's log file.
        /// </summary>
        public static string LogPath { get; } = Path.Combine(LogFolder, $"log-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.txt");

        /// <summary>
        /// Sends every event of both loggers to the Unity console, the log file and the readout.
        /// </summary>
        public static void SetupUnityLogsAndField(TextFieldController readout)
        {
            var logger = new LoggerConfiguration()
                .WriteTo.Unity3D()
                .WriteTo.File(LogPath, shared: true)
                .WriteTo.TextField(readout)
                .CreateLogger();
            _log = logger.ForContext(Constants.SourceContextPropertyName, "VCC");
            VRCLibLogger.Log = logger.ForContext(Constants.SourceContextPropertyName, "VPM");
        }

        public static void LogInfo(string message)
        {
            _log.Information(message);
        }

        public static void LogWarning(string message)
        {
            _log.Warning(message);
        }

        public static void LogError(string message)
        {
            _log.Error(message);
        }
    }

    /// <summary>
    /// The package library's logger.
    /// </summary>
    public static class VRCLibLogger
    {
        /// <summary>
        /// Log files older than this are deleted at start.
        /// </summary>
        public static readonly TimeSpan MaxLogAge = TimeSpan.FromDays(7);

        public static ILogger Log { get; set; } = new LoggerConfiguration().WriteTo.Unity3D().CreateLogger();

        public static void LogInfo(string message)
        {
            Log.Information(message);
        }

        public static void LogWarning(string message)
        {
            Log.Warning(message);
        }

        public static void LogError(string message)
        {
            Log.Error(message);
        }

        public static void DeleteOldLogFiles()
        {
            if (!Directory.Exists(VRCLogger.LogFolder)) return;
            foreach (var file in Directory.GetFiles(VRCLogger.LogFolder))
            {
                if (DateTime.Now - File.GetLastWriteTime(file) > MaxLogAge)
                {
                    File.Delete(file);
                    LogInfo("Deleted old log file " + file);
                }
            }
        }
    }
}
