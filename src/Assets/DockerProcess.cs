/*
 * Wraps one Docker container behind IAssetProcess. InstallAsync pulls the configured image with
 * tag "latest", creates a container and stores its ID in ContainerID, which the start, stop, log
 * and inspect calls then use. A timer polls the engine every 4000 ms, caches the inspect result
 * that backs the string properties, and turns the container state into onProcessStart,
 * onProcessExit or onProcessError. Container log lines are sorted by keyword into the Log event.
 * UninstallAsync stops and removes the container, deletes the image and disposes the timer.
 */
using Docker.DotNet;
using Docker.DotNet.Models;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using static EvreNia.Assets.RunningAsset;

namespace EvreNia.Assets
{
    public class DockerProcess : IAssetProcess
    {
        [NonSerialized]
        private DockerClient _client;
        /// <summary>
        /// Stays null until InstallAsync sets it. While it is null, the status timer callback does
        /// nothing and StopAsync skips the stop call.
        /// </summary>
        public string ContainerID;
        public RebootPolicy RPolicy;
       
        public int MRetries;
        [NonSerialized]
        private readonly DockerConfig _config;
        [NonSerialized]
        private Timer _statusCheckTimer;
        [NonSerialized]
        private const int StatusCheckInterval = 4000; // Update interval in milliseconds

        /// <summary>
        /// Each of these properties reads the last cached inspect result, so each returns "" until
        /// the first successful poll has stored one.
        /// </summary>
        public string StartTime => lastDetailsReceivedFromDocker?.State.StartedAt.ToString() ?? "";
        public string PagedMemorySize => lastDetailsReceivedFromDocker?.HostConfig.Memory.ToString() ?? "";
        public string TotalProcessorTime => ""; // not available
        public string Threads => ""; // not available
        public string Responding => lastDetailsReceivedFromDocker?.State.Running.ToString() ?? "";
        public string MachineName => lastDetailsReceivedFromDocker?.Name ?? "";

        public string UserProcessorTime => ""; // not available
        public string ExitTime => lastDetailsReceivedFromDocker?.State.FinishedAt ?? "";

        /// <summary>
        /// Written only by CheckContainerStatus after a successful inspect call. It is read by the
        /// properties above.
        /// </summary>
        private ContainerInspectResponse? lastDetailsReceivedFromDocker;

        public DockerProcess(DockerClient client, DockerConfig config)
        {
            _client = client;
            _config = config;

        
            // A due time of 0 makes the first tick fire at once. Ticks before InstallAsync has set
            // ContainerID are no-ops.
            _statusCheckTimer = new Timer(CheckContainerStatus, null, 0, StatusCheckInterval);
        }

        public event Action<LogFeedbackType, string> Log;
        public event Action<int> onProcessExit;
        public event Action<string> onProcessError;
        public event Action onProcessStart;

        /// <summary>
        /// Created anew by each RunAsync call. Stop cancels it so that the log loop ends.
        /// </summary>
        private CancellationTokenSource? _logCancellationTokenSource;

        /// <summary>
        /// Starts log streaming first and then the container. It then re-arms the status timer.
        /// </summary>
        public async Task RunAsync()
        {
            _logCancellationTokenSource = new CancellationTokenSource();
            // The stream task is not awaited. The OnlyOnFaulted continuation reports the inner
            // exception's message through Log as an Error instead of letting the fault go unseen.
            this.StreamContainerLogsAsync(_logCancellationTokenSource.Token).ContinueWith(task => LogError(task.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted); // Start log streaming
            await _client.Containers.StartContainerAsync(ContainerID, new ContainerStartParameters(), default(CancellationToken));
            // The "exited" branch sets the timer to Infinite. Without this call, a container
            // started again would never be polled again.
            _statusCheckTimer.Change(0, StatusCheckInterval);

        }

        public async Task StopAsync()
        {
            if (ContainerID != null)
            {
                await _client.Containers.StopContainerAsync(ContainerID, new ContainerStopParameters(), default(CancellationToken));
            }

        }
        /// <summary>
        /// Timer callback. It is async void, so an exception from the inspect call is caught and
        /// logged here, and that tick ends; the timer keeps firing.
        /// </summary>
        private async void CheckContainerStatus(object state)
        {

            if (ContainerID != null)
            {
                ContainerInspectResponse container;
                try
                {
                    container = await _client.Containers.InspectContainerAsync(ContainerID, default(CancellationToken));
                }
                catch (Exception ex)
                {
                    // An engine error must not end the station from this timer; the next tick asks again.
                    LogError(ex.Message);
                    return;
                }
                // The result is cached before the switch, so the properties already reflect the
                // new state when handlers run.
                lastDetailsReceivedFromDocker = container;
                switch (lastDetailsReceivedFromDocker.State.Status)
                { 
                    // This fires on every tick while the container runs, about every 4 s, so
                    // handlers see repeated start events.
                    case "running":

                        onProcessStart?.Invoke();
                        break;
                    case "exited":

                        // The timer is stopped before the event is raised, so each run reports its
                        // exit once; RunAsync restarts polling.
                        _statusCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        // The exit code from the inspect state is converted to int for
                        // onProcessExit handlers.
                        int exit_code = Convert.ToInt32(lastDetailsReceivedFromDocker.State.ExitCode);

                        onProcessExit?.Invoke(exit_code);

                        break;

                    // These three states all report State.Error. The timer keeps running, so the
                    // event repeats on each tick while the state lasts.
                    case "paused":
                    case "dead":
                    case "restarting":

                        onProcessError?.Invoke(lastDetailsReceivedFromDocker.State.Error);

                        break;
                    // Any other status, such as "created", is ignored, and polling continues.
                    default:



                        break;
                }
            }

        }
        /// <summary>
        /// Follows stdout and stderr line by line. Each non-empty line goes to the first helper
        /// whose keyword it contains, checked in the order WARNING, ERROR, FATAL. For example,
        /// "FATAL ERROR" is logged as an Error because ERROR is tested first, and a line with none
        /// of the keywords becomes Information.
        /// </summary>
        public async Task StreamContainerLogsAsync(CancellationToken cancellationToken)
        {
            var parameters = new ContainerLogsParameters
            {
                Follow = true,
                ShowStdout = true,
                ShowStderr = true
            };

            // The request itself gets no token. Cancellation is seen only in the loop condition,
            // between lines.
            using (var responseStream = await _client.Containers.GetContainerLogsAsync(ContainerID, parameters, default(CancellationToken)))
            using (var reader = new StreamReader(responseStream))
            {
                while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested)
                {
                    var logLine = await reader.ReadLineAsync();
                    if (!string.IsNullOrEmpty(logLine))
                    {
                        if (logLine.Contains("WARNING"))
                        {
                            LogWarning(logLine);
                        }
                        else if (logLine.Contains("ERROR"))
                        {
                            LogError(logLine);
                        }
                        else if (logLine.Contains("FATAL"))
                        {
                            LogFatal(logLine);
                        }
                        else
                        {
                            LogInfo(logLine);
                        }
                    }
                }
            }
        }


        public void WaitForExit()
        {
            // Implementation for Docker containers not needed in this case
        }

        /// <summary>
        /// Async void: callers cannot await it, and they learn of a failed start only through Log.
        /// It starts the container with null parameters.
        /// </summary>
        public async void Run()
        {
            try
            {
                await _client.Containers.StartContainerAsync(ContainerID, null, default(CancellationToken));
            }
            catch (Exception ex)
            {
                // An engine error must not end the station from this async void method.
                LogError(ex.Message);
            }
        }

        public async void Stop()
        {
            try
            {
                await _client.Containers.StopContainerAsync(ContainerID, new ContainerStopParameters(), default(CancellationToken));
                // The token is cancelled only after the stop call succeeds. If that call throws,
                // the log loop keeps its token.
                _logCancellationTokenSource?.Cancel();
            }
            catch (Exception ex)
            {
                // An engine error must not end the station from this async void method.
                LogError(ex.Message);
            }
        }

        /// <summary>
        /// The image must be pulled before CreateContainerAsync can use it. Pull progress goes to
        /// the console, and the new container's ID is stored for all later calls.
        /// </summary>
        public async Task InstallAsync()
        {
            var createImageParameters = new ImagesCreateParameters
            {
                FromImage = _config.ImageName,
                Tag = "latest"
            };

            // A null input stream and a null auth config make this a plain pull from the registry,
            // with no credentials.
            Stream? inputStream = null;
            AuthConfig? authConfig = null;
            IProgress<JSONMessage> progress = new Progress<JSONMessage>((JSONMessage message) =>
            {
                Console.WriteLine($"{message.Progress} - {message.ProgressMessage} {message.Status}");

            });

            await _client.Images.CreateImageAsync(createImageParameters, inputStream, authConfig, progress, default(CancellationToken));




            // Only the image and the configured environment variables are set. Every other
            // container setting keeps its default.
            var createFeedback = new CreateContainerParameters
            {
                Image = _config.ImageName,


                Env = _config.Env,
            };

            var containerResponse = await _client.Containers.CreateContainerAsync(createFeedback, default(CancellationToken));
            ContainerID = containerResponse.ID;
        }

        /// <summary>
        /// Stops the container before removing it, because Docker refuses to remove a running
        /// container unless removal is forced. The timer is disposed last, so if any earlier call
        /// throws, polling goes on.
        /// </summary>
        public async Task UninstallAsync()
        {
            if (!string.IsNullOrEmpty(ContainerID))
            {
                await _client.Containers.StopContainerAsync(ContainerID, new ContainerStopParameters(), default(CancellationToken));
            
                await _client.Containers.RemoveContainerAsync(ContainerID, new ContainerRemoveParameters(), default(CancellationToken));
            }

            await _client.Images.DeleteImageAsync(_config.ImageName, new ImageDeleteParameters(), default(CancellationToken));
            this._statusCheckTimer.Dispose();
        }
        public void LogWarning(string message)
        {
            // The four helpers differ only in the LogFeedbackType they pass. Nothing is sent when
            // Log has no subscribers.
            Log?.Invoke(LogFeedbackType.Warning, message);
        }
        public void LogError(string message)
        {
            Log?.Invoke(LogFeedbackType.Error, message);
        }
        public void LogFatal(string message)
        {
            Log?.Invoke(LogFeedbackType.Fatal, message);
        }
        public void LogInfo(string message)
        {
            Log?.Invoke(LogFeedbackType.Information, message);
        }

    }


}
