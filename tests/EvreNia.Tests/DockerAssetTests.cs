/*
 * Drives a Docker-backed SQL Server asset through its whole life by sending station commands over
 * MQTT. Each result is checked twice: in the asset list the station publishes, and directly in the
 * engine through Docker.DotNet. The test points DOCKER_HOST at a Unix socket in a temporary folder
 * and starts a separate engine process on that socket. Moving the socket file away and back then
 * makes the engine vanish and return. Status polls the published asset list until the asset
 * reports the wanted state, so each step waits for the station's view to catch up before the next
 * command.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Docker.DotNet;
using Docker.DotNet.Models;
using EvreNia.Assets;
using EvreNia.Station;
using MQTTnet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvreNia.Tests
{
    /// <summary>
    /// The SQL Server container asset through the command channel, against the engine stand-in that
    /// the test starts on a socket of its own.
    /// </summary>
    [Collection("Station")]
    public class DockerAssetTests
    {
        /// <summary>
        /// Image the container must be created from; the last assertion checks that uninstalling
        /// also removed it from the engine.
        /// </summary>
        private const string Image = "mcr.microsoft.com/mssql/server";
        private readonly StationFixture station;

        public DockerAssetTests(StationFixture station)
        {
            this.station = station;
        }

        [Fact]
        public async Task SqlServerAssetInstallsRunsStopsSurvivesARestartAndUninstalls()
        {
            // Each run gets its own folder, so the finally block can delete the socket together
            // with the folder, whether or not the socket was moved.
            string socket = Path.Combine(Directory.CreateTempSubdirectory("evrenia-docker").FullName, "engine.sock");
            Environment.SetEnvironmentVariable("DOCKER_HOST", "unix://" + socket);
            // A random password per run; the created container's environment must carry exactly
            // this value.
            Environment.SetEnvironmentVariable("MSSQL_SA_PASSWORD", "Pw-" + Guid.NewGuid());
            // The install commands below only work for a logged-in user.
            Assert.StartsWith("Login Done!", await station.Command("-L demo@evrenia.test demo-password"));
            // No engine answers yet: the install fails and gives no id.
            Assert.StartsWith("You weren't able to install docker_sqlserver", await station.Command("-I docker_sqlserver"));

            // The engine process takes the socket path as its only argument and creates the socket
            // file when it listens.
            using var engine = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "DockerEngine.dll"), socket });
            try
            {
                // Polls at most 300 times at 100 ms, about 30 seconds; the loop itself ends
                // quietly if the file never appears.
                for (int i = 0; i < 300 && !File.Exists(socket); i++)
                {
                    await Task.Delay(100);
                }
                using var docker = new DockerClientConfiguration(new Uri("unix://" + socket)).CreateClient();
                // Subscribed before the install so no asset-list snapshot is missed; Status reads
                // its messages from this listener.
                using var data = await station.Listen("$SYS/Calrorel/Assets");
                // The reply carries the new asset's id as a lowercase GUID, which the regex pulls
                // out of the text.
                string id = Regex.Match(await station.Command("-I docker_sqlserver"), "[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}").Value;
                var asset = (RunningDockerAsset)StationRuntime.Assets.Find(id);
                var container = await docker.Containers.InspectContainerAsync(asset.ContainerID);
                // Installing creates the container but does not start it, so the engine reports it
                // as created.
                Assert.Equal(("created", Image), (container.State.Status, container.Config.Image));
                Assert.Contains("MSSQL_SA_PASSWORD=" + Environment.GetEnvironmentVariable("MSSQL_SA_PASSWORD"), container.Config.Env);
                Assert.Equal("Docker Container", (string)(await Status(data, id, "Waiting"))["Family"]);

                await station.Command($"-assetConfigSave {id} {{}}");
                Assert.Equal("Asset was successfully started", await station.Command("-R " + id));
                await Status(data, id, "Running");
                Assert.Equal($"Asset {id} stopped.", await station.Command("-S " + id));
                await Status(data, id, "Waiting");
                await station.Command("-R " + id);
                await Status(data, id, "Running");

                // The engine goes away (its socket moved off) while the status timer runs: the
                // station logs it and goes on, answers that -R and -S failed, and sees the
                // container again once it is back.
                var error = new TaskCompletionSource();
                // The && short-circuits, so only Error entries complete the task; TrySetResult
                // keeps later errors from throwing.
                asset.Log += (type, text, key, name) => _ = type == RunningAsset.LogFeedbackType.Error && error.TrySetResult();
                // Renaming the socket file makes new connections fail while the engine process
                // keeps running.
                File.Move(socket, socket + ".away");
                // WaitAsync throws TimeoutException if no error is logged within 20 seconds.
                await error.Task.WaitAsync(TimeSpan.FromSeconds(20));
                Assert.StartsWith("Failed to start the asset", await station.Command("-R " + id));
                Assert.StartsWith($"Failed to stop asset {id}", await station.Command("-S " + id));
                File.Move(socket + ".away", socket);
                // With the socket back, this stops the container that was still running; the reply
                // is not checked, since the Waiting status is the proof.
                await station.Command("-S " + id);
                await Status(data, id, "Waiting");

                // Counted before saving so the reloaded asset can be compared with it.
                int events = asset.EventHistory.Count;
                StationRuntime.SaveAssets();
                // Clearing and then calling Prepare makes the runtime rebuild its assets from what
                // SaveAssets wrote, not from the live objects.
                StationRuntime.Assets.Clear();
                StationRuntime.Prepare();
                var rebuilt = (RunningDockerAsset)StationRuntime.Assets.Find(id);
                Assert.Equal((asset.ContainerID, events), (rebuilt.ContainerID, rebuilt.EventHistory.Count));

                Assert.Contains("successfully uninstalled", await station.Command("-U " + id));
                await Assert.ThrowsAsync<DockerContainerNotFoundException>(() => docker.Containers.InspectContainerAsync(asset.ContainerID));
                // Deleting the image must fail with not-found, which shows the uninstall removed
                // the image as well as the container.
                await Assert.ThrowsAsync<DockerImageNotFoundException>(() => docker.Images.DeleteImageAsync(Image, new ImageDeleteParameters()));
            }
            finally
            {
                // Runs even after a failed assertion, so the engine process never outlives the
                // test.
                engine.Kill();
                Directory.Delete(Path.GetDirectoryName(socket), true);
            }
        }

        /// <summary>
        /// Asks for the asset list until the asset shows the status, which DockerProcess's timer
        /// updates every 4 seconds.
        /// </summary>
        private async Task<JToken> Status(StationFixture.Listener data, string id, string status)
        {
            // A fresh root connection per call is used only to publish the refresh requests.
            using var sender = await station.Connect("root", "calrorel");
            // Up to 40 rounds with a 500 ms pause, each of which can also wait up to 20 seconds
            // for a message.
            for (int i = 0; i < 40; i++)
            {
                // -updateData makes the station publish the asset list now rather than on its own
                // schedule.
                await sender.PublishStringAsync(MqttService.CommandInputTopic, "-updateData");
                // The listener queues every snapshot since Listen was called, so older ones are
                // read first, one per round; an absent asset gives null and the ?. turns that into
                // a non-match.
                var info = JArray.Parse((await data.Next("$SYS/Calrorel/Assets")).Payload).FirstOrDefault(asset => (string)asset["Id"] == id);
                if ((string)info?["Status"] == status)
                {
                    return info;
                }
                await Task.Delay(500);
            }
            throw new TimeoutException($"Asset {id} did not show {status}.");
        }
    }
}
