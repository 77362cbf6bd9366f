/*
 * Prepares the MQTT broker. ConfigureServices loads the broker settings and user list, or creates
 * and saves defaults, through StationRuntime. It exits the process if the settings fail
 * validation, then registers the hosted MQTTnet server and a single MqttService. Configure runs
 * after the app is built: it maps the /mqtt WebSocket endpoint and attaches the server's
 * connection, subscription, publish and disconnect events to static forwarders. Those forwarders
 * pass each event to the shared dataHub. ConfigureServices must run first, because Configure
 * resolves the MqttService it registers.
 */
using EvreNia.Requirements;
using static EvreNia.Station.Logger;
using EvreNia.Station;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MQTTnet.AspNetCore;
using Microsoft.AspNetCore.Builder;
using MQTTnet.Server;
using EvreNia;
using Serilog;
using Coravel;
using System.Runtime;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Sinks.File;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Serilog.Formatting.Compact;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using System.ServiceProcess;

public class MQTTServiceStartup
{
    /// <summary>
    /// Root folder for all settings files; CONFIG_PATH overrides the executable's folder, and
    /// "Calrorel" is always appended.
    /// </summary>
    public static string CFBasePath => Path.Combine(Environment.GetEnvironmentVariable("CONFIG_PATH") ?? AppContext.BaseDirectory, "Calrorel");
    /// <summary>
    /// Each read creates the bin folder if needed, so a caller can write to the returned path
    /// without checking it.
    /// </summary>
    public static string ConfigPathBroker
    {
        get
        {
            Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
            return Path.Combine(CFBasePath, "bin", "Ferdinand.kurt");
        }
    }
    private static MqttService dataHub;

    public static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        var config = new MqttServiceConfiguration();
        var userCreds = new Users();
        // The existence check uses this class's path, while the defaults below are written through
        // StationRuntime.CreateOrUpdateConfig. These first-run defaults bind every interface,
        // allow anonymous login, and use port 1883 for plain MQTT and 8883 for TLS.
        if (!System.IO.File.Exists(ConfigPathBroker))
        {
            config.Name = "Calrorel DataHub";
            config.AnonymousLogin = true;
            config.BindIPForMQTT = "0.0.0.0";
            config.BindIPForMQTTwithTls = "0.0.0.0";
            config.BindIpForWebSockets = "0.0.0.0";
            config.BindIpForWebSocketsTls = "0.0.0.0";
            config.FullDebugLog = false;
            config.Port = 1883;
            config.TlsPort = 8883;
            StationRuntime.CreateOrUpdateConfig(config, StationRuntime.ConfigPathBroker);
        }

        else
        {
            config = StationRuntime.ReadConfig<MqttServiceConfiguration>(StationRuntime.ConfigPathBroker);
        }

        // Program reads this static copy later to configure the Kestrel listeners, so it has to be
        // set before the server is built.
        Config.MQTTConfig = config;
        // if the config is invalid, there is no point in starting up. 
        // Exit with a fatal error.
        if (!Config.MQTTConfig.IsValidToLoad())
        {
            var message = "Invalid Configuration!";
            Logger.LogActionAsync(
                Logger.Level.Fatal, Logger.Outcome.Fail, "ConfigLoad", message, "Invalid Configuration!", Array.Empty<object>());
            Environment.Exit(-1);
        }

        // When no users file exists, one default account with system configuration rights is
        // created and saved. Otherwise the saved list is loaded.
        if (!System.IO.File.Exists(StationRuntime.ConfigPathUsers))
        {
            var user = new MQTTUser();
            user.UserName = "root";
            user.Password = "calrorel";
            user.AllowedSystemConfiguration = true;

            userCreds.Add(user);
            StationRuntime.CreateOrUpdateConfig(userCreds, StationRuntime.ConfigPathUsers);
        }

        else
        {
            userCreds = StationRuntime.ReadConfig<Users>(StationRuntime.ConfigPathUsers);
        }

        MQTTUsers.Users = userCreds;
        services.AddSingleton<string>("EvreNia");
        services
            .AddHostedMqttServer(mqttServer =>
            {
                
                // The default TCP endpoint binds to BindIPForMQTT and Port. IPAddress.Parse throws
                // if the address text is not a valid IP.
                mqttServer
                .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(System.Net.IPAddress.Parse(config.BindIPForMQTT))
                .WithDefaultEndpointPort(config.Port).WithoutPacketFragmentation();
            })
            .AddMqttConnectionHandler()
            .AddConnections();
        // The service is registered once as MqttService, then exposed as IHostedService from that
        // same instance. The host therefore starts the very object that Configure later retrieves.
        services.AddSingleton<MqttService>();
        services.AddSingleton<IHostedService>(p => p.GetRequiredService<MqttService>());
    }

    public static void Configure(WebApplication app)
    {
        app.UseRouting();
        // The selector echoes the client's first offered subprotocol, or an empty string when none
        // is offered, so WebSocket clients are accepted on /mqtt either way.
        app.UseEndpoints(endpoints => { endpoints.MapConnectionHandler<MqttConnectionHandler>("/mqtt", httpConnectionDispatcherOptions => httpConnectionDispatcherOptions.WebSockets.SubProtocolSelector = protocolList => protocolList.FirstOrDefault() ?? string.Empty); });

        // GetService returns null when nothing is registered. The ! only silences the compiler,
        // which is why the code checks for null below.
        dataHub = app.Services.GetService<MqttService>()!;
        app.UseMqttServer(
            server =>
            {
                // Any exception while attaching the handlers is caught and ignored, which leaves
                // the events unhooked without any log entry.
                try
                {
                    if (dataHub != null)
                    {
                        // Gives the service a reference to the running server instance.
                        dataHub.mqttServer = server;

                        server.ValidatingConnectionAsync += ValidateConnectionAsync;
                        server.InterceptingSubscriptionAsync += InterceptSubscriptionAsync;
                        server.InterceptingPublishAsync += InterceptApplicationMessagePublishAsync;
                        server.ClientDisconnectedAsync += DisconnectDetectedAsync;
                    }
                }
                catch { }
            });
    }

    /// <summary>
    /// This forwarder, and the three below, return a completed task while dataHub is null. Events
    /// arriving in that state are not passed on.
    /// </summary>
    private static Task DisconnectDetectedAsync(ClientDisconnectedEventArgs arg)
    {
        if(dataHub !=null)
        {
            return dataHub.OnClientDisconnectedAsync(arg);

        }

        return Task.CompletedTask;
    }

    private static Task InterceptApplicationMessagePublishAsync(InterceptingPublishEventArgs arg)
    {
        if (dataHub != null)
        {
            return dataHub.InterceptApplicationMessagePublishAsync(arg);

        }

        return Task.CompletedTask;
    }

    private static Task InterceptSubscriptionAsync(InterceptingSubscriptionEventArgs arg)
    {
        if (dataHub != null)
        {
            return dataHub.InterceptSubscriptionAsync(arg);

        }

        return Task.CompletedTask;
    }

    private static Task ValidateConnectionAsync(ValidatingConnectionEventArgs arg)
    {
        if (dataHub != null)
        {
            return dataHub.ValidateConnectionAsync(arg);

        }

        return Task.CompletedTask;
    }
}
