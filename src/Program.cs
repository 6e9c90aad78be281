/*
 * Starts the relay between the browser extension and web pages. It loads the config, sets up
 * logging for the resolved channel and hosts the SignalR hub at the channel's URL. It then tells
 * the extension that channel and forwards each message read from stdin to all hub clients until
 * the browser closes stdin. Messages from pages reach the extension through the hub's Send, which
 * writes to the same ChromiumIO.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace com.normenex.ehri.nmhost
{
    static class Program
    {
        public static async Task<int> Main()
        {
            try
            {
                var configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ehri.nmhost.json");
                // A Debug level from the file lapses once the file's last write is older than the
                // grace period: with a two-hour period, a file edited three hours ago gives Error.
                if (NmHostConfig.TryParse(configFile, out var config))
                    config.Diagnostics.ApplyDebugGracePeriod(File.GetLastWriteTime(configFile));
                else
                    config = new NmHostConfig();

                var channel = config.ResolveChannelInfo();
                Log.Initialize(config.Diagnostics, channel.Browser.Name);
                Log.Info($"channel {JsonConvert.SerializeObject(channel)}");

                // stdout is the channel to the extension: no logging provider may write to the console
                var chromiumIO = new ChromiumIO(Console.OpenStandardInput(), Console.OpenStandardOutput());
                using var host = Host.CreateDefaultBuilder()
                    .ConfigureLogging(logging => logging.ClearProviders())
                    .ConfigureServices(services => services.AddSingleton<IChromiumIO>(chromiumIO))
                    .ConfigureWebHostDefaults(webHost => webHost.UseStartup<Startup>().UseUrls(channel.HubUrl))
                    .Build();
                await host.StartAsync();

                // This is sent only after StartAsync, so the hub URL is already listening when the
                // extension learns it.
                await chromiumIO.Write(channel);

                var hub = host.Services.GetRequiredService<IHubContext<ChromiumHub>>();
                string message;
                while ((message = await chromiumIO.Read()) != null)
                {
                    Log.Debug(message.Sanitize());
                    // Invalid JSON from the extension throws here and ends the host with exit code
                    // 1.
                    await hub.Clients.All.SendAsync("Receive", JToken.Parse(message));
                }

                Log.Info("channel closed");
                await host.StopAsync();
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error("host failed", ex);
                return 1;
            }
        }
    }
}
