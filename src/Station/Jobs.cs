using Coravel.Invocable;
using EvreNia.Assets;
using EvreNia.Cloud;
using Newtonsoft.Json;

namespace EvreNia.Station
{
    // The Coravel jobs that Program registers and schedules.

    /// <summary>
    /// Every minute: publishes the broker's counters.
    /// </summary>
    public class StoreBrokerStats : IInvocable
    {
        public Task Invoke()
        {
            StationRuntime.SendMQTTState();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Every five minutes: writes the broker's counters into the day's stats file.
    /// </summary>
    public class StoreBrokerStatsFile : IInvocable
    {
        public Task Invoke()
        {
            return BrokerStatsAccumulator.UpdateDBAsync();
        }
    }

    /// <summary>
    /// Every three seconds: publishes the assets' info.
    /// </summary>
    public class SendSystemInfo : IInvocable
    {
        public Task Invoke()
        {
            StationRuntime.SendInfoOfAssets();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Every fifteen seconds: runs again each asset whose restart policy asks for it, with its
    /// stored config.
    /// </summary>
    public class ProcessStartCheck : IInvocable
    {
        public async Task Invoke()
        {
            foreach (RunningAsset asset in StationRuntime.Assets.Snapshot().Where(asset => asset.HandleRestartPolicy()))
            {
                string key = asset.AssetSingleKey.ToString();
                try
                {
                    StationRuntime.Assets.RunAsset(key, StationRuntime.GetConfig(key), true);
                    await Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, "AssetRestart", "Asset restarted by its policy", "AssetId: {AssetId}", key);
                }
                catch (Exception ex)
                {
                    await Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, "AssetRestart", ex.Message, "AssetId: {AssetId}", key);
                }
            }
        }
    }

    public class GarbageCollectorCleanup : IInvocable
    {
        public Task Invoke()
        {
            GC.Collect();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Every minute: logs whether the broker is started and how many clients are connected.
    /// </summary>
    public class CheckHealthOfComms : IInvocable
    {
        public async Task Invoke()
        {
            var server = StationRuntime.Broker?.mqttServer;
            bool started = server?.IsStarted == true;
            int clients = started ? (await server.GetClientsAsync()).Count : 0;
            await Logger.LogEventAsync(started ? Logger.Level.Information : Logger.Level.Error, started ? Logger.Outcome.Success : Logger.Outcome.Fail,
                "CheckHealthOfComms", started ? "Broker started" : "Broker not started", "ClientsConnected: {ClientsConnected}", clients);
        }
    }

    /// <summary>
    /// Every fifteen minutes: reports the station to the logged-in cloud account.
    /// </summary>
    public class BlockChainCaptainSparrow : IInvocable
    {
        public async Task Invoke()
        {
            string report = JsonConvert.SerializeObject(new
            {
                Id = StationRuntime.id,
                StationRuntime.Version,
                Assets = StationRuntime.AssetsInfoJson()
            });
            bool sent = CloudController.ProvideSparrowInfo(report, StationRuntime.id.ToString());
            await Logger.LogActionAsync(sent ? Logger.Level.Information : Logger.Level.Warning, sent ? Logger.Outcome.Success : Logger.Outcome.Fail,
                "SparrowReport", sent ? "Station reported to the cloud" : "Station not reported: no cloud login", "StationId: {StationId}", StationRuntime.id);
        }
    }

    /// <summary>
    /// Registered in Program and never scheduled.
    /// </summary>
    public class AntiCaptainSparrow
    {
    }
}
