/*
 * Sends commands over the command topic and checks the replies for help, a missing value, user
 * management and rights, trace points, and the data update with its stats file. The last two tests
 * call Logger and BrokerStatsAccumulator directly from many threads, to check that no trace point
 * or count is lost under concurrent use.
 */
using EvreNia.Station;
using MQTTnet;
using Newtonsoft.Json.Linq;
using Serilog.Events;
using Xunit;

namespace EvreNia.Tests
{
    [Collection("Station")]
    public class CommandChannelTests
    {
        private readonly StationFixture station;

        public CommandChannelTests(StationFixture station)
        {
            this.station = station;
        }

        [Fact]
        public async Task HelpIsAnsweredOnTheOutputTopic()
        {
            Assert.StartsWith("Options:", await station.Command("-h"));
        }

        [Fact]
        public async Task ACommandWithoutItsValueIsAnsweredAndTheStationGoesOn()
        {
            // A command without its value gets a reply, and the next command is still answered.
            Assert.StartsWith("You weren't able to install", await station.Command("-I"));
            Assert.StartsWith("Options:", await station.Command("-h"));
        }

        [Fact]
        public async Task RootManagesUsersAndTheNewUserConnects()
        {
            Assert.Equal("User bob added successfully!😊", await station.Command("-addUser bob pw1"));
            (await station.Connect("bob", "pw1")).Dispose();
            Assert.Equal("User bob already exists!😑", await station.Command("-addUser bob pw1"));
            // Adding a user with no password fails.
            Assert.Contains("Failed to add user", await station.Command("-addUser carol"));
            Assert.Equal("Password for user bob changed successfully!🥳", await station.Command("-changeUserPassword bob pw2"));
            // After the change, the old password no longer connects.
            await Assert.ThrowsAnyAsync<Exception>(() => station.Connect("bob", "pw1"));
            // Bob is a plain user at first, so his command is refused.
            Assert.Contains("Access denied", await station.Command("-addUser x y", "bob", "pw2"));
            // Admin is not accepted as a setting name.
            Assert.Contains("Failed to change setting", await station.Command("-changeUserSettings bob Admin true"));
            Assert.Contains("changed successfully", await station.Command("-changeUserSettings bob AllowedSystemConfiguration true"));
            // With AllowedSystemConfiguration granted, bob's command now succeeds.
            Assert.Equal("User x added successfully!😊", await station.Command("-addUser x y", "bob", "pw2"));
            Assert.Equal("User nobody not found!😶", await station.Command("-removeUser nobody"));
            Assert.Equal("User x removed successfully!😊", await station.Command("-removeUser x"));
            Assert.DoesNotContain(StationRuntime.ReadConfig<EvreNia.Requirements.Users>(StationRuntime.ConfigPathUsers), user => user.UserName == "x");
        }

        [Fact]
        public async Task TracePointsForwardMatchingEventsInTheirFormat()
        {
            // The # wildcard covers every trace topic.
            using var traces = await station.Listen("$SYS/Calrorel/Log/Traces/#");
            Assert.Equal("Added Log trace point for dbg🔭", await station.Command("-addTraceLog level=Warning,topic=dbg"));
            Assert.Contains("Topic: dbg, Level: Warning, Format: CompactJson", await station.Command("-listTraceLogs"));
            // An unknown asset is expected to log a Warning, which the dbg trace point forwards in
            // CompactJson, where @l holds the level.
            await station.Command("-R no-such-asset");
            var compact = await traces.Next("$SYS/Calrorel/Log/Traces/dbg", text => text.Contains("no-such-asset"));
            Assert.Equal("Warning", (string)JObject.Parse(compact.Payload)["@l"]);

            // The CalrorelHub format puts the event under Message, with an AssetId property.
            await station.Command("-addTraceLog level=Warning,topic=hub,format=CalrorelHub,messageContains=asset-two");
            await station.Command("-R asset-two");
            var hub = JObject.Parse((await traces.Next("$SYS/Calrorel/Log/Traces/hub")).Payload);
            Assert.Contains("asset-two", (string)hub["Message"]["AssetId"]);

            Assert.Equal("Removed trace point(s) for topic dbg.", await station.Command("-removeTraceLog dbg"));
            Assert.Equal("All trace points have been removed.", await station.Command("-removeAllTraceLogs"));
            Assert.Equal("No active trace points.", await station.Command("-listTraceLogs"));
        }

        [Fact]
        public async Task UpdateDataPublishesAssetsAndStatsAndTheStatsJobWritesTheDayFile()
        {
            using var data = await station.Listen("$SYS/Calrorel/Assets", "$SYS/Calrorel/Broker/Stats", "counted/topic");
            using (var client = await station.Connect("root", "calrorel"))
            {
                // The 5-byte payload is why at least 5 bytes received is expected later.
                await client.PublishStringAsync("counted/topic", "12345");
            }
            await data.Next("counted/topic");
            using var sender = await station.Connect("root", "calrorel");
            await sender.PublishStringAsync(MqttService.CommandInputTopic, "-updateData");
            Assert.StartsWith("[", (await data.Next("$SYS/Calrorel/Assets")).Payload);
            var stats = JObject.Parse((await data.Next("$SYS/Calrorel/Broker/Stats")).Payload);
            // The test uses at least 1 because the counts build up over the run.
            Assert.True((int)stats["TopicPublishes"]["counted/topic"] >= 1);

            await new StoreBrokerStatsFile().Invoke();
            // The day file is named by the UTC date.
            var day = JArray.Parse(File.ReadAllText(Path.Combine(StationRuntime.ConfigPathStats, $"FluxCapacitorStats_{DateTime.UtcNow:yyyyMMdd}.json")));
            Assert.True((int)day.Last["TopicSubscriptions"]["counted/topic"] >= 1);
            Assert.True((long)day.Last["BytesReceived"] >= 5 && (long)day.Last["BytesSent"] > 0);
        }

        [Fact]
        public void TracePointsAreKeptWhileEventsAreLoggedFromManyThreads()
        {
            string prefix = Guid.NewGuid().ToString("N");
            var sink = new TracePointSink();
            var logEvent = new LogEvent(DateTimeOffset.Now, LogEventLevel.Information, null, MessageTemplate.Empty, Array.Empty<LogEventProperty>());
            // 2000 trace points are added while Emit runs on other threads. MatchCondition is
            // always false, so Emit forwards nothing from these points.
            Parallel.For(0, 2000, i =>
            {
                Logger.AddTracePoint(new TracePoint { MqttTopic = prefix + i, ExpiryUtc = DateTime.UtcNow.AddMinutes(1), MatchCondition = _ => false });
                sink.Emit(logEvent);
            });
            // Each topic holds the prefix once, so the pieces after splitting by it, minus one,
            // count the points kept. For example, 2000 topics give 2001 pieces.
            Assert.Equal(2000, Logger.ListTracePoints().Split(prefix).Length - 1);
            // Removing all the points stops them from showing in later listings.
            Logger.RemoveAllTracePoints();
        }

        [Fact]
        public void BrokerStatsCountEveryPublishFromManyThreads()
        {
            string prefix = Guid.NewGuid().ToString("N");
            // i % 50 spreads the 400000 increments over 50 topics, so each topic gets 400000 / 50
            // = 8000.
            Parallel.For(0, 400000, i => BrokerStatsAccumulator.IncrementPublishAsync(prefix + i % 50).Wait());
            var publishes = JObject.Parse(BrokerStatsAccumulator.CurrentStats())["TopicPublishes"];
            Assert.All(Enumerable.Range(0, 50), i => Assert.Equal(8000, (int)publishes[prefix + i]));
        }
    }
}
