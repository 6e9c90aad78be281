using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Serialization;

namespace com.normenex.ehri.nmhost
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddCors();
            services.AddSignalR().AddNewtonsoftJsonProtocol(options =>
            {
                // Newtonsoft.Json defaults to camelCasing properties for serialization of response payloads to the browser,
                // but some payloads need alt formats
                options.PayloadSerializerSettings.ContractResolver = new DefaultContractResolver();
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            app.UseHttpsRedirection();
            // only the extension that started the host may reach the hub: the browser passes its origin first
            var extensionOrigins = Environment.GetCommandLineArgs().Skip(1).Take(1).Select(origin => origin.TrimEnd('/')).ToArray();
            app.UseCors(builder =>
                builder.WithOrigins(extensionOrigins).AllowAnyHeader().AllowAnyMethod());
            var webSocketOptions = new WebSocketOptions();
            foreach (var origin in extensionOrigins) webSocketOptions.AllowedOrigins.Add(origin);
            app.UseWebSockets(webSocketOptions);
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapHub<ChromiumHub>("/ChromiumHub");
            });
        }
    }
}
