using System;
using System.Diagnostics;
using System.IO;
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
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ehri.nmhost.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using var host = Process.Start(start);
            var extension = new ChromiumIO(host.StandardOutput.BaseStream, host.StandardInput.BaseStream);

            var channel = JObject.Parse(await extension.Read().WaitAsync(TimeSpan.FromSeconds(30)));
            var hubUrl = new Uri((string)channel["HubUrl"]);
            Assert.True(NmHostConfig.DefaultPortRange.Contains(hubUrl.Port));

            await using var page = new HubConnectionBuilder()
                .WithUrl(hubUrl + "ChromiumHub")
                .AddNewtonsoftJsonProtocol()
                .Build();
            var received = new TaskCompletionSource<JToken>();
            page.On<JToken>("Receive", payload => received.TrySetResult(payload));
            await page.StartAsync();

            await extension.Write(new { from = "extension" });
            Assert.Equal("extension", (string)(await received.Task.WaitAsync(TimeSpan.FromSeconds(10)))["from"]);

            await page.InvokeAsync("Send", new JObject { ["from"] = "page" });
            Assert.Equal("{\"from\":\"page\"}", await extension.Read().WaitAsync(TimeSpan.FromSeconds(10)));

            host.StandardInput.Close();
            Assert.True(host.WaitForExit(30000));
            Assert.Equal(0, host.ExitCode);
        }
    }
}
