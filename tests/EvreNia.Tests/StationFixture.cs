/*
 * Boots one in-process station for the whole "Station" test collection and gives tests MQTT
 * helpers to talk to it. The constructor runs its steps in a fixed order. First it sets the
 * environment variables and writes the broker config and certificate. Then it starts the program's
 * entry point on a background thread. Only once the broker reports started and its TCP port
 * accepts connections does it take the login snapshots. Connect opens an MQTT 5 client, Listen
 * wraps one in a Listener that queues every received message, and Command pairs an output listener
 * with an input sender to get one reply. Station and environment are process-wide, so tests
 * sharing the fixture share login state.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;
using EvreNia.Requirements;
using EvreNia.Station;
using MQTTnet;
using Xunit;

namespace EvreNia.Tests
{
    /// <summary>
    /// Starts the station once for the tests in the "Station" collection, as Program starts it, in a
    /// fresh settings folder with free ports, a self-signed certificate and the cloud sample data.
    /// </summary>
    public class StationFixture : IDisposable
    {
        /// <summary>
        /// A fresh folder name per run, so no settings from an earlier run are picked up.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "evrenia-tests-" + Guid.NewGuid().ToString("N"));
        public string Cloud => Path.Combine(Root, "cloud");
        /// <summary>
        /// Each port is chosen once, when the fixture is built, and the same value is then used by
        /// both the config and Connect.
        /// </summary>
        public int Port { get; } = FreePort();
        public int TlsPort { get; } = FreePort();
        public int WebsocketPort { get; } = FreePort();

        public StationFixture()
        {
            // Set before the config is written and before the station starts.
            Environment.SetEnvironmentVariable("CONFIG_PATH", Root);
            // Builds the cloud sample data into Cloud; Run fails the fixture if the script exits
            // non-zero.
            Run("sh", Path.Combine(RepoRoot, "stubs/Firebase/sample/make-package.sh"), Cloud);
            Environment.SetEnvironmentVariable("FIREBASE_STUB_DATA", Path.Combine(Cloud, "firebase"));
            Environment.SetEnvironmentVariable("CALRORELAPI_STORE", Path.Combine(Cloud, "store"));
            // Every listener binds to loopback; the TLS websocket port is also free but is not
            // kept in a property.
            var settings = new MqttServiceConfiguration { Name = "Test station", BindIPForMQTT = "127.0.0.1", BindIPForMQTTwithTls = "127.0.0.1", BindIpForWebSockets = "127.0.0.1", Port = Port, TlsPort = TlsPort, WebsocketPort = WebsocketPort, WebsocketPortTls = FreePort() };
            StationRuntime.CreateOrUpdateConfig(settings, StationRuntime.ConfigPathBroker);
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The self-signed localhost certificate is valid from a day back to a day ahead,
                // so it is already valid when the broker loads it; it is written as PFX to
                // CertificatePath.
                File.WriteAllBytes(settings.CertificatePath, request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx, ""));
            }
            // The entry point is invoked with no arguments; IsBackground lets the test process
            // exit without stopping the station.
            var station = new Thread(() => typeof(StationRuntime).Assembly.EntryPoint.Invoke(null, new object[] { Array.Empty<string>() })) { IsBackground = true };
            station.Start();
            var started = Stopwatch.StartNew();
            // The ?. chain covers the time before the broker object exists, and the port probe
            // confirms the listener actually accepts connections.
            while (StationRuntime.Broker?.mqttServer?.IsStarted != true || !Listening(Port))
            {
                if (started.Elapsed > TimeSpan.FromSeconds(60))
                {
                    throw new TimeoutException("The station did not start.");
                }
                Thread.Sleep(100);
            }
            // Taken before any test logs in to the cloud, since the login lasts for the whole run.
            SparrowBeforeLogin = EvreNia.Cloud.CloudController.ProvideSparrowInfo("{}", StationRuntime.id.ToString());
            // The constructor cannot await, so the command is waited on synchronously.
            ListBeforeLogin = Command("-l").GetAwaiter().GetResult();
            // Then a first login by a user with no accounts, which selects no account.
            string auth = Path.Combine(Cloud, "firebase", "auth.json");
            var users = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(auth));
            // A user with no accounts is appended to the sample auth data before logging in as
            // that user.
            users.Add(Newtonsoft.Json.Linq.JObject.FromObject(new { email = "new@evrenia.test", password = "new-password", localId = "newUser0001" }));
            File.WriteAllText(auth, users.ToString());
            LoginWithoutAccounts = Command("-L new@evrenia.test new-password").GetAwaiter().GetResult();
            SparrowWithoutAccount = EvreNia.Cloud.CloudController.ProvideSparrowInfo("{}", StationRuntime.id.ToString());
        }

        public bool SparrowBeforeLogin { get; }
        public string ListBeforeLogin { get; }
        public string LoginWithoutAccounts { get; }
        public bool SparrowWithoutAccount { get; }

        public static string RepoRoot
        {
            get
            {
                // Walks up parent folders from the test binaries until one holds EvreNia.slnx.
                var folder = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "EvreNia.slnx")))
                {
                    folder = folder.Parent;
                }
                return folder.FullName;
            }
        }

        public static void Run(string file, params string[] args)
        {
            using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true });
            // Output is read to the end before waiting, so a full pipe cannot block the child
            // process.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        public async Task<IMqttClient> Connect(string user, string password, Func<MqttClientOptionsBuilder, MqttClientOptionsBuilder> transport = null)
        {
            var builder = new MqttClientOptionsBuilder().WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V500);
            // A transport function replaces the default plain TCP endpoint, for example to reach
            // another listener.
            builder = transport == null ? builder.WithTcpServer("127.0.0.1", Port) : transport(builder);
            // A null user connects without credentials.
            if (user != null)
            {
                builder = builder.WithCredentials(user, password);
            }
            var client = new MqttClientFactory().CreateMqttClient();
            var result = await client.ConnectAsync(builder.Build());
            // A non-success connect result becomes an InvalidOperationException that carries the
            // result code.
            return result.ResultCode == MqttClientConnectResultCode.Success ? client : throw new InvalidOperationException(result.ResultCode.ToString());
        }

        /// <summary>
        /// A client subscribed to the topics, whose messages arrive in Messages.
        /// </summary>
        public async Task<Listener> Listen(params string[] topics)
        {
            var listener = new Listener { Client = await Connect("root", "calrorel") };
            // The handler is attached before any subscription, so no message delivered after
            // subscribing is lost.
            listener.Client.ApplicationMessageReceivedAsync += e =>
            {
                // An unbounded channel accepts every write, so messages queue up until Next reads
                // them.
                listener.Messages.Writer.TryWrite((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
                return Task.CompletedTask;
            };
            foreach (string topic in topics)
            {
                await listener.Client.SubscribeAsync(topic);
            }
            return listener;
        }

        /// <summary>
        /// Sends a command on the command input topic as the user and gives the first reply on the
        /// output topic.
        /// </summary>
        public async Task<string> Command(string command, string user = "root", string password = "calrorel")
        {
            // The output listener subscribes before the command is published so the reply cannot
            // be missed; both clients are disposed on return.
            using var output = await Listen(MqttService.CommandOutputTopic);
            using var sender = await Connect(user, password);
            await sender.PublishStringAsync(MqttService.CommandInputTopic, command);
            // Whatever arrives first on the output topic counts as the reply.
            return (await output.Next(MqttService.CommandOutputTopic)).Payload;
        }

        public class Listener : IDisposable
        {
            public IMqttClient Client;
            public Channel<(string Topic, string Payload)> Messages = Channel.CreateUnbounded<(string, string)>();

            /// <summary>
            /// Messages for other topics or failing match are consumed and dropped; if nothing fits
            /// in time, ReadAsync throws OperationCanceledException.
            /// </summary>
            public async Task<(string Topic, string Payload)> Next(string topic, Func<string, bool> match = null, int seconds = 20)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
                while (true)
                {
                    var message = await Messages.Reader.ReadAsync(timeout.Token);
                    if (message.Topic == topic && (match == null || match(message.Payload)))
                    {
                        return message;
                    }
                }
            }

            public void Dispose()
            {
                Client.Dispose();
            }
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, which is released again so the station can bind
        /// it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A successful connection means something is listening on the port.
        /// </summary>
        private static bool Listening(int port)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// xUnit builds one StationFixture for all classes in this collection and runs those classes
    /// one after another.
    /// </summary>
    [CollectionDefinition("Station")]
    public class StationCollection : ICollectionFixture<StationFixture>
    {
    }
}
