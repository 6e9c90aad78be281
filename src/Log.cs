/*
 * Static file logger built on NLog. Initialize must run first: it stores the diagnostics settings,
 * derives a per-browser log file path, and routes entries through a single Trace-level rule to an
 * archived file target. Info, Error and Debug capture the caller's file and member names and hand
 * them to WriteEntry. WriteEntry filters by the configured level and writes one line holding the
 * timestamp, level, thread id and caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using ILogger = NLog.ILogger;

namespace com.normenex.ehri.nmhost
{
    public static class Log
    {
        public enum Level
        {
            None,
            Error,
            Info,
            Debug
        }

        private static ILogger _nLogger;
        private static DiagnosticsConfig _config;
        private static string _logFileName;

        internal static void Initialize(DiagnosticsConfig config, string ownerBrowser)
        {
            _config = config;
            // A null browser name still yields a usable file, for example
            // ehri.nmhost.unknownBrowser.log in LogsFolder.
            ownerBrowser = ownerBrowser ?? "unknownBrowser";

            _logFileName = Path.Combine(_config.LogsFolder, "ehri.nmhost." + ownerBrowser + ".log");

            var logConfig = new LoggingConfiguration();

            var fileTarget = new FileTarget
            {
                FileName = _logFileName,
                Layout = new SimpleLayout("${message}"),
                ArchiveFileName = _logFileName + ".{###}.log",
                ArchiveNumbering = ArchiveNumberingMode.DateAndSequence,
#pragma warning disable 618
                ArchiveDateFormat = "yyyy-MM-dd",
#pragma warning restore 618
                MaxArchiveDays = _config.MaxArchiveDays,
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveAboveSize = _config.ArchiveAboveSize
            };

            // Send all output to the file target
            logConfig.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Trace, fileTarget);

            // This replaces NLog's global configuration, so the file target applies to loggers
            // obtained from here on.
            NLog.LogManager.Configuration = logConfig;

            _nLogger = NLog.LogManager.GetLogger("nmhost");

            Info("complete");
        }

        private static void WriteEntry(Level level, string entry, string source, string method)
        {
            // Levels order as None < Error < Info < Debug. With Info configured, Debug entries are
            // dropped, and with None even errors are dropped.
            if (level > _config.Level)
                return;

            var output = $"{_timeStampString} {level} {Thread.CurrentThread.ManagedThreadId} {source}.{method} {entry}";

            // Always written at Trace because severity filtering already happened above, and the
            // level name is part of the text.
            _nLogger.Trace(output);
        }

        internal static string Sanitize(this string entry)
        {
            // Strips carriage returns and newlines so one entry stays on one line; a null input
            // returns null.
            return entry?.Replace("\r", "").Replace("\n", "");
        }

        private static string _timeStampString 
            => $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fffzzz}";

        public static void Info(string entry,
            [System.Runtime.CompilerServices.CallerFilePath] string source = "",
            [System.Runtime.CompilerServices.CallerMemberName] string method = "")
        {
            WriteEntry(Level.Info, entry, Path.GetFileNameWithoutExtension(source), method);
        }

        public static void Error(string entry, Exception ex = null,
            [System.Runtime.CompilerServices.CallerFilePath] string source = "",
            [System.Runtime.CompilerServices.CallerMemberName] string method = "")
        {
            // When present, the exception's text follows the entry on its own line.
            WriteEntry(Level.Error, entry + (ex != null ? $"\r\n{ex}" : ""), Path.GetFileNameWithoutExtension(source), method);
        }

        public static void Debug(string entry,
            [System.Runtime.CompilerServices.CallerFilePath] string source = "",
            [System.Runtime.CompilerServices.CallerMemberName] string method = "")
		{
            WriteEntry(Level.Debug, entry, Path.GetFileNameWithoutExtension(source), method);
        }
    }
}
