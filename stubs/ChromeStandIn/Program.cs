// Stand-in for a Chromium browser, its extension and a page, which can't be had here. It starts the
// built host as the browser does (stdin/stdout, native-messaging framing, the extension origin as
// argument), prints every message from the host, and plays a page on the hub. Input lines:
//   ext {json}   the extension sends the payload to the host
//   page {json}  a page calls the hub's Send with the payload
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using com.normenex.ehri.nmhost;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChromeStandIn
{
    static class Program
    {
        static async Task<int> Main(string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ehri.nmhost.dll"));
            start.ArgumentList.Add(args.Length > 0 ? args[0] : "chrome-extension://standin/");
            using var host = Process.Start(start);
            var extension = new ChromiumIO(host.StandardOutput.BaseStream, host.StandardInput.BaseStream);

            var channel = await extension.Read();
            Console.WriteLine($"host -> extension: {channel}");

            await using var page = new HubConnectionBuilder()
                .WithUrl((string)JObject.Parse(channel)["HubUrl"] + "/ChromiumHub")
                .AddNewtonsoftJsonProtocol()
                .Build();
            var received = new SemaphoreSlim(0);
            page.On<JToken>("Receive", payload =>
            {
                Console.WriteLine($"host -> page: {payload.ToString(Formatting.None)}");
                received.Release();
            });
            await page.StartAsync();

            var hostOutput = Task.Run(async () =>
            {
                string message;
                while ((message = await extension.Read()) != null)
                    Console.WriteLine($"host -> extension: {message}");
            });

            var sentByExtension = 0;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split(' ', 2);
                if (parts[0] == "ext")
                {
                    await extension.Write(JToken.Parse(parts[1]));
                    sentByExtension++;
                }
                else if (parts[0] == "page")
                    await page.InvokeAsync("Send", JToken.Parse(parts[1]));
                else
                    Console.WriteLine($"skipped: {line}");
            }

            // let the page receive what the extension sent before the browser closes the channel
            while (sentByExtension-- > 0 && await received.WaitAsync(TimeSpan.FromSeconds(10))) { }
            host.StandardInput.Close();
            await hostOutput;
            await host.WaitForExitAsync();
            Console.WriteLine($"host exited with code {host.ExitCode}");
            return host.ExitCode;
        }
    }
}
