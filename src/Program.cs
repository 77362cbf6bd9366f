/*
 * Entry point. It records the version and executable path, handles command-line arguments, sets up
 * Serilog and registers scheduled jobs, then calls MQTTServiceStartup.ConfigureServices to load
 * the broker settings. Next it sets up Kestrel listeners from Config.MQTTConfig: plain MQTT
 * always, a WebSocket listener, and TLS variants when the certificate loads. Finally it builds the
 * app, wires the MQTT endpoints, schedules the jobs and runs until shutdown. Setup or startup
 * failures are logged and end the process with exit code -1.
 */
using EvreNia.Assets;
using EvreNia.Requirements;
using EvreNia.Station;
using Coravel;
using EvreNia;
using MQTTnet.AspNetCore;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting.Compact;
using Serilog.Sinks.File;
using System;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Microsoft.AspNetCore.Server.Kestrel.Core;

using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;


internal class Program
{

    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        StationRuntime.Version = typeof(Program).Assembly.GetName().Version.ToString();
        StationRuntime.CFExecutablePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // Under the dotnet host, Location names the .dll, so this swaps in .exe to get the app
        // host's path. Replace changes every ".dll" in the path, not only the extension.
        StationRuntime.CFExecutablePath = StationRuntime.CFExecutablePath.Replace(".dll", ".exe");
        // Command-line handling runs before ConfigureServices, so anything it changes is in place
        // before the settings files and the log are read.
        StationRuntime.ProcessCommand(args);
        // setup logging
        Log.Logger = new LoggerConfiguration()
          .WriteTo.Console()
          .WriteTo.Sink(new TracePointSink(), LogEventLevel.Verbose)
          .WriteTo.File(new CompactJsonFormatter(), Path.Combine(StationRuntime.LogPath, "status.log"), LogEventLevel.Verbose, 1073741824, null, false, false, null, Serilog.RollingInterval.Day, false, 7)
          .CreateLogger();

        // setup coravel
        builder.Services.AddScheduler();
        // Each job is registered as transient, so Coravel resolves a fresh instance for every run.
        // Every type here needs a matching Schedule call in UseScheduler below.
        builder.Services.AddTransient<StoreBrokerStats>();
        builder.Services.AddTransient<BlockChainCaptainSparrow>();
        builder.Services.AddTransient<AntiCaptainSparrow>();
        builder.Services.AddTransient<SendSystemInfo>();
        builder.Services.AddTransient<ProcessStartCheck>();
        builder.Services.AddTransient<GarbageCollectorCleanup>();
        builder.Services.AddTransient<CheckHealthOfComms>();

        builder.Services.AddTransient<StoreBrokerStatsFile>();
        
        // This must run before the Kestrel setup below, because it fills Config.MQTTConfig, which
        // the listeners read. It may also end the process on invalid settings.
        MQTTServiceStartup.ConfigureServices(builder.Services,builder.Configuration);
        
        StationRuntime.Prepare();

        // Then you can configure Kestrel in the WebHost:
        try
        {
            bool certificatePresent = false;
            bool websocketAssetPresent = false;
            // True when at least one asset has the type calrorel_ws_broker. The result is logged
            // here.
            websocketAssetPresent = StationRuntime.Assets.Any(asset => asset.AssetType == "calrorel_ws_broker");
            Log.Information($"Websocket set to {websocketAssetPresent}");

            // If the certificate file is missing, certificatePresent stays false and only the
            // non-TLS listeners are set up.
            if (!File.Exists(Config.MQTTConfig.CertificatePath))
            {
                Log.Warning($"Certificate file not found at {Config.MQTTConfig.CertificatePath}. Proceeding without TLS.");
            }
            else
            {
                // The certificate is opened here only to confirm that the path and password work.
                // A failure is logged, then rethrown to the outer catch, which exits with -1.
                try
                {
                    var x509 = new X509Certificate2(Config.MQTTConfig.CertificatePath, Config.MQTTConfig.CertificatePassword);
                    certificatePresent = true;
                }
                catch (Exception)
                {
                    Log.Fatal($"Failed to load the certificate from {Config.MQTTConfig.CertificatePath} with the provided password.");
                    throw;
                }
            }


            // Kestrel applies this callback when the server starts. Errors inside it, such as an
            // unparsable bind address, therefore surface from app.Run, not from the catch below.
            builder.WebHost.UseKestrel((serverOptions) =>
            {
                serverOptions.Listen(IPAddress.Parse(Config.MQTTConfig.BindIPForMQTT), Config.MQTTConfig.Port, (l) =>
                {
                    l.UseMqtt();
                });

                // Setting this to true here means the WebSocket listeners open regardless of the
                // asset check above.
                websocketAssetPresent = true;

                if (websocketAssetPresent)
                {
                    // This listener has no MQTT middleware, so requests go through the HTTP
                    // pipeline, where MQTTServiceStartup.Configure maps /mqtt.
                    serverOptions.Listen(IPAddress.Parse(Config.MQTTConfig.BindIpForWebSockets), Config.MQTTConfig.WebsocketPort);
                }
                if (certificatePresent)
                {
                    // The HTTPS defaults accept client certificates without requiring them and
                    // skip revocation checks. Each TLS listener below repeats the same settings.
                    serverOptions.ConfigureHttpsDefaults(o =>
                    {
                        o.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
                        o.CheckCertificateRevocation = false;
                        o.ServerCertificate = new X509Certificate2(Config.MQTTConfig.CertificatePath, Config.MQTTConfig.CertificatePassword);
                    });
                    serverOptions.Listen(IPAddress.Parse(Config.MQTTConfig.BindIPForMQTTwithTls), Config.MQTTConfig.TlsPort,
                  listenOptions =>
                  {
                      listenOptions.KestrelServerOptions.ConfigureHttpsDefaults(httpsOptions =>
                          {
                              httpsOptions.CheckCertificateRevocation = false;
                              httpsOptions.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
                              httpsOptions.ServerCertificate = new X509Certificate2(Config.MQTTConfig.CertificatePath, Config.MQTTConfig.CertificatePassword);
                          }
                          );

                      // UseHttps picks up the defaults set just above, and UseMqtt then runs MQTT
                      // over that TLS stream on TlsPort.
                      listenOptions.UseHttps();

                      listenOptions.UseMqtt();
                  });
                    if (websocketAssetPresent)
                    {
                        // This TLS WebSocket listener binds to BindIPForMQTTwithTls, not
                        // BindIpForWebSocketsTls, and uses WebsocketPortTls. It has no MQTT
                        // middleware, so it is served by the HTTP pipeline.
                        serverOptions.Listen(
                     IPAddress.Parse(Config.MQTTConfig.BindIPForMQTTwithTls), Config.MQTTConfig.WebsocketPortTls,
                     l =>
                     {
                         l.KestrelServerOptions.ConfigureHttpsDefaults(httpsoptions =>
                         {
                             httpsoptions.CheckCertificateRevocation = false;
                             httpsoptions.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
                             httpsoptions.ServerCertificate = new X509Certificate2(Config.MQTTConfig.CertificatePath, Config.MQTTConfig.CertificatePassword);
                         });
                         l.UseHttps();
                     }
                 );
                    }
                }



            });
        }
        catch (Exception exp)
        {
            // Only the message is logged, not the stack trace.
            Log.Fatal("Fatality while setting up Calrorel: " + exp.Message);
            Environment.Exit(-1);
        }
        // UseWindowsService and UseSystemd each take effect only under their own service manager.
        // Registering both lets the same build run as a Windows service, a systemd unit or a
        // console program.
        builder.Host.UseWindowsService(options =>
        {
            options.ServiceName = "EvreNia";
        });
        builder.Services.AddConnections();

        builder.Host.UseSystemd();
        var app = builder.Build();
        // Must come after Build, because it resolves MqttService from app.Services.
        MQTTServiceStartup.Configure(app);




        app.UseStaticFiles();


        app.UseRouting();



        app.UseAuthorization();


        app.UseHttpsRedirection();

        // Each job has its own PreventOverlapping key. If a run is still going, the next tick of
        // that job is skipped instead of starting a second copy in parallel.
        app.Services.UseScheduler(scheduler =>
        {
            scheduler.Schedule<StoreBrokerStatsFile>()
                .EveryFiveMinutes().PreventOverlapping("BrokerStats2");
            scheduler.Schedule<StoreBrokerStats>()
                .EveryMinute().PreventOverlapping("BrokerStats");
            scheduler.Schedule<BlockChainCaptainSparrow>()
              .EveryFifteenMinutes().PreventOverlapping("CalrorelBlockChainSparrow");
            scheduler.Schedule<CheckHealthOfComms>()
              .EveryMinute().PreventOverlapping("CalrorelCommsCheck");
            scheduler.Schedule<ProcessStartCheck>()
             .EveryFifteenSeconds().PreventOverlapping("CalrorelAssetsControllerJob");
            scheduler.Schedule<SendSystemInfo>()
             .EverySeconds(3).PreventOverlapping("SendSystemInfo");
            scheduler.Schedule<GarbageCollectorCleanup>()
            .EveryFifteenSeconds().PreventOverlapping("GarbageCollectorCleanup");
        });

        try
        {
            // Run blocks until the host shuts down. An exception escaping it, such as a port
            // already in use, is logged and the process exits with -1.
            app.Run();
        }
        catch (Exception exp)
        {
            Log.Error("Fatality while starting up Calrorel: " + exp.Message);
            Environment.Exit(-1);
        }
        

      
    }
}
