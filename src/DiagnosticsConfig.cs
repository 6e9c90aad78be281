/*
 * Logging settings read from JSON with defaults. With Populate, an absent Level or
 * DebugGracePeriod takes its DefaultValue. ApplyDebugGracePeriod lowers an expired Debug level to
 * Error.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace com.normenex.ehri.nmhost
{
    class DiagnosticsConfig
    {
        [DefaultValue(Log.Level.Error), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public Log.Level Level { get; set; } = Log.Level.Error;

        public string LogsFolder { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// In bytes this is 52,428,800.
        /// </summary>
        public int ArchiveAboveSize { get; set; } = 50 * 1024 * 1024; // 50 mb

        public int MaxArchiveDays { get; set; } = 7;

        [DefaultValue("02:00:00"), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public TimeSpan DebugGracePeriod { get; set; } = TimeSpan.FromHours(2);

        // Debug holds only while the config file was written less than DebugGracePeriod ago
        internal void ApplyDebugGracePeriod(DateTime configWritten)
        {
            // Example: with the 2-hour default and a file written 3 hours ago, Debug becomes
            // Error, while Info and Error levels are left unchanged.
            if (Level == Log.Level.Debug && DateTime.Now - configWritten >= DebugGracePeriod)
                Level = Log.Level.Error;
        }
    }
}
