/*
 * Checks that entries go to a file named for the browser and that the configured level filters
 * them.
 */
using System.IO;
using com.normenex.ehri.nmhost;
using Xunit;

namespace ehri.nmhost.tests
{
    public class LogTests
    {
        [Fact]
        public void WritesToTheBrowsersFileUpToTheConfiguredLevel()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var config = new DiagnosticsConfig { Level = Log.Level.Info, LogsFolder = folder };
                Log.Initialize(config, "chrome");
                Log.Info("info entry");
                // Debug is below the Info level set above, so this entry is dropped.
                Log.Debug("debug entry");
                // A null browser name gives the unknownBrowser file, which must exist afterwards.
                Log.Initialize(config, null);
                // Shutdown flushes and closes the log files before they are read.
                NLog.LogManager.Shutdown();

                var entries = File.ReadAllText(Path.Combine(folder, "ehri.nmhost.chrome.log"));
                Assert.Contains("info entry", entries);
                Assert.DoesNotContain("debug entry", entries);
                Assert.True(File.Exists(Path.Combine(folder, "ehri.nmhost.unknownBrowser.log")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
