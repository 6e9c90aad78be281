using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace com.normenex.ehri.nmhost
{
    public class ChromiumHub : Hub
    {
        private readonly IChromiumIO _chromiumIO;

        public ChromiumHub(IChromiumIO chromiumIO)
        {
            _chromiumIO = chromiumIO;
        }

        // A page sends a payload to the extension
        public Task Send(object payload) => _chromiumIO.Write(payload);
    }
}
