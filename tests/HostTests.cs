/*
 * Runs the built host as a child process and plays the extension over its stdin and stdout and a
 * page over SignalR. It checks both relay directions, the origin check, and a clean exit when the
 * browser side closes stdin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using com.normenex.ehri.nmhost;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ehri.nmhost.tests
{
    public class HostTests
    {
        [Fact]
        public async Task RelaysMessagesBetweenExtensionAndPage()
        {
            // The extension origin is passed as the only argument.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ehri.nmhost.dll") + " chrome-extension://standin/")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using var host = Process.Start(start);
            var extension = new ChromiumIO(host.StandardOutput.BaseStream, host.StandardInput.BaseStream);

            // The first frame is the channel info, and the longer timeout allows for host startup.
            var channel = JObject.Parse(await extension.Read().WaitAsync(TimeSpan.FromSeconds(30)));
            var hubUrl = new Uri((string)channel["HubUrl"]);
            Assert.True(NmHostConfig.DefaultPortRange.Contains(hubUrl.Port));

            await using var page = new HubConnectionBuilder()
                .WithUrl(hubUrl + "ChromiumHub", options => options.Headers["Origin"] = "chrome-extension://standin")
                .AddNewtonsoftJsonProtocol()
                .Build();
            var received = new TaskCompletionSource<JToken>();
            page.On<JToken>("Receive", payload => received.TrySetResult(payload));
            await page.StartAsync();

            await extension.Write(new { from = "extension" });
            // A frame written on the host's stdin reaches the page as the Receive argument.
            Assert.Equal("extension", (string)(await received.Task.WaitAsync(TimeSpan.FromSeconds(10)))["from"]);

            await page.InvokeAsync("Send", new JObject { ["from"] = "page" });
            // A page's Send comes back on stdout as compact JSON, with no spaces.
            Assert.Equal("{\"from\":\"page\"}", await extension.Read().WaitAsync(TimeSpan.FromSeconds(10)));

            // any other web page is refused, both on negotiate and on a direct WebSocket
            var preflight = new HttpRequestMessage(HttpMethod.Options, hubUrl + "ChromiumHub/negotiate");
            preflight.Headers.Add("Origin", "https://page.example");
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            // The preflight answer lacks Access-Control-Allow-Origin, so a browser would block the
            // negotiate call from that page.
            Assert.False((await new HttpClient().SendAsync(preflight)).Headers.Contains("Access-Control-Allow-Origin"));
            using var webSocket = new ClientWebSocket();
            webSocket.Options.SetRequestHeader("Origin", "https://page.example");
            await Assert.ThrowsAsync<WebSocketException>(() =>
                webSocket.ConnectAsync(new Uri($"ws://127.0.0.1:{hubUrl.Port}/ChromiumHub"), default));

            // Closing stdin ends the host's read loop, which stops the web host and returns 0.
            host.StandardInput.Close();
            Assert.True(host.WaitForExit(30000));
            Assert.Equal(0, host.ExitCode);
        }
    }
}
