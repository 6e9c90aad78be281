/*
 * Describes one channel: the host and browser processes, the hub address, and the ancestor chain
 * kept for diagnostics.
 */
using System.Collections.Generic;

namespace com.normenex.ehri.nmhost
{
    class ChannelInfo
    {
        public ProcessInfo Browser { get; set; }
        public ProcessInfo NmHost { get; set; }
        public string HubUrl { get; set; }

        // Diagnostics
        public IEnumerable<string> ProcessStack { get; set; }

        public bool IsBrowserRunning()
        {
            // False when no process with the browser's id exists now or it has exited, because the
            // lookup swallows every error.
            return ProcessExt.TryGetProcess(Browser.Id, out var proc) && !proc.HasExited;
        }
    }

    class ProcessInfo
    {
        public string Name { get; set; }
        public int Id { get; set; }
        public string ProductName { get; set; }
        public string Version { get; set; }

        public override string ToString()
        {
            return $"{Name}[{Id}]";
        }
    }
}
