/*
 * Holds the station's process-wide state in static fields: its id, the broker it publishes
 * through, the locked asset list and the stored config text of each asset. Prepare must run first,
 * since it creates the data folders, makes or reads the station id and only then rebuilds the
 * saved assets, whose constructors take that id. Every Send method goes through Broker?.Publish,
 * so nothing is published until an MqttService has been constructed and has set Broker. User and
 * asset commands change the in-memory state first and then rewrite the whole matching settings
 * file.
 */
using CalrorelAPI;
using Docker.DotNet;
using EvreNia.Assets;
using EvreNia.Requirements;
using EvreNia.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;

namespace EvreNia
{
    /// <summary>
    /// The station's state: its settings files, its id, its users and its assets, and the one path
    /// through which the station publishes on its own broker.
    /// </summary>
    public static class StationRuntime
    {
        /// <summary>
        /// Passed to each asset's Install and sent in the cloud report.
        /// </summary>
        public static string Version;
        public static string CFExecutablePath;
        /// <summary>
        /// The station's id, made on first start and kept in ConfigPathStation.
        /// </summary>
        public static Guid id;
        /// <summary>
        /// Shared by the scheduled jobs and the command handlers, so code that walks it uses
        /// Snapshot rather than enumerating the list itself.
        /// </summary>
        public static AssetList Assets { get; } = new AssetList();
        /// <summary>
        /// Stays null until the MqttService constructor assigns it; until then every publish below
        /// is silently dropped.
        /// </summary>
        public static MqttService Broker { get; set; }

        /// <summary>
        /// Stored JSON config text per asset, saved with the asset list.
        /// </summary>
        private static readonly Dictionary<Guid, string> assetConfigs = new Dictionary<Guid, string>();

        /// <summary>
        /// The paths are worked out on every read, and each Folder call creates its directory if
        /// needed, so reading a path is enough to make the folder exist.
        /// </summary>
        public static string ConfigPathBroker => MQTTServiceStartup.ConfigPathBroker;
        public static string ConfigPathUsers => Path.Combine(Folder("bin"), "Users.kurt");
        public static string ConfigPathStation => Path.Combine(Folder("bin"), "Station.kurt");
        public static string ConfigPathAssets => Path.Combine(Folder("bin"), "Assets.kurt");
        public static string ConfigPathStats => Folder("stats");
        public static string ConfigAssetLocation => Folder("assets");
        public static string LogPath => Folder("log");

        /// <summary>
        /// Directory.CreateDirectory also succeeds for an existing folder; with a base path of
        /// "/data", Folder("bin") gives "/data/bin".
        /// </summary>
        private static string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(MQTTServiceStartup.CFBasePath, name)).FullName;
        }

        /// <summary>
        /// Runs before the settings are read, so the one thing it changes is their root:
        /// "--config-path folder" sets CONFIG_PATH for this process.
        /// </summary>
        public static void ProcessCommand(string[] args)
        {
            // Only the first "--config-path" counts, and a trailing flag with no value is ignored:
            // for { "--config-path" } the index is 0 and the length 1, so nothing is set.
            int index = Array.IndexOf(args, "--config-path");
            if (index >= 0 && index + 1 < args.Length)
            {
                Environment.SetEnvironmentVariable("CONFIG_PATH", args[index + 1]);
            }
        }

        public static void Prepare()
        {
            // Each of these folders is created when it is asked for.
            _ = LogPath + ConfigPathStats + ConfigAssetLocation;
            // On first start the file holds only the new Guid; it is then read back like on any
            // later start, so both cases take the same path.
            if (!File.Exists(ConfigPathStation))
            {
                CreateOrUpdateConfig(Guid.NewGuid(), ConfigPathStation);
            }
            id = ReadConfig<Guid>(ConfigPathStation);
            // Must come after id is set, because each rebuilt asset is given the station id.
            LoadAssets();
        }

        /// <summary>
        /// Settings files use the asset files' AES JSON format without their timestamp wrapper, so
        /// they still read on the next start.
        /// </summary>
        public static void CreateOrUpdateConfig<T>(T config, string path) where T : new()
        {
            AssetArgumentsOperations.WriteToJsonFile(path, config);
        }

        public static T ReadConfig<T>(string path) where T : new()
        {
            return AssetArgumentsOperations.ReadFromJsonFile<T>(path);
        }

        //==============================
        // publishing on the station's broker
        //==============================

        /// <summary>
        /// A command given without its value leaves its reply topic unset: the reply then goes to
        /// the command output topic.
        /// </summary>
        public static void SendCloudCommandResponse(string text, string topic)
        {
            // A null or empty topic sends the reply to the command output topic.
            Broker?.Publish(string.IsNullOrEmpty(topic) ? MqttService.CommandOutputTopic : topic, text);
        }

        public static void SendTracePointData(string text, string topic)
        {
            // Unlike a command reply, an empty topic here has no fallback and is passed on as
            // given.
            Broker?.Publish(topic, text);
        }

        /// <summary>
        /// Named in the C# that the Flux generator writes: publishes the message as JSON.
        /// </summary>
        public static void SendPublishOfTopic(string topic, object message)
        {
            // The message is always serialised, so a string "on" goes out with its quotes, as
            // "\"on\"".
            Broker?.Publish(topic, JsonConvert.SerializeObject(message));
        }

        public static void SendInfoOfAssets()
        {
            Broker?.Publish("$SYS/Calrorel/Assets", AssetsInfoJson());
        }

        /// <summary>
        /// The IAssetInfo view of every asset as JSON: serialised through the interface, so only
        /// its members are written.
        /// </summary>
        public static string AssetsInfoJson()
        {
            // OfType also drops any asset that does not implement IAssetInfo, and this uses
            // System.Text.Json, not the Newtonsoft serialiser used for the saved files.
            return System.Text.Json.JsonSerializer.Serialize(Assets.Snapshot().OfType<IAssetInfo>().ToArray());
        }

        public static void SendMQTTState()
        {
            Broker?.Publish("$SYS/Calrorel/Broker/Stats", BrokerStatsAccumulator.CurrentStats());
        }

        //==============================
        // users
        //==============================

        public static MQTTUser.UserChangeFeedback AddUser(string name, string password, string requestUser)
        {
            // The permission check comes first, so a requester without AllowedSystemConfiguration
            // gets PermissionDenied even for invalid input.
            if (!MayConfigure(requestUser))
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
                return MQTTUser.UserChangeFeedback.UserAddFailed;
            // Names compare exactly and by case, so "Bob" and "bob" are two different users.
            if (FindUser(name) != null)
                return MQTTUser.UserChangeFeedback.UserAlreadyExists;
            // A new user starts with AllowedSystemConfiguration false, so it cannot change users
            // until ChangeSettings grants it.
            MQTTUsers.Users.Add(new MQTTUser { UserName = name, Password = password });
            return SaveUsers(MQTTUser.UserChangeFeedback.Ok, MQTTUser.UserChangeFeedback.UserAddFailed);
        }

        public static MQTTUser.UserChangeFeedback RemoveUser(string name, string requestUser)
        {
            if (!MayConfigure(requestUser))
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            MQTTUser user = FindUser(name);
            if (user == null)
                return MQTTUser.UserChangeFeedback.UserNotFound;
            // A requester may remove itself, after which it no longer passes MayConfigure.
            MQTTUsers.Users.Remove(user);
            return SaveUsers(MQTTUser.UserChangeFeedback.OkRemoved, MQTTUser.UserChangeFeedback.UserRemoveFailed);
        }

        public static MQTTUser.UserChangeFeedback ChangePassword(string name, string password, string requestUser)
        {
            if (!MayConfigure(requestUser))
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            MQTTUser user = FindUser(name);
            if (user == null)
                return MQTTUser.UserChangeFeedback.UserNotFound;
            // The password is checked after the lookup, so an unknown user reports UserNotFound
            // even with an empty password.
            if (string.IsNullOrEmpty(password))
                return MQTTUser.UserChangeFeedback.PasswordChangeFailed;
            user.Password = password;
            return SaveUsers(MQTTUser.UserChangeFeedback.PasswordChangeSuccessful, MQTTUser.UserChangeFeedback.PasswordChangeFailed);
        }

        /// <summary>
        /// settingAndValue is "settingName value", as the help shows; the settings are MQTTUser's
        /// own, and so far that is AllowedSystemConfiguration.
        /// </summary>
        public static MQTTUser.UserChangeFeedback ChangeSettings(string name, string settingAndValue, string requestUser)
        {
            if (!MayConfigure(requestUser))
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            MQTTUser user = FindUser(name);
            if (user == null)
                return MQTTUser.UserChangeFeedback.UserNotFound;
            // With a limit of 2 and trimmed parts, "AllowedSystemConfiguration  true" gives the
            // name and "true"; a null text becomes one empty part and fails the length check.
            string[] parts = (settingAndValue ?? "").Split(' ', 2, StringSplitOptions.TrimEntries);
            // bool.TryParse ignores case, so "True" and "false" are accepted while "1" or "yes"
            // give SettingsChangeFailed.
            if (parts.Length != 2 || parts[0] != nameof(MQTTUser.AllowedSystemConfiguration) || !bool.TryParse(parts[1], out bool allowed))
                return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
            user.AllowedSystemConfiguration = allowed;
            return SaveUsers(MQTTUser.UserChangeFeedback.SettingsChangeSuccessful, MQTTUser.UserChangeFeedback.SettingsChangeFailed);
        }

        private static MQTTUser FindUser(string name)
        {
            return MQTTUsers.Users.FirstOrDefault(user => user.UserName == name);
        }

        private static bool MayConfigure(string requestUser)
        {
            // An unknown or null requester gives null, and null == true is false, so the answer is
            // no.
            return FindUser(requestUser)?.AllowedSystemConfiguration == true;
        }

        /// <summary>
        /// Writes the whole user list; the caller's change is already in MQTTUsers.Users, and it
        /// stays there in memory even when the write throws and the failed value is returned.
        /// </summary>
        private static MQTTUser.UserChangeFeedback SaveUsers(MQTTUser.UserChangeFeedback done, MQTTUser.UserChangeFeedback failed)
        {
            try
            {
                CreateOrUpdateConfig(MQTTUsers.Users, ConfigPathUsers);
                return done;
            }
            catch (Exception)
            {
                return failed;
            }
        }

        //==============================
        // assets
        //==============================

        public static RunningAsset.InstallFeedback InstallAsset(string assetType, string folder, string binaryName, Guid assetKey, string colorImage, string blackImage)
        {
            // Any type other than the two named ones becomes a process asset run from folder and
            // binaryName; the container asset gets a fresh Docker client and the SQL Server
            // settings, with no container id yet.
            RunningAsset asset = assetType switch
            {
                "calrorel_ws_broker" => new PowerUpAsset(assetKey, id, assetType, assetType, colorImage, blackImage),
                "docker_sqlserver" => new RunningDockerAsset(CreateDockerClient(), SqlServerConfig(), assetKey, id, assetType, assetType, null, new List<AssetEvent>(), RebootPolicy.Never, 0, 0),
                _ => new RunningProcessAsset(folder, binaryName, assetKey, id, assetType, assetType, new List<AssetEvent>(), RebootPolicy.Never, 0, 0, colorImage, blackImage)
            };
            // Subscribed before Install so that output written during the install reaches the log.
            asset.Log += LogAssetOutput;
            RunningAsset.InstallFeedback feedback;
            try
            {
                feedback = asset.Install(assetKey.ToString(), Version);
            }
            catch (Exception ex)
            {
                // The log task is not awaited, so the reply returns without waiting for the write.
                Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, "InstallAsset", ex.Message, "AssetType: {AssetType}", assetType);
                return RunningAsset.InstallFeedback.FailedToCreateArtifacts;
            }
            // Whatever feedback Install returned, the asset is added and saved; only a thrown
            // exception keeps it out of the list.
            Assets.Add(asset);
            SaveAssets();
            return feedback;
        }

        public static Instances.UninstallFeedback UninstallAsset(string idOrName, out string assetType)
        {
            assetType = "";
            RunningAsset asset = Assets.Find(idOrName);
            if (asset == null)
                return Instances.UninstallFeedback.FailedToFindAsset;
            // Set before the running check, so the caller can name the type even when the
            // uninstall is refused.
            assetType = asset.AssetType;
            // The power-up asset stands for the broker and is always Running: its own Uninstall decides.
            if (asset.CurrentState == RunningAsset.StatusFeedback.Running && asset is not PowerUpAsset)
                return Instances.UninstallFeedback.FailedBecauseItIsRunning;
            RunningAsset.UninstallFeedback result;
            try
            {
                // RunningDockerAsset.Uninstall is not supported by design: a container goes through
                // UninstallAsync.
                if (asset is RunningDockerAsset container)
                {
                    // Wait blocks this thread, and a failure arrives as an AggregateException,
                    // which the catch below maps to FailedToRemoveArtifacts.
                    container.UninstallAsync().Wait();
                    result = RunningAsset.UninstallFeedback.Success;
                }
                else
                {
                    result = asset.Uninstall(asset.AssetSingleKey);
                }
            }
            catch (Exception ex)
            {
                asset.LogError(ex.Message);
                result = RunningAsset.UninstallFeedback.FailedToRemoveArtifacts;
            }
            // Both of these replies tell the user the asset is gone, so it leaves the list.
            if (result == RunningAsset.UninstallFeedback.Success || result == RunningAsset.UninstallFeedback.FailedToRemoveArtifacts)
            {
                // The asset and its stored config leave together, and the file is rewritten
                // without them.
                Assets.Remove(asset);
                assetConfigs.Remove(asset.AssetSingleKey);
                SaveAssets();
            }
            // Any feedback value not listed here is reported as FailedBecauseItIsRunning.
            return result switch
            {
                RunningAsset.UninstallFeedback.Success => Instances.UninstallFeedback.Ok,
                RunningAsset.UninstallFeedback.FailedToRemoveArtifacts => Instances.UninstallFeedback.FailedToRemoveArtifacts,
                RunningAsset.UninstallFeedback.FailedToRemoveFromList => Instances.UninstallFeedback.FailedToRemoveFromList,
                RunningAsset.UninstallFeedback.FailedToGetAuthorization => Instances.UninstallFeedback.FailedToGetAuthorization,
                _ => Instances.UninstallFeedback.FailedBecauseItIsRunning
            };
        }

        public static string GetConfig(string idOrName)
        {
            RunningAsset asset = Assets.Find(idOrName);
            // An unknown asset and an asset with no stored config both give an empty string.
            return asset != null && assetConfigs.TryGetValue(asset.AssetSingleKey, out string json) ? json : "";
        }

        public static Instances.ConfigFeedback StoreConfig(string idOrName, string json)
        {
            RunningAsset asset = Assets.Find(idOrName);
            if (asset == null)
                return Instances.ConfigFeedback.FailedToFindAsset;
            // The text is stored as given; it is first parsed when RunAsset calls JToken.Parse, so
            // malformed JSON only fails at that point.
            assetConfigs[asset.AssetSingleKey] = json;
            SaveAssets();
            return Instances.ConfigFeedback.Ok;
        }

        public static Instances.ConfigFeedback LoadConfig(string idOrName, out string json)
        {
            // json is empty when the asset is not found, and the asset is looked up a second time
            // for the reply.
            json = GetConfig(idOrName);
            return Assets.Find(idOrName) == null ? Instances.ConfigFeedback.FailedToFindAsset : Instances.ConfigFeedback.Ok;
        }

        /// <summary>
        /// Saves every asset's own JSON fields with its stored config and, for a container, its
        /// container id.
        /// </summary>
        public static void SaveAssets()
        {
            var saved = new List<JObject>();
            foreach (RunningAsset asset in Assets.Snapshot())
            {
                // FromObject writes the asset's public members through Newtonsoft; the stored
                // config and, for a container, its id are added to that object.
                JObject entry = JObject.FromObject(asset);
                entry["StoredConfig"] = assetConfigs.GetValueOrDefault(asset.AssetSingleKey, "");
                if (asset is RunningDockerAsset container)
                {
                    entry["ContainerID"] = container.ContainerID;
                }
                saved.Add(entry);
            }
            // Each call rewrites the whole assets file from the current snapshot.
            CreateOrUpdateConfig(saved, ConfigPathAssets);
        }

        /// <summary>
        /// Rebuilds each saved asset through its constructor, since plain deserialisation does not
        /// set up its process.
        /// </summary>
        private static void LoadAssets()
        {
            // With no saved file, as on first start, the list stays empty.
            if (!File.Exists(ConfigPathAssets))
            {
                return;
            }
            foreach (JObject entry in ReadConfig<List<JObject>>(ConfigPathAssets) ?? new List<JObject>())
            {
                // AssetSingleKey and RestartPolicy are read through the indexer and ToObject, so
                // an entry missing either throws, and with no catch here the entries after it are
                // not loaded.
                Guid key = entry["AssetSingleKey"].ToObject<Guid>();
                string type = entry.Value<string>("AssetType");
                string name = entry.Value<string>("AssetName");
                // A missing history becomes an empty list rather than null.
                var history = entry["EventHistory"]?.ToObject<List<AssetEvent>>() ?? new List<AssetEvent>();
                var policy = entry["RestartPolicy"].ToObject<RebootPolicy>();
                int maxRetries = entry.Value<int>("MaximumRetries");
                int restartCount = entry.Value<int>("RestartCount");
                string color = entry.Value<string>("AssetColorImage");
                string black = entry.Value<string>("AssetBlackImage");
                // The same type switch as InstallAsset, except that the name comes from the saved
                // AssetName instead of the type.
                RunningAsset asset = type switch
                {
                    "calrorel_ws_broker" => new PowerUpAsset(key, id, type, name, color, black),
                    "docker_sqlserver" => new RunningDockerAsset(CreateDockerClient(), SqlServerConfig(), key, id, type, name, entry.Value<string>("ContainerID"), history, policy, maxRetries, restartCount),
                    _ => new RunningProcessAsset(entry.Value<string>("FileDirectory"), entry.Value<string>("FileName"), key, id, type, name, history, policy, maxRetries, restartCount, color, black)
                };
                if (asset is RunningDockerAsset container)
                {
                    container.ContainerID = entry.Value<string>("ContainerID");
                }
                // Restores fields that the constructors do not take.
                asset.ConfigLocation = entry.Value<string>("ConfigLocation");
                asset.CurrentRetries = entry.Value<int>("CurrentRetries");
                asset.Log += LogAssetOutput;
                assetConfigs[key] = entry.Value<string>("StoredConfig") ?? "";
                Assets.Add(asset);
            }
        }

        private static void LogAssetOutput(RunningAsset.LogFeedbackType type, string text, Guid assetKey, string assetName)
        {
            // Error and Fatal count as failures; every other output type is logged as a success.
            var outcome = type is RunningAsset.LogFeedbackType.Error or RunningAsset.LogFeedbackType.Fatal ? Logger.Outcome.Fail : Logger.Outcome.Success;
            // Enum.Parse maps the output type by name, so LogFeedbackType.Error becomes
            // Logger.Level.Error, and a name with no matching level throws ArgumentException.
            Logger.LogEventAsync(Enum.Parse<Logger.Level>(type.ToString()), outcome, "Asset", text, "AssetId: {AssetId}, AssetName: {AssetName}", assetKey, assetName);
        }

        /// <summary>
        /// DOCKER_HOST names the engine, as the docker client has it; Docker's local socket is the
        /// default.
        /// </summary>
        private static DockerClient CreateDockerClient()
        {
            string host = Environment.GetEnvironmentVariable("DOCKER_HOST") ?? "unix:///var/run/docker.sock";
            // A DOCKER_HOST value that is not a valid URI makes the Uri constructor throw here.
            return new DockerClientConfiguration(new Uri(host)).CreateClient();
        }

        /// <summary>
        /// The SQL Server image needs its licence accepted and an administrator password, which
        /// comes from the station's environment (MSSQL_SA_PASSWORD), never from code.
        /// </summary>
        private static DockerConfig SqlServerConfig()
        {
            return new DockerConfig
            {
                ImageName = "mcr.microsoft.com/mssql/server",
                Env = new List<string> { "ACCEPT_EULA=Y", "MSSQL_SA_PASSWORD=" + Environment.GetEnvironmentVariable("MSSQL_SA_PASSWORD") }
            };
        }

        /// <summary>
        /// Unpacks a downloaded asset package into its folder.
        /// </summary>
        public static void UnzipTo(byte[] zip, string folder)
        {
            using var archive = new ZipArchive(new MemoryStream(zip));
            // The true argument overwrites files that already exist in the folder instead of
            // throwing.
            archive.ExtractToDirectory(folder, true);
        }
    }

    /// <summary>
    /// The station's assets; each command finds its asset by id or by name.
    /// </summary>
    public class AssetList : List<RunningAsset>
    {
        /// <summary>
        /// Each member locks on the list instance, so these calls do not interleave with one
        /// another.
        /// </summary>
        public RunningAsset Find(string idOrName)
        {
            lock (this)
            {
                // The id matches regardless of case, so "3F2504E0-..." finds the same asset as its
                // lowercase form, while a name must match exactly.
                return this.FirstOrDefault(asset => asset.AssetSingleKey.ToString().Equals(idOrName, StringComparison.OrdinalIgnoreCase) || asset.AssetName == idOrName);
            }
        }

        /// <summary>
        /// These hide List's own Add and Remove with new, so a call made through a
        /// List&lt;RunningAsset&gt; reference reaches the base method and skips the lock.
        /// </summary>
        public new void Add(RunningAsset asset)
        {
            lock (this)
            {
                base.Add(asset);
            }
        }

        public new void Remove(RunningAsset asset)
        {
            lock (this)
            {
                base.Remove(asset);
            }
        }

        public RunningAsset[] Snapshot()
        {
            lock (this)
            {
                // Returns a copy, so callers can iterate it while other threads add or remove
                // assets.
                return ToArray();
            }
        }

        /// <summary>
        /// Writes the config through the asset and runs it, recording a Start, or a Restart that
        /// counts a retry.
        /// </summary>
        public void RunAsset(string idOrName, string config, bool restart)
        {
            // An unknown asset throws; ProcessStartCheck catches this and logs it as a failed
            // restart.
            RunningAsset asset = Find(idOrName) ?? throw new ArgumentException("Failed to find asset " + idOrName);
            // An asset with no stored config gets an empty string from GetConfig, and JToken.Parse
            // throws on it, so such an asset does not run.
            asset.MakeConfig(JToken.Parse(config), "asset.config");
            asset.Run();
            // The event is recorded only after Run returns, so a Run that throws leaves no Start
            // or Restart in the history.
            asset.AddEvent(restart ? AssetEventType.Restart : AssetEventType.Start);
            if (restart)
            {
                // Only restarts count toward CurrentRetries; a manual start leaves it unchanged.
                asset.CurrentRetries++;
            }
            asset.WasStoppedManually = false;
            StationRuntime.SaveAssets();
        }

        public string StopAsset(string idOrName)
        {
            RunningAsset asset = Find(idOrName);
            if (asset == null)
                return "Failed to find asset " + idOrName + "!";
            try
            {
                // When Stop throws, the message is returned and the file is not saved.
                asset.Stop();
            }
            catch (Exception ex)
            {
                return "Failed to stop asset " + idOrName + ": " + ex.Message;
            }
            StationRuntime.SaveAssets();
            return "Asset " + idOrName + " stopped.";
        }

        public string RunGetHelp(string idOrName)
        {
            return RunOnAsset(idOrName, asset => asset.RunGetHelp());
        }

        public string RunDefaultConfig(string idOrName)
        {
            return RunOnAsset(idOrName, asset => asset.RunDefaultConfig());
        }

        private string RunOnAsset(string idOrName, Func<RunningAsset, string> run)
        {
            RunningAsset asset = Find(idOrName);
            if (asset == null)
                return "Failed to find asset " + idOrName + "!";
            try
            {
                // Any exception from the asset call, including from the save, comes back as the
                // reply text instead of the output.
                string output = run(asset);
                StationRuntime.SaveAssets();
                return output;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public Instances.AssetNameChange ChangeAssetName(string idOrName, string name)
        {
            RunningAsset asset = Find(idOrName);
            if (asset == null)
                return Instances.AssetNameChange.FailedToFindAsset;
            // The other != asset test lets an asset keep its own name, while a name held by
            // another asset gives InvalidName.
            if (string.IsNullOrWhiteSpace(name) || Snapshot().Any(other => other != asset && other.AssetName == name))
                return Instances.AssetNameChange.InvalidName;
            asset.AssetName = name;
            StationRuntime.SaveAssets();
            return Instances.AssetNameChange.Ok;
        }

        public Instances.AssetPolicyChange ChangeAssetPolicy(string idOrName, string policy)
        {
            RunningAsset asset = Find(idOrName);
            if (asset == null)
                return Instances.AssetPolicyChange.FailedToFindAsset;
            // Enum.TryParse also accepts numbers and is case-sensitive by default, so "7" parses
            // even when no policy has that value; IsDefined then rejects it.
            if (!Enum.TryParse(policy, out RebootPolicy rebootPolicy) || !Enum.IsDefined(rebootPolicy))
                return Instances.AssetPolicyChange.InvalidPolicy;
            asset.RestartPolicy = rebootPolicy;
            StationRuntime.SaveAssets();
            return Instances.AssetPolicyChange.Ok;
        }
    }
}
