/*
 * Exercises the station's handling of assets. Each AssetTests test installs a small shell program
 * as an asset in its own folder, drives it through station commands, and checks the replies, the
 * published system info, the status changes and the stored config. The tests share the
 * StationFixture, and StationRuntime.Assets is static and kept between tests, so each test uses
 * asset names of its own. WaitFor covers state changes that depend on the program's own timing.
 * AssetPartTests builds a RunningProcessAsset directly and needs no station.
 */
using EvreNia.Assets;
using EvreNia.Station;
using MQTTnet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvreNia.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another, so these tests do not race with
    /// the other Station classes on the static StationRuntime state.
    /// </summary>
    [Collection("Station")]
    public class AssetTests
    {
        // An asset program: two help lines for -h, its default config for -dc, and for -r a line
        // naming the config file, then an exit with code 3 two seconds later.
        private const string LatheProgram = "#!/bin/sh\ncase \"$1\" in\n-h) echo 'Lathe help'; echo 'run with -r <config>';;\n-dc) echo '{\"interval\": 5}';;\n-r) echo \"running with $2\"; sleep 2; exit 3;;\nesac\n";
        private readonly StationFixture station;

        public AssetTests(StationFixture station)
        {
            this.station = station;
        }

        /// <summary>
        /// Makes a folder named by a new key, with the optional prefix, under the asset location.
        /// It writes the lathe program there and registers it under the given name. The asset is
        /// then found by the key's text, while later steps find it by name.
        /// </summary>
        private static RunningAsset Install(string name, string folderPrefix = "")
        {
            var key = Guid.NewGuid();
            string folder = Path.Combine(StationRuntime.ConfigAssetLocation, folderPrefix + key);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "lathe.sh"), LatheProgram);
            // 0b111_101_101 is octal 755: owner read, write and execute, and read and execute for
            // group and others, so the script can be run directly.
            File.SetUnixFileMode(Path.Combine(folder, "lathe.sh"), (UnixFileMode)0b111_101_101);
            StationRuntime.InstallAsset(name, folder, "lathe.sh", key, "", "");
            return StationRuntime.Assets.Find(key.ToString());
        }

        /// <summary>
        /// Unlike station.Command, which returns a reply text, this only publishes the command. It
        /// is used for -R and -S, whose effect is checked through the asset's state.
        /// </summary>
        private async Task Send(string command)
        {
            using var sender = await station.Connect("root", "calrorel");
            await sender.PublishStringAsync(MqttService.CommandInputTopic, command);
        }

        /// <summary>
        /// Checks the condition up to 100 times, 100 ms apart, which is about ten seconds. The
        /// final Assert makes a timeout fail the test instead of returning quietly.
        /// </summary>
        private static async Task WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public async Task AnInstalledAssetShowsWithItsStatus()
        {
            RunningAsset asset = Install("LatheInfo");
            using var info = await station.Listen("$SYS/Calrorel/Assets");
            await new SendSystemInfo().Invoke();
            // The filter waits for a message that names LatheInfo, since earlier messages on the
            // topic can predate the install. The entry is then picked out by Name.
            var shown = JArray.Parse((await info.Next("$SYS/Calrorel/Assets", text => text.Contains("LatheInfo"))).Payload).Single(a => (string)a["Name"] == "LatheInfo");
            Assert.Equal(asset.AssetSingleKey.ToString(), (string)shown["Id"]);
            Assert.Equal("Waiting", (string)shown["Status"]);
            Assert.Equal("Flux Asset", (string)shown["Family"]);
        }

        [Fact]
        public async Task HelpAndConfigsComeFromTheProgramAndAreStored()
        {
            Install("LatheConfig");
            // The two help lines of the program come back joined with no separator between them.
            Assert.Equal("AssetHelp: Lathe helprun with -r <config>", await station.Command("-assetHelp LatheConfig"));
            Assert.Equal("Configuration changed for asset LatheConfig.", await station.Command("-assetDefaultConfig LatheConfig"));
            // -assetDefaultConfig stored the program's -dc output, so the load ends with it.
            Assert.EndsWith("{\"interval\": 5}", await station.Command("-assetConfigLoad LatheConfig"));
            await station.Command("-assetConfigSave LatheConfig {\"interval\": 7}");
            Assert.EndsWith("{\"interval\": 7}", await station.Command("-assetConfigLoad LatheConfig"));
            Assert.Equal("Failed to find asset nothing!", await station.Command("-assetConfigLoad nothing"));
        }

        [Fact]
        public async Task RunPassesTheConfigFileAndTheStatusFollowsTheProgram()
        {
            // A folder with spaces in its path, as under a CONFIG_PATH that has them.
            RunningAsset asset = Install("LatheRun", "lathe run ");
            await station.Command("-assetConfigSave LatheRun {\"interval\": 7}");
            // Listening starts before the trace point is added, so the first forwarded line cannot
            // be missed.
            using var traces = await station.Listen("$SYS/Calrorel/Log/Traces/lathe");
            // The test relies on the program's "running with" output reaching the log, where this
            // trace point forwards it to the lathe topic.
            await station.Command("-addTraceLog topic=lathe,messageContains=running with");
            await Send("-R LatheRun");
            string line = (string)JObject.Parse((await traces.Next("$SYS/Calrorel/Log/Traces/lathe")).Payload)["@mt"];
            await station.Command("-removeTraceLog lathe");
            // 13 is the length of "running with ". The path runs to the first comma, so a path
            // with spaces stays whole. The script echoes "$2" quoted, so a config path split at
            // its spaces would leave ReadConfig with a wrong file.
            string file = line.Substring(line.IndexOf("running with ") + 13).Split(',')[0];
            Assert.Equal(7, (int)AssetArgumentsOperations.ReadConfig<JObject>(file)["interval"]);
            // The script sleeps 2 seconds and then exits with code 3, and after that the test
            // expects Stopping.
            Assert.Equal(RunningAsset.StatusFeedback.Running, asset.CurrentState);
            await WaitFor(() => asset.CurrentState == RunningAsset.StatusFeedback.Stopping);

            await Send("-R LatheRun");
            await WaitFor(() => asset.CurrentState == RunningAsset.StatusFeedback.Running);
            await Send("-S LatheRun");
            // A manual stop is expected to end in Waiting and set WasStoppedManually.
            await WaitFor(() => asset.CurrentState == RunningAsset.StatusFeedback.Waiting && asset.WasStoppedManually);
        }

        [Fact]
        public async Task PolicyAlwaysBringsTheProgramBack()
        {
            RunningAsset asset = Install("LatheAlways");
            await station.Command("-assetConfigSave LatheAlways {}");
            // Sometimes is not a policy name, so it is refused and the policy stays unchanged.
            Assert.Equal("Invalid policy Reboot for asset LatheAlways!", await station.Command("-assetPolicySet LatheAlways Sometimes"));
            Assert.Equal("Policy Reboot changed for asset LatheAlways!", await station.Command("-assetPolicySet LatheAlways Always"));
            // One check is run by hand. Under Always, the stopped program is expected to be
            // started again, counted as one retry and logged as a Restart event.
            await new ProcessStartCheck().Invoke();
            Assert.Equal(RunningAsset.StatusFeedback.Running, asset.CurrentState);
            Assert.Equal(1, asset.CurrentRetries);
            Assert.Equal(AssetEventType.Restart, asset.EventHistory.Last().EventType);
            // Setting Never stops later checks from other tests restarting this asset.
            await station.Command("-assetPolicySet LatheAlways Never");
        }

        [Fact]
        public async Task RenamedAssetsAnswerToTheNewNameAndSurviveARestart()
        {
            RunningAsset asset = Install("LatheOld");
            Install("LatheTaken");
            // A name already held by another asset is refused.
            Assert.Contains("Invalid Name LatheTaken", await station.Command("-assetNameSet LatheOld LatheTaken"));
            Assert.Equal("Name LatheNew changed for asset LatheOld!", await station.Command("-assetNameSet LatheOld LatheNew"));
            // An unknown key is answered with a failure that quotes it.
            Assert.Equal($"Failed to find asset {Guid.Empty}!", await station.Command($"-assetNameSet {Guid.Empty} Any"));
            await station.Command("-assetConfigSave LatheNew {\"interval\": 9}");
            await station.Command("-assetPolicySet LatheNew OnFailureWithMaxRetries");
            Assert.StartsWith("AssetHelp: Lathe help", await station.Command("-assetHelp LatheNew"));

            StationRuntime.Assets.Clear();
            // The in-memory list is emptied and rebuilt from the stored config, so the asserts
            // below show that the rename, policy, history and config were all saved.
            StationRuntime.Prepare();
            RunningAsset reloaded = StationRuntime.Assets.Find("LatheNew");
            Assert.Equal(asset.AssetSingleKey, reloaded.AssetSingleKey);
            Assert.Equal(RebootPolicy.OnFailureWithMaxRetries, reloaded.RestartPolicy);
            Assert.Equal(asset.EventHistory.Count, reloaded.EventHistory.Count);
            Assert.Equal("{\"interval\": 9}", StationRuntime.GetConfig("LatheNew"));
            Assert.IsType<RunningProcessAsset>(reloaded);
        }

        [Fact]
        public async Task ThePowerUpAssetIsUninstalledThoughItAlwaysShowsRunning()
        {
            // The asset is registered with an empty folder and program.
            var key = Guid.NewGuid();
            StationRuntime.InstallAsset("calrorel_ws_broker", "", "", key, "", "");
            // The test logs in before -U.
            await station.Command("-L demo@evrenia.test demo-password");
            Assert.StartsWith("Your calrorel_ws_broker was successfully uninstalled", await station.Command($"-U {key}"));
            Assert.Null(StationRuntime.Assets.Find(key.ToString()));
            // The entry must be gone from memory and also from the stored assets config.
            Assert.DoesNotContain(StationRuntime.ReadConfig<List<JObject>>(StationRuntime.ConfigPathAssets), entry => (Guid)entry["AssetSingleKey"] == key);
        }

        [Fact]
        public async Task UninstallWithTokenRemovesTheAssetLocally()
        {
            RunningAsset asset = Install("LatheGone");
            await station.Command("-assetConfigSave LatheGone {}");
            await Send("-R LatheGone");
            await WaitFor(() => asset.CurrentState == RunningAsset.StatusFeedback.Running);
            // An uninstall by token is refused while the asset runs.
            Assert.Contains("currently running", await station.Command("-Ut LatheGone token"));
            await Send("-S LatheGone");
            await WaitFor(() => asset.CurrentState == RunningAsset.StatusFeedback.Waiting);
            Assert.StartsWith("Your LatheGone was removed", await station.Command("-Ut LatheGone token"));
            Assert.Null(StationRuntime.Assets.Find("LatheGone"));
            // Removal also deletes the asset's folder, which is named by its key.
            Assert.False(Directory.Exists(Path.Combine(StationRuntime.ConfigAssetLocation, asset.AssetSingleKey.ToString())));
        }
    }

    /// <summary>
    /// Asset parts that need no station, so they run beside the station tests.
    /// </summary>
    public class AssetPartTests
    {
        /// <summary>
        /// Two Starts are followed by a Stop with CurrentRetries at 2. After waiting 61 seconds,
        /// the test expects the count unchanged, so no timer left by either Start may change it
        /// after the Stop.
        /// </summary>
        [Fact]
        public async Task ASecondStartReplacesTheRetryTimerSoAStopKeepsTheRetries()
        {
            var asset = new RunningProcessAsset("", "lathe.sh", Guid.NewGuid(), Guid.Empty, "", "Lathe", new List<AssetEvent>(), RebootPolicy.OnFailureWithMaxRetries, 3, 0, "", "");
            asset.CurrentRetries = 2;
            asset.AddEvent(AssetEventType.Start);
            asset.AddEvent(AssetEventType.Start);
            asset.AddEvent(AssetEventType.Stop);
            await Task.Delay(61000);
            Assert.Equal(2, asset.CurrentRetries);
        }
    }
}
