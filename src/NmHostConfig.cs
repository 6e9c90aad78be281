/*
 * Loads host settings from JSON and resolves the channel the host will use. ResolveChannelInfo
 * walks the live ancestors of the host process and takes the nearest one whose name is a known
 * browser. It then asks TcpPortResolver for the first port in the configured range that no active
 * TCP connection or listener occupies. TcpPortResolver queries the system again on each property
 * access, so its results are snapshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using System.IO;
using System.Linq;
using Normenex.EHRi.Util;

namespace com.normenex.ehri.nmhost
{
    class NmHostConfig
	{
		/// <summary>
		/// A property, so each read builds a new 62001–62999 range rather than sharing one
		/// instance.
		/// </summary>
		public static Range<int> DefaultPortRange => new Range<int>(62001, 62999);

		public DiagnosticsConfig Diagnostics { get; set; } = new DiagnosticsConfig();

		public Range<int> PortRange { get; set; } = DefaultPortRange;

		internal static List<string> KnownBrowsers => new List<string> { "chrome", "msedge", "chromium"};

	    internal ChannelInfo ResolveChannelInfo(Process nmHostProcess = null)
	    {
	        nmHostProcess = nmHostProcess ?? Process.GetCurrentProcess();
	        // Ancestors lists the parent first, so FirstOrDefault below picks the closest browser.
	        // If none matches, browser is null and Info records Id -1.
	        var ancestors = nmHostProcess.Ancestors().Where(ancestor => !ancestor.HasExited).ToList();
            var browser = ancestors.FirstOrDefault(process => KnownBrowsers.Contains(process.ProcessName, StringComparer.InvariantCultureIgnoreCase));
	        // If every port in the range is taken, FirstOrDefault yields 0 and the URL ends in :0.
	        var port = new TcpPortResolver(PortRange).FreePorts.FirstOrDefault();

		    return new ChannelInfo
		    {
		        NmHost = nmHostProcess.Info(),
		        Browser = browser.Info(),
		        HubUrl = $"http://127.0.0.1:{port}",
                ProcessStack = ancestors.Select(process => process.Info().ToString()) // Diagnostics
		    };
		}

	    public static bool TryParse(string fileName, out NmHostConfig config)
	    {
	        try
	        {
	            // Any failure, such as a missing file or malformed JSON, returns false with a null
	            // config.
	            config = JsonConvert.DeserializeObject<NmHostConfig>(File.ReadAllText(fileName));
	            return true;
	        }
	        catch (Exception)
	        {
	            config = null;
	            return false;
	        }
	    }
    }

    class TcpPortResolver
    {
        public TcpPortResolver(Range<int> portRange = null)
        {
            PortRange = portRange ?? DefaultDynamicPortRange;
        }

        public static Range<int> DefaultDynamicPortRange =>
            new Range<int>(0xC000, 0xFFFF); // IANA/TCP Ephemeral (private/dynamic) Ports:  49152-65535

        #region Fields

        public Range<int> PortRange { get; }

        #endregion Fields

        #region Properties

        /// <summary>
        /// Only ports inside PortRange, sorted ascending.
        /// </summary>
        public IEnumerable<int> PortsInUse => GlobalTcpPortsInUse().Where(port => PortRange.Contains(port)).OrderBy(port => port);

        /// <summary>
        /// Except also removes duplicates, and the set is recomputed each time it is enumerated.
        /// </summary>
        public IEnumerable<int> FreePorts => PortRange.AsEnumerable().Except(PortsInUse);

        #endregion Properties

        #region Methods

        internal static IEnumerable<int> GlobalTcpPortsInUse()
        {
            var result = new List<int>();
            var properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            // Combines local ports of open connections with listening ports; Distinct drops ports
            // that appear in both.
            result.AddRange(properties.GetActiveTcpConnections().Select(conn => conn.LocalEndPoint.Port));
            result.AddRange(properties.GetActiveTcpListeners().Select(endPoint => endPoint.Port));
            return result.Distinct();
        }

        #endregion Methods
    }
}
