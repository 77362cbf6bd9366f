/*
 * Checks the broker side of the station through the shared fixture: the settings and users written
 * at first start, the validation of broker settings, publish and subscribe between clients,
 * password and anonymous login, and connection over WebSocket and TLS.
 */
using EvreNia.Requirements;
using EvreNia.Station;
using MQTTnet;
using Xunit;

namespace EvreNia.Tests
{
    [Collection("Station")]
    public class BrokerTests
    {
        private readonly StationFixture station;

        public BrokerTests(StationFixture station)
        {
            this.station = station;
        }

        [Fact]
        public void FirstStartWritesUsersAndKeepsTheSettings()
        {
            // The stored broker settings must hold the port the fixture chose.
            var settings = StationRuntime.ReadConfig<MqttServiceConfiguration>(StationRuntime.ConfigPathBroker);
            Assert.Equal(station.Port, settings.Port);
            // The root user must have been written with system configuration rights.
            Assert.Contains(StationRuntime.ReadConfig<Users>(StationRuntime.ConfigPathUsers), user => user.UserName == "root" && user.AllowedSystemConfiguration);
            // The status log file is named by the local date.
            Assert.True(File.Exists(Path.Combine(StationRuntime.LogPath, $"status{DateTime.Now:yyyyMMdd}.log")));
            Assert.NotEqual(Guid.Empty, StationRuntime.id);
        }

        [Fact]
        public void SettingsWithABadAddressOrPortAreNotValidToLoad()
        {
            Assert.True(new MqttServiceConfiguration().IsValidToLoad());
            // An address that carries a port is expected to be invalid for the WebSocket bind.
            Assert.False(new MqttServiceConfiguration { BindIpForWebSockets = "localhost:1" }.IsValidToLoad());
            // 70000 is above 65535, the largest TCP port.
            Assert.False(new MqttServiceConfiguration { TlsPort = 70000 }.IsValidToLoad());
        }

        [Fact]
        public async Task RootPublishesToASubscriber()
        {
            using var subscriber = await station.Listen("plant/line1");
            using var publisher = await station.Connect("root", "calrorel");
            await publisher.PublishStringAsync("plant/line1", "42");
            Assert.Equal("42", (await subscriber.Next("plant/line1")).Payload);
        }

        [Fact]
        public async Task LoginNeedsTheStoredPasswordAndAnonymousOnlyWhenAllowed()
        {
            await Assert.ThrowsAnyAsync<Exception>(() => station.Connect("root", "wrong"));
            await Assert.ThrowsAnyAsync<Exception>(() => station.Connect(null, null));
            // AnonymousLogin is static and shared with the other tests. The finally block restores
            // it even if the connect fails, so other tests still see anonymous login refused.
            Config.MQTTConfig.AnonymousLogin = true;
            try
            {
                using var anonymous = await station.Connect(null, null);
                Assert.True(anonymous.IsConnected);
            }
            finally
            {
                Config.MQTTConfig.AnonymousLogin = false;
            }
        }

        [Fact]
        public async Task WebSocketAndTlsClientsConnect()
        {
            using var webSocket = await station.Connect("root", "calrorel", o => o.WithWebSocketServer(w => w.WithUri($"ws://127.0.0.1:{station.WebsocketPort}/mqtt")));
            // The handler accepts any server certificate, so the test does not depend on the
            // certificate chain.
            using var tls = await station.Connect("root", "calrorel", o => o.WithTcpServer("127.0.0.1", station.TlsPort).WithTlsOptions(t => t.WithCertificateValidationHandler(_ => true)));
            Assert.True(webSocket.IsConnected && tls.IsConnected);
        }
    }
}
