/*
 * Turns one command line received over the cloud command channel into a single station action and
 * publishes a text reply. Main appends the base topic and the requesting user as extra options,
 * then hands the array to McMaster's CommandLineApplication, which binds the option properties and
 * calls OnExecuteAsync. OnExecuteAsync tests the options in a fixed if/else order, so only the
 * first one present is acted on. It calls StationRuntime, CloudController, the asset API or
 * Logger, and passes the result to a feedback method. That method maps the result to a message,
 * often logs it, and sends it to BaseTopic through StationRuntime.SendCloudCommandResponse.
 */
using McMaster.Extensions.CommandLineUtils;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

// Calrorel Namespaces.
using EvreNia.Station;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using CalrorelAPI.Content;
using CalrorelAPI.Content.Models;
using CalrorelAPI;

namespace EvreNia.Commands
{
    /// <summary>
    /// ExecuteAsync creates one instance per command line. The bound option values stay fixed for
    /// the rest of that run, and every reply method sends to the BaseTopic bound on this same
    /// instance.
    /// </summary>
    public class CLICommands
    {
        /// <summary>
        /// Bool options are false when absent. Help is tested first in OnExecuteAsync, so "-h" wins
        /// over any other option given with it.
        /// </summary>
        [Option("-h|--help")]
        public bool isHelp { get; }
        /// <summary>
        /// Listing runs only when neither help nor login was given, because of the order of the
        /// dispatch chain.
        /// </summary>
        [Option("-l|--list")]
        public bool isList { get; }

        /// <summary>
        /// Single-value options are null when absent, and OnExecuteAsync treats a non-null value as
        /// the request for that command. The value is the account name, and the positional
        /// Argument0 is passed as the password, matching the "-L user password" form shown in
        /// provideHelp.
        /// </summary>
        [Option("-L|--login", CommandOptionType.SingleValue)]
        public string isLogin { get;  }
        /// <summary>
        /// The value is the asset name. Argument0, when present, is an optional dotted version such
        /// as "2.1.0".
        /// </summary>
        [Option("-I|--install", CommandOptionType.SingleValue)]
        public string isInstall { get; }
        /// <summary>
        /// The value is the second argument of the asset API's Install call and the asset name in
        /// the reply. Argument0 is passed as Install's first argument.
        /// </summary>
        [Option("-It|--installWithToken", CommandOptionType.SingleValue)]
        public string isInstallWithToken { get; }
        /// <summary>
        /// The value is the asset id or name given to CloudController.UninstallAsset.
        /// </summary>
        [Option("-U|--uninstall", CommandOptionType.SingleValue)]
        public string isUninstall { get; }
        /// <summary>
        /// The value names the asset removed from the station. Argument0 is forwarded to the asset
        /// API's Remove call.
        /// </summary>
        [Option("-Ut|--uninstallWitToken", CommandOptionType.SingleValue)]
        public string isUninstallWithToken { get; }
        /// <summary>
        /// The value is the asset id or name whose stored config is looked up before the asset is
        /// started.
        /// </summary>
        [Option("-R|--run", CommandOptionType.SingleValue)]
        public string isStart { get; }
        /// <summary>
        /// The value is passed to StopAsset, and the text it returns becomes the reply.
        /// </summary>
        [Option("-S|--stop", CommandOptionType.SingleValue)]
        public string isStop { get; }

        /// <summary>
        /// The value names an asset whose default config is fetched from the asset itself and then
        /// stored over its saved configuration.
        /// </summary>
        [Option("-assetDefaultConfig|--assetDefaultConfig", CommandOptionType.SingleValue)]
        public string isAssetDefaultConfigGather { get; }
        /// <summary>
        /// The value names the asset whose own help text is fetched and relayed.
        /// </summary>
        [Option("-assetHelp|--assetHelp", CommandOptionType.SingleValue)]
        public string isAssetHelp { get; }
        /// <summary>
        /// The value names the asset. Argument0 carries the JSON text to store.
        /// </summary>
        [Option("-assetConfigSave|--assetConfigSave", CommandOptionType.SingleValue)]
        public string isAssetConfigSave { get; }
        /// <summary>
        /// The value names the asset whose stored JSON configuration is sent back in the reply.
        /// </summary>
        [Option("-assetConfigLoad|--assetConfigLoad", CommandOptionType.SingleValue)]
        public string isAssetConfigLoad { get; }
        /// <summary>
        /// The value names the asset. Argument0 carries the policy name.
        /// </summary>
        [Option("-assetPolicySet|--assetPolicySet", CommandOptionType.SingleValue)]
        public string isAssetPolicy { get; }
        /// <summary>
        /// The value names the asset. Argument0 carries the new readable name.
        /// </summary>
        [Option("-assetNameSet|--assetNameSet", CommandOptionType.SingleValue)]
        public string isAssetName { get; }

        /// <summary>
        /// Main appends this option rather than the user typing it. Every reply from this class is
        /// sent to this topic.
        /// </summary>
        [Option("-bt|--bt", CommandOptionType.SingleValue)]
        public string BaseTopic { get; }
        /// <summary>
        /// Main appends this option. It is passed to the user-management calls as the user who made
        /// the request.
        /// </summary>
        [Option("-requestUser|--requestUser", CommandOptionType.SingleValue)]
        public string informedRequestUser { get; }

        //User Settings Commands.
        [Option("-addUser", CommandOptionType.SingleValue)]
        public string isAddUser { get; }

        /// <summary>
        /// The value is the user to remove. The requesting user is passed along with it.
        /// </summary>
        [Option("-removeUser", CommandOptionType.SingleValue)]
        public string isRemoveUser { get; }

        /// <summary>
        /// The value is the user. Argument0 carries the new password.
        /// </summary>
        [Option("-changeUserPassword", CommandOptionType.SingleValue)]
        public string isChangePassword { get; }

        /// <summary>
        /// The value is the user. Argument0 is passed both to ChangeSettings and as the setting
        /// named in the reply.
        /// </summary>
        [Option("-changeUserSettings", CommandOptionType.SingleValue)]
        public string isChangeSettings { get; }

        /// <summary>
        /// This flag republishes state and sends no command reply.
        /// </summary>
        [Option("-updateData", CommandOptionType.NoValue)]
        public bool isUpdateData { get; }

        /// <summary>
        /// The value is a comma-separated list of key=value pairs that processAddTrace parses. An
        /// empty value is not dispatched.
        /// </summary>
        [Option("-addTraceLog", CommandOptionType.SingleValue, Description = "Adds a trace Log point. Format: level=<Level>,expires=<Expiration>,messageContains=<Substring>")]
        public string AddTraceLog { get; }

        /// <summary>
        /// The reply text is whatever Logger.ListTracePoints returns.
        /// </summary>
        [Option("-listTraceLogs", "Lists all active trace points.", CommandOptionType.NoValue)]
        public bool IsListTraces { get; }

        /// <summary>
        /// The value is handed as-is to Logger.RemoveTracePoint, and its returned text is sent
        /// back.
        /// </summary>
        [Option("-removeTraceLog", "Removes a specific trace point by its MQTT topic.", CommandOptionType.SingleValue)]
        public string RemoveTrace { get; }

        /// <summary>
        /// The reply text is whatever Logger.RemoveAllTracePoints returns.
        /// </summary>
        [Option("-removeAllTraceLogs", "Removes all active trace log points.", CommandOptionType.NoValue)]
        public bool IsRemoveAllTraces { get; }
        //enruser settings commands.
        //argument options
        [Argument(0, Description = "The argument zero")]
        public string Argument0 { get; }

        public string[] RemainingArguments { get; }

        /// <summary>
        /// Builds an argument array four slots longer than args, with the routing options at the
        /// end. For example, ["-R","Machine1"] with topic T and user U becomes
        /// ["-R","Machine1","-bt","T","-requestUser","U"].
        /// </summary>
        public static void Main(string[] args, string basetopic, string user)
        {
            // The new array has length args.Length + 4. With two input arguments it has length 6,
            // so the from-end index ^4 below is index 2.
            string[] buildInString = new string[args.Length + 4];
            Array.Copy(args, 0, buildInString, 0, args.Length);
            // Appending these after the user's tokens makes sure BaseTopic and informedRequestUser
            // are always bound, whatever the user typed.
            buildInString[^4] = "-bt";
            buildInString[^3] = basetopic;
            buildInString[^2] = "-requestUser";
            buildInString[^1] = user;
            // ExecuteAsync parses the array, sets the option properties and invokes
            // OnExecuteAsync. GetAwaiter().GetResult() blocks the caller until that finishes and
            // rethrows an exception unwrapped rather than inside an AggregateException.
            CommandLineApplication.ExecuteAsync<CLICommands>(buildInString).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Dispatches the command. The chain is order-sensitive: help, then login, then list, then
        /// the asset, user, data and trace commands, and only the first match runs. If no option
        /// matches, nothing happens and no reply is sent.
        /// </summary>
        private async Task OnExecuteAsync()
        {
            Task<bool> task;
            // Help returns at once, so combining "-h" with any other option only produces the help
            // text.
            if (isHelp)
            {
                provideHelp();
                return;
            }
            else if (isLogin != null)
            {
                //init the controller
                EvreNia.Cloud.CloudController.Init("https://your-project.firebaseio.com/", "YOUR_FIREBASE_WEB_API_KEY", "your-project.appspot.com");
                // The -L value and Argument0 go to CloudController.AuthAtFirebase, and its enum
                // result drives the reply in ProvideLoginResult.
                EvreNia.Cloud.CloudController.AuthFirebaseFeedback feedback = EvreNia.Cloud.CloudController.AuthAtFirebase(isLogin, Argument0, false);
                ProvideLoginResult(feedback);
            }
            else if (isList)
            {
                // PrepareAssetList returns only a permission result. The actual entries are read
                // afterwards from the static CloudController.AssetsOfAccount inside
                // provideAssetResult.
                provideAssetResult(EvreNia.Cloud.CloudController.PrepareAssetList());
            }
            else
            {
                if (isInstall != null)
                {
                    // install asset on instances
                    string version = "1_0_0";
                    // Without a positional argument the version stays at "1_0_0".
                    if (Argument0 != null)
                    {
                        // Dots become underscores before the cloud call, so "2.1.0" is sent as
                        // "2_1_0".
                        version = Argument0.Replace(".", "_");
                    }
                    // InstallAsset returns a string that serves both as the new id and, when it is
                    // not an id, as the result of a failed install.
                    string id = EvreNia.Cloud.CloudController.InstallAsset(isInstall, version);
                    // Underscores are turned back into dots only for the reply, so "2_1_0" is
                    // shown as "2.1.0".
                    version = version.Replace("_", ".");
                    // Success is judged solely by whether Helpers.IsGuid accepts the returned
                    // string. Any other string counts as failure but is still shown as the id in
                    // the reply.
                    if (Helpers.Helpers.IsGuid(id))
                    {
                        provideAssetInstallationResult(id, isInstall, version, true);
                    }
                    else
                    {
                        provideAssetInstallationResult(id, isInstall, version, false);
                    }
                }
                else if (isInstallWithToken != null)
                {
                    // In this branch the reply always states "1.0.0", because Argument0 is used as
                    // Install's first argument rather than as a version.
                    string version = "1.0.0";
                    CalrorelAPI.Content.Asset assetApi = new CalrorelAPI.Content.Asset();
                    try
                    {
                        // Wait() blocks until the install task completes. A fault in the task
                        // surfaces here as an exception and is caught below.
                        assetApi.Install(Argument0, isInstallWithToken, SystemDetector.GetOperatingSystemAsset(), StationRuntime.ConfigAssetLocation, StationRuntime.id.ToString()).Wait();
                        // A null InstallResult is treated as failure and reported with an empty
                        // id.
                        if (assetApi.InstallResult != null)
                        {
                            // The GUID is read before AssetInstalled is checked, so both the
                            // success reply and the failure reply carry it.
                            Guid id = assetApi.AssetData.AssetGuid;
                            if (assetApi.InstallResult.AssetInstalled)
                            {
                                // Both images are converted to base64 strings because
                                // StationRuntime.InstallAsset takes them in that form.
                                string blackBase64 = Convert.ToBase64String(assetApi.InstallResult.BlackImage.ToArray());
                                string colorBase64 = Convert.ToBase64String(assetApi.InstallResult.ColorImage.ToArray());
                                // install the asset at the controller
                                StationRuntime.InstallAsset(isInstallWithToken, assetApi.AssetData.FullAssetPath, assetApi.InstallResult.BinaryName, assetApi.AssetData.AssetGuid, colorBase64, blackBase64);
                                // The success reply is sent only after the asset has been
                                // registered locally with StationRuntime.InstallAsset.
                                provideAssetInstallationResult(id.ToString(), isInstallWithToken, version, true);
                            }
                            else
                            {
                                provideAssetInstallationResult(id.ToString(), isInstallWithToken, version, false);
                            }
                        }
                        else
                        {
                            provideAssetInstallationResult("", isInstallWithToken, version, false);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception, whether from the remote install or the local
                        // registration, ends in the same failure reply with an empty id. The
                        // exception itself is neither logged nor sent.
                        provideAssetInstallationResult("", isInstallWithToken, version, false);
                    }
                }
                else if (isUninstall != null)
                {
                    // UninstallAsset fills assetType through the out parameter, and the reply uses
                    // it to name the asset.
                    Instances.UninstallFeedback feedback = EvreNia.Cloud.CloudController.UninstallAsset(isUninstall, out string assetType);
                    ProvideAssetUninstallationResult(isUninstall, assetType, feedback);
                }
                else if (isUninstallWithToken != null)
                {
                    CalrorelAPI.Content.Asset assetApi = new CalrorelAPI.Content.Asset();
                    // The asset is removed locally first. The remote Remove call is made only when
                    // that step returns Ok.
                    Instances.UninstallFeedback feedback = StationRuntime.UninstallAsset(isUninstallWithToken, out string assetType);
                    if (feedback == Instances.UninstallFeedback.Ok)
                    {
                        task = assetApi.Remove(Argument0, assetType, StationRuntime.id.ToString());
                        // Waits at most 20000 ms before reading the task's result.
                        task.Wait(20000);
                        if (task.Result)
                        {
                            feedback = Instances.UninstallFeedback.Ok;
                        }
                        else
                        {
                            // A false result from the remote removal becomes ContactSupport. Its
                            // reply says the asset was removed but the cloud step failed.
                            feedback = Instances.UninstallFeedback.ContactSupport;
                        }

                    }
                    // Local failures skip the remote call and are reported directly with their own
                    // feedback value.
                    ProvideAssetUninstallationResult(isUninstallWithToken, assetType, feedback);
                }
                else if (isStart != null)
                {
                    string answer;
                    string methodName = "RunAsset";
                    // An empty string from GetConfig means either the asset id is unknown or no
                    // config is stored. Both cases get the same reply.
                    string config = StationRuntime.GetConfig(isStart);
                    if (config.Equals(""))
                    {
                        answer = "Could not find asset config or asset to run id is wrong!";
                        StationRuntime.SendCloudCommandResponse(answer, BaseTopic);
                        // The logging call is not awaited, so the reply above may go out before
                        // the log entry is written.
                        Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Fail, methodName, answer, "AssetId= {AssetId}", isStart);
                    }
                    else
                    {
                        try
                        {
                            // Any exception thrown while starting the asset is caught, and its
                            // message is put into the reply instead of ending the command.
                            StationRuntime.Assets.RunAsset(isStart, config, false);
                            answer = $"Asset was successfully started";
                            Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, methodName, answer, "Asset was successfully started");
                        }
                        catch (Exception e)
                        {
                            answer = $"Failed to start the asset. Reason: " + e.Message;
                            Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, methodName, answer, "Failed to start the asset. Reason: {Reason}", e.Message);
                        }
                        // This single send covers both the success path and the failure path of
                        // the try block.
                        StationRuntime.SendCloudCommandResponse(answer, BaseTopic);
                    }

                }
                else if (isStop != null)
                {
                    // StopAsset returns the reply text itself, so there is no separate feedback
                    // mapping for stopping.
                    string feedback = StationRuntime.Assets.StopAsset(isStop);
                    StationRuntime.SendCloudCommandResponse(feedback, BaseTopic);
                }
                //================================
                //assets specific config commands
                //================================
                else if (isAssetHelp != null)
                {
                    string feedback = StationRuntime.Assets.RunGetHelp(isAssetHelp);
                    // The asset's help text is prefixed and sent without logging.
                    provideAssetHelp(feedback);
                }
                else if (isAssetConfigSave != null)
                {
                    // Argument0 is passed unchanged as the JSON to store, even when it is null
                    // because no second token was given.
                    var feedback = StationRuntime.StoreConfig(isAssetConfigSave, Argument0);
                    ProvideAssetConfig(feedback, isAssetConfigSave);
                }
                else if (isAssetConfigLoad != null)
                {
                    // jsonConfig is used in the reply only when the feedback is Ok.
                    Instances.ConfigFeedback feedback = StationRuntime.LoadConfig(isAssetConfigLoad, out string jsonConfig);
                    ProvideAssetConfigLoad(feedback, isAssetConfigLoad, jsonConfig);
                }
                else if (isAssetDefaultConfigGather != null)
                {
                    // The asset is asked for its default config, which is then stored through the
                    // same StoreConfig call as a normal save, so the reply has the same form.
                    string newDefaultConfig = StationRuntime.Assets.RunDefaultConfig(isAssetDefaultConfigGather);
                    var feedback = StationRuntime.StoreConfig(isAssetDefaultConfigGather, newDefaultConfig);
                    ProvideAssetConfig(feedback, isAssetDefaultConfigGather);
                }
                else if (isAssetName != null)
                {
                    Instances.AssetNameChange nameChange = StationRuntime.Assets.ChangeAssetName(isAssetName, Argument0);
                    // Argument0 is passed as the requested name so the reply can quote it.
                    provideAssetNameChangeFeedback(nameChange, isAssetName, Argument0);
                }
                else if (isAssetPolicy != null)
                {
                    // The policy text is handed to ChangeAssetPolicy unparsed. Judging whether the
                    // policy is valid is left to that call, which reports InvalidPolicy.
                    Instances.AssetPolicyChange policyChange = StationRuntime.Assets.ChangeAssetPolicy(isAssetPolicy, Argument0);
                    provideAssetPolicyChangeFeedback(policyChange, isAssetPolicy);
                }
                ////assets specific config command end.
                else if (isAddUser != null)
                {
                    EvreNia.Requirements.MQTTUser.UserChangeFeedback feedback = StationRuntime.AddUser(isAddUser, Argument0, informedRequestUser);
                    // The setting argument is empty because only the settings-change reply names a
                    // setting.
                    ProvideUserChangeFeedback(feedback, isAddUser, "");
                }
                else if (isRemoveUser != null)
                {
                    EvreNia.Requirements.MQTTUser.UserChangeFeedback feedback = StationRuntime.RemoveUser(isRemoveUser, informedRequestUser);
                    ProvideUserChangeFeedback(feedback, isRemoveUser, "");
                }
                else if (isChangePassword != null)
                {
                    EvreNia.Requirements.MQTTUser.UserChangeFeedback feedback = StationRuntime.ChangePassword(isChangePassword, Argument0, informedRequestUser);
                    ProvideUserChangeFeedback(feedback, isChangePassword, "");
                }
                else if (isChangeSettings != null)
                {
                    EvreNia.Requirements.MQTTUser.UserChangeFeedback feedback = StationRuntime.ChangeSettings(isChangeSettings, Argument0, informedRequestUser);
                    // Argument0 is passed both to ChangeSettings and as the setting quoted in the
                    // reply text.
                    ProvideUserChangeFeedback(feedback, isChangeSettings, Argument0);
                }
                else if (isUpdateData)
                {
                    // Asset info is published first and MQTT state second. No command reply
                    // follows.
                    StationRuntime.SendInfoOfAssets();
                    StationRuntime.SendMQTTState();
                }
                // Adding a log trace point
                else if (!string.IsNullOrEmpty(AddTraceLog))
                {
                    // The caller already checked for an empty value, so processAddTrace receives a
                    // non-empty spec from this path.
                    processAddTrace();
                }
                else if (IsListTraces)
                {
                    // Trace listing, removal and remove-all each send back the text that Logger
                    // returns, with no extra mapping.
                    var feedback = Logger.ListTracePoints();
                    StationRuntime.SendCloudCommandResponse(feedback, BaseTopic);
                }
                // Removing a log trace point
                else if (!string.IsNullOrEmpty(RemoveTrace))
                {
                    var feedback = Logger.RemoveTracePoint(RemoveTrace);
                    StationRuntime.SendCloudCommandResponse(feedback, BaseTopic);
                }
                else if (IsRemoveAllTraces)
                {
                    var feedback = Logger.RemoveAllTracePoints();
                    StationRuntime.SendCloudCommandResponse(feedback, BaseTopic);
                }
            }
        }

        /// <summary>
        /// Parses a spec such as "level=Warning,lifetime=60,messageContains=timeout" into a
        /// TracePoint and registers it with Logger. Defaults are used for anything left unset: no
        /// level filter, an expiry 1000 s from now, an empty topic and the CompactJson format. Each
        /// matching condition collected from the spec must hold for a log entry to match.
        /// </summary>
        private void processAddTrace()
        {
            // This guard replies and returns instead of registering a trace point that has no
            // conditions.
            if (string.IsNullOrEmpty(AddTraceLog))
            {
                var feedback = "AddTrace command is empty or null. The command was not executed due to a lack of input.";
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ProcessAddTrace", "AddTrace command is empty or null.", "The command was not executed due to a lack of input.");
                StationRuntime.SendCloudCommandResponse(feedback, BaseTopic);
                return;
            }

            try
            {
                // Because pairs are split on every comma and on every "=", a value cannot itself
                // contain either character.
                string[] conditionPairs = AddTraceLog.Split(",");
                var matchConditions = new List<Func<LogContext, bool>>();
                string topicMatcher = "";
                Serilog.Events.LogEventLevel? logLevel = null;
                // The expiry is computed once here, so a spec without a lifetime expires 1000
                // seconds after parsing.
                DateTime expiryTime = DateTime.UtcNow.AddSeconds(1000);
                var format = TracePoint.LogFormat.CompactJson; // Default to CompactJson

                foreach (string conditionPair in conditionPairs)
                {
                    // A pair such as "a=b=c" splits into three parts and is rejected below.
                    string[] parts = conditionPair.Split("=");

                    // A malformed pair gets its own warning reply and is skipped while the loop
                    // goes on, so the remaining valid pairs still produce a trace point. One
                    // command can therefore yield several replies.
                    if (parts.Length != 2)
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ProcessAddTrace", "Invalid parameter format: '" + conditionPair + "'", "Each parameter should be in the key=value format.");
                        StationRuntime.SendCloudCommandResponse("Invalid parameter format: '" + conditionPair + "'. Each parameter should be in the key=value format.😩", BaseTopic);
                        continue;
                    }

                    // The key is lower-cased, so "Level", "LEVEL" and "level" all match. The value
                    // is trimmed but keeps its case.
                    string key = parts[0].Trim().ToLower();
                    string value = parts[1].Trim();

                    switch (key)
                    {
                        case "topic":
                            // If "topic" appears more than once, the last value wins.
                            topicMatcher = value;
                            break;
                        case "level":
                            // The parse ignores case, and Enum.TryParse also accepts numeric text
                            // such as "3". Text that does not parse leaves logLevel null, which
                            // means no level filter.
                            if (Enum.TryParse(value, true, out Serilog.Events.LogEventLevel parsedLogLevel))
                            {
                                logLevel = parsedLogLevel;
                            }
                            break;
                        case "lifetime":
                            // A lifetime that is not an integer is ignored and the 1000 s default
                            // stays. A negative value such as -5 gives an expiry already in the
                            // past.
                            if (int.TryParse(value, out int lifetimeSeconds))
                            {
                                expiryTime = DateTime.UtcNow.AddSeconds(lifetimeSeconds);
                            }
                            break;
                        case "messagecontains":
                            // string.Contains here is ordinal and case-sensitive. Because value is
                            // declared inside the loop, each lambda captures the value from its
                            // own iteration.
                            matchConditions.Add(context => context.Message.Contains(value));
                            break;
                        case "format":
                            if (Enum.TryParse(value, true, out TracePoint.LogFormat parsedFormat))
                            {
                                format = parsedFormat;
                            }
                            break;
                        default:
                            // For any other key the key name is dropped and only the value is
                            // tested against every argument's ToString. For example,
                            // "machine=Press1" matches an entry whose arguments include "Press1".
                            matchConditions.Add(context => context.Args.Any(arg => arg.ToString().Contains(value)));
                            break;
                    }
                }

                // MatchCondition checks the level for equality only when a level was given, then
                // requires all collected conditions. With an empty list, All returns true, so a
                // spec containing only "lifetime=60" matches every entry.
                var tracePoint = new TracePoint
                {
                    LogLevel = logLevel ?? Serilog.Events.LogEventLevel.Information,
                    ExpiryUtc = expiryTime,
                    MqttTopic = topicMatcher,
                    Format = format,
                    MatchCondition = context =>
                        (!logLevel.HasValue || context.Level == logLevel) &&
                        matchConditions.All(condition => condition(context))
                };

                // topicMatcher can be empty when the spec had no topic key, and the reply then
                // ends with just the emoji.
                var feedback = "Added Log trace point for " + topicMatcher + "🔭";
                // The trace point is registered before the confirmation is sent, so the reply is
                // never sent for a point that failed to register.
                Logger.AddTracePoint(tracePoint);
                StationRuntime.SendCloudCommandResponse(feedback, BaseTopic);
            }
            catch (Exception ex)
            {
                // Any exception thrown while building or registering the trace point is reported
                // both to the log and to BaseTopic.
                var feedback = "An error occurred while processing the AddTrace command. Exception: " + ex.Message + "💔";
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ProcessAddTrace", "An error occurred while processing the AddTrace command.", "Exception: " + ex.Message);
                StationRuntime.SendCloudCommandResponse(feedback, BaseTopic);
            }
        }


        //==============================
        //feedback/help implementations
        //==============================

        private async void provideAssetPolicyChangeFeedback(Instances.AssetPolicyChange feedback, string guid)
        {
            // A feedback value that no case handles leaves the answer empty, and that empty string
            // is still sent.
            string answer = "";
            switch (feedback)
            {
                case Instances.AssetPolicyChange.Ok:
                    answer = $"Policy Reboot changed for asset " + guid + "!";
                    break;
                case Instances.AssetPolicyChange.InvalidPolicy:
                    answer = $"Invalid policy Reboot for asset " + guid + "!";
                    break;
                case Instances.AssetPolicyChange.FailedToFindAsset:
                    answer = $"Failed to find asset " + guid + "!";
                    break;
            }
            StationRuntime.SendCloudCommandResponse(answer, BaseTopic);
        }
        private async void provideAssetNameChangeFeedback(Instances.AssetNameChange feedback, string guid, string name)
        {
            // Builds the rename reply. Name and guid come straight from the command line. An
            // unhandled value sends an empty answer.
            string answer = "";
            switch (feedback)
            {
                case Instances.AssetNameChange.Ok:
                    answer = $"Name {name} changed for asset {guid}!";
                    break;
                case Instances.AssetNameChange.InvalidName:
                    answer = $"Invalid Name {name} for asset {guid} check if it doesn't exist!";
                    break;
                case Instances.AssetNameChange.FailedToFindAsset:
                    answer = $"Failed to find asset " + guid + "!";
                    break;
            }
            StationRuntime.SendCloudCommandResponse(answer, BaseTopic);
        }
        private async void ProvideUserChangeFeedback(EvreNia.Requirements.MQTTUser.UserChangeFeedback feedback, string user, string setting)
        {
            // Sorts user-change results into three groups with log levels Information, Warning and
            // Error. Values outside all three groups leave the response empty and isSuccessful
            // true.
            Logger.Level level = Logger.Level.Information;
            bool isSuccessful = true;
            string response = "";
            switch (feedback)
            {
                case EvreNia.Requirements.MQTTUser.UserChangeFeedback.Ok:
                case EvreNia.Requirements.MQTTUser.UserChangeFeedback.OkRemoved:
                case EvreNia.Requirements.MQTTUser.UserChangeFeedback.PasswordChangeSuccessful:
                case EvreNia.Requirements.MQTTUser.UserChangeFeedback.SettingsChangeSuccessful:
                    // The inner switch picks the exact text inside the group. Its discard arm
                    // keeps the current empty response.
                    response = feedback switch
                    {
                        EvreNia.Requirements.MQTTUser.UserChangeFeedback.OkRemoved => $"User {user} removed successfully!😊",
                        EvreNia.Requirements.MQTTUser.UserChangeFeedback.Ok => $"User {user} added successfully!😊",
                        EvreNia.Requirements.MQTTUser.UserChangeFeedback.PasswordChangeSuccessful => $"Password for user {user} changed successfully!🥳",
                        EvreNia.Requirements.MQTTUser.UserChangeFeedback.SettingsChangeSuccessful => $"Setting {setting} for user {user} changed successfully!🎉",
                        _ => response
                    };
                    level = Logger.Level.Information;
                    break;

                case EvreNia.Requirements.MQTTUser.UserChangeFeedback.UserAlreadyExists:
                case EvreNia.Requirements.MQTTUser.UserChangeFeedback.UserNotFound:
                case EvreNia.Requirements.MQTTUser.UserChangeFeedback.PermissionDenied:
                    response = feedback switch
                    {
                        EvreNia.Requirements.MQTTUser.UserChangeFeedback.UserAlreadyExists => $"User {user} already exists!😑",
                        EvreNia.Requirements.MQTTUser.UserChangeFeedback.UserNotFound => $"User {user} not found!😶",
                        EvreNia.Requirements.MQTTUser.UserChangeFeedback.PermissionDenied => $"Access denied: Insufficient permissions to modify settings for {user}.⛔",
                        _ => response
                    };
                    // Results in this group come from the request itself, such as an existing
                    // user, a missing user or a denied permission, so they are logged at Warning.
                    level = Logger.Level.Warning;
                    isSuccessful = false;
                    break;

                case EvreNia.Requirements.MQTTUser.UserChangeFeedback.UserAddFailed:
                case EvreNia.Requirements.MQTTUser.UserChangeFeedback.UserRemoveFailed:
                case EvreNia.Requirements.MQTTUser.UserChangeFeedback.PasswordChangeFailed:
                case EvreNia.Requirements.MQTTUser.UserChangeFeedback.SettingsChangeFailed:
                    response = feedback switch
                    {
                        EvreNia.Requirements.MQTTUser.UserChangeFeedback.UserAddFailed => $"Failed to add user {user} please verify if a password was provided and an username!😱",
                        EvreNia.Requirements.MQTTUser.UserChangeFeedback.UserRemoveFailed => $"Failed to remove user {user}!🤔",
                        EvreNia.Requirements.MQTTUser.UserChangeFeedback.PasswordChangeFailed => $"Failed to change password for user {user} check if password is not empty!😓",
                        EvreNia.Requirements.MQTTUser.UserChangeFeedback.SettingsChangeFailed => $"Failed to change setting {setting} for user {user}!🙁",
                        _ => response
                    };
                    // Failed operations are logged at Error.
                    level = Logger.Level.Error;
                    isSuccessful = false;
                    break;
            }
            // Log and send always happen together, in this order. Because LogCommandResultAsync is
            // async void, the log write may finish after the reply has gone out.
            LogCommandResultAsync(isSuccessful, "UserChange", response, level);
            StationRuntime.SendCloudCommandResponse(response, BaseTopic);
        }
        /// <summary>
        /// Writes one structured log entry for a finished command. A successful result is always
        /// logged at Information, and failureLevel is used only when the command failed.
        /// </summary>
        public async void LogCommandResultAsync(bool successful, string operationName, string description, Logger.Level failureLevel = Logger.Level.Error)
        {
            var outcome = successful ? Logger.Outcome.Success : Logger.Outcome.Fail;
            var level = successful ? Logger.Level.Information : failureLevel;
            string template = "Command: {OperationName}, Outcome: {Outcome}, Description: {Description}";

            // The template's three placeholders are filled, in order, with operationName, the
            // outcome name and description. operationName and description are also passed as
            // separate arguments.
            await Logger.LogActionAsync(level, outcome, operationName, description, template, operationName, outcome.ToString(), description);
        }
        /// <summary>
        /// Maps each uninstall result to a message. The method starts as success at Information,
        /// and every non-Ok case downgrades to Warning, except ContactSupport, which is logged at
        /// Error. An unhandled value is logged as success with an empty answer.
        /// </summary>
        private async void ProvideAssetUninstallationResult(string id, string asset, Instances.UninstallFeedback success)
        {
            Logger.Level level = Logger.Level.Information;
            bool isSuccessful = true; // Assuming the operation is successful by default
            string answer = "";
            switch (success)
            {
                case Instances.UninstallFeedback.Ok:
                    answer = $"Your {asset} was successfully uninstalled. It had the ID: {id}. Your asset has been returned to your account ☺";
                    break;
                case Instances.UninstallFeedback.FailedToFindAsset:
                    answer = $"Your {asset} could not be uninstalled. We couldn't find an asset with the ID: {id} 😔";
                    level = Logger.Level.Warning;
                    isSuccessful = false;
                    break;
                case Instances.UninstallFeedback.NoChangesCantContactCloud:
                    answer = $"Your {asset} could not be uninstalled. Either no login done our we're having trouble connecting to the Calrorel Cloud 😣";
                    level = Logger.Level.Warning;
                    isSuccessful = false;
                    break;
                case Instances.UninstallFeedback.FailedToRemoveArtifacts:
                    answer = $"Your {asset} was uninstalled, but we couldn't remove all associated files or data. Please check manually 😓";
                    level = Logger.Level.Warning;
                    isSuccessful = false;
                    break;
                case Instances.UninstallFeedback.FailedToRemoveFromList:
                    answer = $"Your {asset} was uninstalled, but we faced issues updating our internal asset list. Please contact support 🤔";
                    level = Logger.Level.Warning;
                    isSuccessful = false;
                    break;
                case Instances.UninstallFeedback.FailedToGetAuthorization:
                    answer = $"Your {asset} could not be uninstalled due to insufficient permissions or authorization issues 😡";
                    level = Logger.Level.Warning;
                    isSuccessful = false;
                    break;
                case Instances.UninstallFeedback.FailedBecauseItIsRunning:
                    answer = $"Your {asset} could not be uninstalled because it's currently running. Please stop the asset and try again 😤";
                    level = Logger.Level.Warning;
                    isSuccessful = false;
                    break;
                case Instances.UninstallFeedback.ContactSupport:
                    // ContactSupport is produced when the local removal succeeded but the remote
                    // removal did not.
                    answer = $"Your {asset} was removed something happen in our cloud system! Please go to the community and support channel!🙇\u200D♂\uFE0F";
                    level = Logger.Level.Error;
                    isSuccessful = false;
                    break;
            }
            LogCommandResultAsync(isSuccessful, "AssetUninstallation", answer, level);
            StationRuntime.SendCloudCommandResponse(answer, BaseTopic);
        }

        /// <summary>
        /// Sends the install reply without logging. The id can be empty when the install failed
        /// before an id was known.
        /// </summary>
        private async void provideAssetInstallationResult(string id, string asset, string version, bool sucess)
        {
            // feedback
            string answer = "";
            if (sucess)
            {
                answer = $"Your {asset} was installed with version {version} with the {id}. Let the magic begin! 🧙\u200D";
            }
            else
            {
                answer = $"You weren't able to install {asset} with version {version} .😓  500 Unavailable - check your account quantity or contact our support@vendor.example or go to our discord channel";
            }
            StationRuntime.SendCloudCommandResponse(answer, BaseTopic);
        }

        /// <summary>
        /// Builds the asset list reply. For Granted it walks CloudController.AssetsOfAccount, and
        /// for each entry it reads "used" and "quantity" from the models.full node of that entry's
        /// JSON.
        /// </summary>
        private async void provideAssetResult(EvreNia.Cloud.CloudController.PermissionFirebaseFeedback result)
        {
            string answer = "";
            switch (result)
            {
                case EvreNia.Cloud.CloudController.PermissionFirebaseFeedback.Granted:
                    answer = "List has followed:";
                    foreach (Firebase.Database.FirebaseObject<object> asset in EvreNia.Cloud.CloudController.AssetsOfAccount)
                    {
                        // The entry's object is turned into text and parsed again so its fields
                        // can be read through JObject paths.
                        JObject jsonmodels = JObject.Parse(asset.Object.ToString());
                        int quantity = jsonmodels.SelectToken("models.full").Value<int>("quantity");
                        int used = jsonmodels.SelectToken("models.full").Value<int>("used");
                        // Each asset adds a new line to the answer. For an entry keyed "Machine"
                        // with used 2 and quantity 5, the text "Machine you have 2/5" is added.
                        answer = $"{answer} {Environment.NewLine} {asset.Key} you have {used}/{quantity}";
                    }
                    break;
                case EvreNia.Cloud.CloudController.PermissionFirebaseFeedback.NotAllowed:
                    answer = "You were kicked and not allowed in this region. 🦿 401 Error - you don't have permission to List Assets for this Account, request your admin for this.";
                    break;
                case EvreNia.Cloud.CloudController.PermissionFirebaseFeedback.NotConnected:
                    answer = "Session ended please Login again. ☹";
                    break;
            }
            StationRuntime.SendCloudCommandResponse(answer, BaseTopic);
        }

        /// <summary>
        /// Maps the login result to a reply and a log level. A failed password is logged at Error,
        /// and a malformed e-mail at Warning.
        /// </summary>
        private async void ProvideLoginResult(EvreNia.Cloud.CloudController.AuthFirebaseFeedback result)
        {
            Logger.Level level = Logger.Level.Information;  // Default log level
            bool isSuccessful = true;  // By default, consider the operation successful
            string response = "";
            switch (result)
            {
                case EvreNia.Cloud.CloudController.AuthFirebaseFeedback.NotAValidEmail:
                    response = "Not a valid e-mail provided . ex: -L myemail@vendor.example myhiddenpassword 😐";
                    level = Logger.Level.Warning;
                    isSuccessful = false;
                    break;
                case EvreNia.Cloud.CloudController.AuthFirebaseFeedback.LoginFailed:
                    response = "EvreNia Boss told me your password is not valid! 😭";
                    level = Logger.Level.Error;
                    isSuccessful = false;
                    break;
                case EvreNia.Cloud.CloudController.AuthFirebaseFeedback.OkWithReconnect:
                // A plain login and a login that reconnected get the same reply, which shows the
                // account name read from CloudController after authentication.
                case EvreNia.Cloud.CloudController.AuthFirebaseFeedback.Ok:
                    response = "Login Done! 👍 Current account selected is " + EvreNia.Cloud.CloudController.GetNameOfCurrentLoggedAccount();
                    break;
            }
            // A result not covered by the switch leaves the response empty and is logged as a
            // success.
            LogCommandResultAsync(isSuccessful, "LoginAttempt", response, level);
            StationRuntime.SendCloudCommandResponse(response, BaseTopic);
        }

        /// <summary>
        /// Sends a fixed help text. It only describes commands; the options themselves are declared
        /// by the attributes on the properties, so changing one does not change the other.
        /// </summary>
        private async void provideHelp()
        {
            StationRuntime.SendCloudCommandResponse(
                    "Options:" + Environment.NewLine + "-L| --login <amazingUser> <lamePassword>" +
                    "   Logins to the cloud using the lamePassword for the amazingUser" + Environment.NewLine +
                    "-l| --list  List all apps if logged in" + Environment.NewLine +
                    "-h| --help  Show help information." + Environment.NewLine +
                    "-I| --install <theAssetName>  " +
                    "Installs the asset. Use the -L command to login and the -l to list and select the asset you need to install." + Environment.NewLine +
                    "-U| --uninstall <theAssetGuid|AssetName>  " +
                    "Uninstalls the asset. Use the -L command to login and check in the Assets topic for the ID or name of the asset. For example: -U DEADBEEF-CAFE-BABE-BEEF-0123456789AB or -U Machine1" + Environment.NewLine +
                    "-assetHelp <theAssetGuid|AssetName>  " +
                    "Each asset has its own help. After installation, it provides feedback on how to configure the asset by command and the JSON config. (subscribe to the $SYS/Calrorel/Cloud/Command/Output)" + Environment.NewLine +

                    "-assetDefaultConfig <theAssetGuid|AssetName> ⚠ Resets the configuration to the default config of the asset. For example: -assetDefaultConfig DEADBEEF-CAFE-BABE-BEEF-0123456789AB or -assetDefaultConfig Machine1" + Environment.NewLine +
                    "-assetConfigLoad <theAssetGuid|AssetName>  " +
                    "Shows the stored configuration of the asset in JSON (subscribe to the $SYS/Calrorel/Cloud/Command/Output)" + Environment.NewLine +
                    "-assetConfigSave <theAssetGuid|AssetName> <json>  " +
                    "Run first assetHelp to get a JSON, change the JSON and provide the correct ID or name of the asset container and the JSON configuration. EX: -assetConfigSave Machine1 {'myjsonelement': 42}" + Environment.NewLine +
                    "-R <theAssetGuid|AssetName>  " +
                    "Runs the asset. Please verify the state in the assets topic. For example: -R DEADBEEF-CAFE-BABE-BEEF-0123456789AB or -R Machine1" + Environment.NewLine +
                    "-S <theAssetGuid|AssetName>  " +
                    "Stops the asset. Please verify the state in the assets topic. For example: -S DEADBEEF-CAFE-BABE-BEEF-0123456789AB or -S Machine1" + Environment.NewLine +
                    "-assetNameSet <theAssetGuid|AssetName> <Name>  " +
                    "Changes the asset name to a readable asset name. For example: -assetNameSet Machine1 NewMachineName" + Environment.NewLine +
                    "-assetPolicySet <theAssetGuid|AssetName> <policy>  " +
                    "Changes the restart policy of the asset. The <policy> can be one of the following: 'Always', 'OnFailure', 'OnFailureWithMaxRetries', and 'Never'. For example: -assetPolicySet DEADBEEF-CAFE-BABE-BEEF-0123456789AB Always or  -assetPolicySet Machine1 Always" + Environment.NewLine +
                    "-addUser <userName> <password>  Adds a new user with the specified username and password." + Environment.NewLine +
                    "-removeUser <userName>  Removes the user with the specified username." + Environment.NewLine +
                    "-changeUserPassword <userName> <newPassword>  Changes the password for the specified user to the provided newPassword." + Environment.NewLine +
                    "-changeUserSettings <userName> <settingName> <newValue>  Changes the specified setting for the user to the provided new value. For example: -changeUserSettings JohnDoe AllowedSystemConfiguration true" + Environment.NewLine
                , BaseTopic);
        }

        /// <summary>
        /// Prefixes the asset's own help output so a subscriber can tell it apart from other
        /// replies on the same topic.
        /// </summary>
        private async void provideAssetHelp(string feedback)
        {
            // send over mqtt
            StationRuntime.SendCloudCommandResponse("AssetHelp: " + feedback, BaseTopic);
        }
        /// <summary>
        /// Formats the reply for a config load. Ok puts the stored JSON on a new line after the
        /// asset id, and FailedToFindAsset names the asset. Any other value gets a generic message
        /// and a Warning. It contains no await, so it runs to completion synchronously when called.
        /// </summary>
        private async Task ProvideAssetConfigLoad(Instances.ConfigFeedback feedback, string guid, string json)
        {
            Logger.Level logLevel = feedback == Instances.ConfigFeedback.Ok ? Logger.Level.Information : Logger.Level.Warning;
            bool isSuccessful = feedback == Instances.ConfigFeedback.Ok;
            string methodName = "AssetConfigLoad";
            string answer;
            switch (feedback)
            {
                case Instances.ConfigFeedback.Ok:
                    answer = $"Config for {guid}: {Environment.NewLine} {json}";
                    break;
                case Instances.ConfigFeedback.FailedToFindAsset:
                    answer = $"Failed to find asset " + guid + "!";
                    break;
                // Feedback values other than Ok and FailedToFindAsset fall here and are logged as
                // failures at Warning.
                default:
                    answer = "Unknown configuration feedback.";
                    break;
            }
            LogCommandResultAsync(isSuccessful, methodName, answer, logLevel);
            StationRuntime.SendCloudCommandResponse(answer, BaseTopic);
        }
        /// <summary>
        /// Shared by the config-save and default-config commands, so both report their outcome with
        /// the same "Configuration changed" or "Failed to find" text.
        /// </summary>
        private async void ProvideAssetConfig(Instances.ConfigFeedback feedback, string guid)
        {
            Logger.Level logLevel = feedback == Instances.ConfigFeedback.Ok ? Logger.Level.Information : Logger.Level.Warning;
            bool isSuccessful = feedback == Instances.ConfigFeedback.Ok;
            string methodName = "AssetConfigChange";
            string answer;
            switch (feedback)
            {
                case Instances.ConfigFeedback.Ok:
                    answer = $"Configuration changed for asset " + guid + ".";
                    break;
                case Instances.ConfigFeedback.FailedToFindAsset:
                    answer = $"Failed to find asset " + guid + ".";
                    break;
                // Any feedback other than Ok and FailedToFindAsset ends up here, is logged at
                // Warning and is sent as a generic message.
                default:
                    answer = "Unexpected configuration feedback received.";
                    break;
            }
            LogCommandResultAsync(isSuccessful, methodName, answer, logLevel);
            StationRuntime.SendCloudCommandResponse(answer, BaseTopic);
        }

    }
}
