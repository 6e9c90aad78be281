/*
 * Checks config parsing, free-port detection and the lapse of the Debug log level.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using com.normenex.ehri.nmhost;
using Normenex.EHRi.Util;
using Xunit;

namespace ehri.nmhost.tests
{
    public class ConfigTests
    {
        [Fact]
        public void TryParse_ReadsAGoodFileAndRefusesABadOne()
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "{\"PortRange\":{\"Min\":63001,\"Max\":63010},\"Diagnostics\":{\"Level\":\"Debug\"}}");
                Assert.True(NmHostConfig.TryParse(file, out var config));
                Assert.Equal(63001, config.PortRange.Min);
                Assert.Equal(63010, config.PortRange.Max);
                Assert.Equal(Log.Level.Debug, config.Diagnostics.Level);
                // The file sets no grace period, so the two hours come from the default.
                Assert.Equal(TimeSpan.FromHours(2), config.Diagnostics.DebugGracePeriod);

                File.WriteAllText(file, "{\"PortRange\":");
                // Truncated JSON makes TryParse return false and set the out value to null.
                Assert.False(NmHostConfig.TryParse(file, out config));
                Assert.Null(config);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TcpPortResolver_LeavesOutAPortInUse()
        {
            // Port 0 has the OS pick a free loopback port, which this listener then holds.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The range covers the held port and the one after it. Only the held port's state
                // is asserted, because port + 1 may or may not be free.
                var resolver = new TcpPortResolver(new Range<int>(port, port + 1));
                Assert.DoesNotContain(port, resolver.FreePorts);
                Assert.Contains(port, resolver.PortsInUse);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DebugLevel_HoldsOnlyWithinTheGracePeriod()
        {
            var inside = new DiagnosticsConfig { Level = Log.Level.Debug };
            // One hour old is inside the two-hour period, so Debug stays.
            inside.ApplyDebugGracePeriod(DateTime.Now.AddHours(-1));
            Assert.Equal(Log.Level.Debug, inside.Level);

            var past = new DiagnosticsConfig { Level = Log.Level.Debug };
            past.ApplyDebugGracePeriod(DateTime.Now.AddHours(-3));
            // Three hours old is past the period, so Debug falls back to Error.
            Assert.Equal(Log.Level.Error, past.Level);

            var info = new DiagnosticsConfig { Level = Log.Level.Info };
            info.ApplyDebugGracePeriod(DateTime.Now.AddHours(-3));
            // Levels other than Debug are left as they are.
            Assert.Equal(Log.Level.Info, info.Level);
        }
    }
}
