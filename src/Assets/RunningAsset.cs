/*
 * Abstract base for an asset that subclasses install, uninstall, run, stop and configure, while
 * this class keeps its JSON-persisted state, event log and restart decision. Only members marked
 * JsonProperty are serialized, so AssetProcess, WasStoppedManually and the timer fields are not.
 * Callers record lifecycle changes through AddEvent, which also starts or stops a 60 second timer
 * that zeroes CurrentRetries. HandleRestartPolicy reads that timer flag, the current state and the
 * policy to say whether to restart. The Log helpers forward messages, with the asset key and name,
 * to any Log subscribers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Timer = System.Timers.Timer;

namespace EvreNia.Assets
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class RunningAsset
    {
        [JsonProperty]
        public Guid AssetSingleKey;

        [JsonProperty]
        public Guid AssetStationID;

        [JsonProperty]
        public string AssetType;

        [JsonProperty]
        public string AssetName;

        [JsonProperty]
        public string AssetColorImage;

        [JsonProperty]
        public string AssetBlackImage;

        public IAssetProcess AssetProcess { get; set; }

        /// <summary>
        /// HandleRestartPolicy only considers a restart when this is anything other than Running.
        /// </summary>
        [JsonProperty]
        public StatusFeedback CurrentState;

        [JsonProperty]
        public string ConfigLocation;

        /// <summary>
        /// Not created in this class, so it must be assigned before AddEvent or the filter and
        /// count queries run; a null list makes them throw.
        /// </summary>
        [JsonProperty]
        public List<AssetEvent> EventHistory;
        
        /// <summary>
        /// Incremented on every AddEvent call whatever the event type, so it counts recorded
        /// events; each event stores the value from before the increment.
        /// </summary>
        [JsonProperty]
        public int RestartCount = 0;

        /// <summary>
        /// When true, HandleRestartPolicy refuses a restart under every policy.
        /// </summary>
        public bool WasStoppedManually { get; set; }

        /// <summary>
        /// Compared against MaximumRetries only under OnFailureWithMaxRetries, and set back to 0
        /// when the timer started by a Start event fires.
        /// </summary>
        [JsonProperty]
        public int CurrentRetries;

        [JsonProperty]
        public RebootPolicy RestartPolicy;

        /// <summary>
        /// With the default 0, OnFailureWithMaxRetries never allows a restart, since CurrentRetries
        /// &gt;= 0 holds for any nonnegative count.
        /// </summary>
        [JsonProperty]
        public int MaximumRetries = 0;

        private Timer _resetRetriesTimer;

        /// <summary>
        /// True from a Start event until the timer fires or a Stop event arrives; while it is true,
        /// HandleRestartPolicy returns false.
        /// </summary>
        bool _timerRunning = false;

        protected RunningAsset()
        {
        }

        public abstract InstallFeedback Install(string assetId, string version);

        public abstract UninstallFeedback Uninstall(Guid assetId);

        public abstract void Run();

        public abstract void Stop();

        public abstract string RunGetHelp();

        public abstract string RunDefaultConfig();

        protected abstract void GuaranteeItIsClosed();

        public abstract void MakeConfig(object config, string configName);

        /// <summary>
        /// Subscribers receive the level, the message, AssetSingleKey and AssetName; the helpers
        /// below do nothing when there is no subscriber.
        /// </summary>
        public event Action<LogFeedbackType, string, Guid, string> Log;

        public void Dispose()
        {
        }

        public void LogWarning(string message)
        {
            Log?.Invoke(LogFeedbackType.Warning, message, AssetSingleKey, AssetName);
        }

        public void LogError(string message)
        {
            Log?.Invoke(LogFeedbackType.Error, message, AssetSingleKey, AssetName);
        }

        public void LogFatal(string message)
        {
            Log?.Invoke(LogFeedbackType.Fatal, message, AssetSingleKey, AssetName);
        }

        public void LogInfo(string message)
        {
            Log?.Invoke(LogFeedbackType.Information, message, AssetSingleKey, AssetName);
        }

        /// <summary>
        /// Returns true only when the asset is not Running, no post-start timer is pending, and the
        /// policy allows it. Always and OnFailure allow any stop that was not manual,
        /// OnFailureWithMaxRetries also needs CurrentRetries below MaximumRetries, and Never falls
        /// through to false. Example: OnFailureWithMaxRetries with MaximumRetries 3, CurrentRetries
        /// 2, state InError and no manual stop gives true; with CurrentRetries 3 it gives false.
        /// </summary>
        public bool HandleRestartPolicy()
        {
            // A restart within 60 seconds of a Start, while the timer still runs, is refused here
            // even if the asset has already failed.
            if (CurrentState != StatusFeedback.Running && !_timerRunning) 
            {
                switch (RestartPolicy)
                {
                    case RebootPolicy.Always:

                        if (WasStoppedManually == true)
                            return false;
                        
                        return true;

                    case RebootPolicy.OnFailure:

                        if (WasStoppedManually == true)
                            return false;

                        return true;

                    case RebootPolicy.OnFailureWithMaxRetries:

                        if (CurrentRetries >= MaximumRetries)
                            return false;

                        if (WasStoppedManually == true)
                            return false;

                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends an event carrying RestartCount before the increment, so the first event stored
        /// gets 0, the next 1, and so on.
        /// </summary>
        public void AddEvent(AssetEventType eventType)
        {
            AssetEvent assetEvent = new AssetEvent
            {
                EventType = eventType,
                EventTime = DateTime.Now,
                RestartCount = RestartCount
            };

            RestartCount++;

            EventHistory.Add(assetEvent);

            if (eventType == AssetEventType.Start)
            {
                // Each start makes a new 60 second timer; a start before the last one fires disposes
                // of the old timer, so only the newest start clears the retries.
                _resetRetriesTimer?.Dispose();
                _resetRetriesTimer = new Timer(60000);
                _resetRetriesTimer.Elapsed += (sender, e) =>
                {
                    CurrentRetries = 0;
                    // System.Timers.Timer repeats by default, so stopping it here makes the reset
                    // happen once per start.
                    _resetRetriesTimer.Stop();
                    _timerRunning = false;
                };

                _resetRetriesTimer.Start();
                _timerRunning = true;
            }

            // A Stop cancels the pending reset, so CurrentRetries keeps its value and the flag no
            // longer blocks HandleRestartPolicy.
            if (eventType == AssetEventType.Stop && _timerRunning == true)
            {
                _resetRetriesTimer.Stop();
                _timerRunning = false;
            }
        }

        public string GetEventHistoryJson()
        {
            return JsonConvert.SerializeObject(EventHistory, Formatting.Indented);
        }

        public string GetFilteredEventHistoryJson(DateTime startDate, DateTime endDate)
        {
            // Both bounds are inclusive, and the comparison uses the local times that AddEvent
            // stored from DateTime.Now.
            var filteredEvents = EventHistory
                .Where(e => e.EventTime >= startDate && e.EventTime <= endDate)
                .ToList();

            return JsonConvert.SerializeObject(filteredEvents, Formatting.Indented);
        }

        /// <summary>
        /// Keys are the midnight DateTime of each event's day; for example, three events on one day
        /// and one on the next give two entries with counts 3 and 1.
        /// </summary>
        public Dictionary<DateTime, int> GetDailyEventCounts()
        {
            return EventHistory
                .GroupBy(e => e.EventTime.Date)
                .ToDictionary(g => g.Key, g => g.Count());
        }

        public enum InstallFeedback
        {
            Success,
            FailedToCreateArtifacts,
            FailedToGetConfig,
            FailedToGetAuthorization
        }

        public enum StatusFeedback
        {
            Running,
            Stopping,
            Waiting,
            InError
        }

        public enum UninstallFeedback
        {
            Success,
            FailedToRemoveArtifacts,
            FailedToRemoveFromList,
            FailedToGetAuthorization,
            FailedBecauseItIsRunning
        }

        public enum LogFeedbackType
        {
            Information,
            Warning,
            Error,
            Fatal
        }
    }
}
