/*
 * Wraps Serilog's static Log with category-tagged helpers and keeps a shared list of trace points
 * that can mirror log events to MQTT topics. LogEventAsync and LogActionAsync prefix a message
 * template with category, name, outcome and description, then pass it to LogAsync. LogAsync picks
 * the Serilog level. TracePointSink is a Serilog sink: on every event it drops expired trace
 * points and copies the list under its lock. It then tests each point's MatchCondition and formats
 * the event in that point's chosen JSON format. The result goes to
 * StationRuntime.SendTracePointData on the point's prefixed topic. Logger's static members add,
 * list and remove the points.
 */
using System.Text;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Compact;
using Serilog.Formatting.Json;
using Serilog.Formatting;
using Newtonsoft.Json;

namespace EvreNia.Station
{
    public static class Logger

    {
        public enum Category
        {
            Event, Action
        }

        public enum Outcome
        {
            Success, Fail
        }

        /// <summary>
        /// Four severities, mapped one-to-one onto Serilog's static Log methods in LogAsync.
        /// </summary>
        public enum Level
        {
            Information,
            Warning,
            Error,
            Fatal
        }



        /// <summary>
        /// The prefix becomes part of the Serilog template, while args still bind to the holes in
        /// messageTemplate. For example, name "Connect", outcome Fail, description "refused" and
        /// template "Client {Id}" give "Category: Event, Name: Connect, Outcome: Fail, Description:
        /// refused, Client {Id}".
        /// </summary>
        public static async Task LogEventAsync(Logger.Level level, Logger.Outcome outcome, string name, string description, string messageTemplate, params object[] args)
        {

            var log = $"Category: Event, " +
                    $"Name: {name}, " +
                    $"Outcome: {outcome}, " +
                    $"Description: {description}, " +
                    $"{messageTemplate}";
            await LogAsync(level, log, args);
        }


        public static async Task LogActionAsync(Logger.Level level, Logger.Outcome outcome, string name, string description, string messageTemplate, params object[] args)
        {
            var log = $"Category: Action, " +
                    $"Name: {name}, " +
                    $"Outcome: {outcome}, " +
                    $"Description: {description}, " +
                    $"{messageTemplate}";
            await LogAsync(level, log, args);
        }

        /// <summary>
        /// The default branch catches Level values outside the four named members and logs them at
        /// Information.
        /// </summary>
        private static async Task LogAsync(Logger.Level level, string message, params object[] args)
        {
            try
            {

                switch (level)
                {
                    case Level.Information:
                        Log.Information(message, args);
                        break;
                    case Level.Warning:
                        Log.Warning(message, args);
                        break;
                    case Level.Error:
                        Log.Error(message, args);
                        break;
                    case Level.Fatal:
                        Log.Fatal(message, args);
                        break;
                    default:
                        Log.Information(message, args);
                        break;
                }

            }
            catch (Exception ex)
            {
                // An exception thrown while writing the message is logged here instead of
                // rethrown, so callers of the public logging methods never see it.
                Log.Error(ex, "An exception occurred while logging a message");
            }
            // All the work above is synchronous. Awaiting a completed task only satisfies the
            // async signature.
            await Task.CompletedTask;

        }


        /// <summary>
        /// Shared by every caller and by TracePointSink, which reads it on each emitted event, so
        /// every use locks it.
        /// </summary>
        public static List<TracePoint> tracePoints = new List<TracePoint>();

        public static string ListTracePoints()
        {
            lock (tracePoints)
            {
                if (!tracePoints.Any())
                {
                    return "No active trace points.";
                }

                var builder = new StringBuilder();
                builder.AppendLine("Active Trace Points:");
                foreach (var tp in tracePoints)
                {
                    // One line per point, showing its unprefixed topic, level, format and expiry.
                    builder.AppendLine($"Topic: {tp.MqttTopic}, Level: {tp.LogLevel}, Format: {tp.Format}, Expires: {tp.ExpiryUtc}");
                }

                return builder.ToString();
            }
        }

        public static string RemoveAllTracePoints()
        {
            lock (tracePoints)
            {
                tracePoints.Clear();
            }
            return "All trace points have been removed.";
        }

        public static string RemoveTracePoint(string mqttTopic)
        {
            int removed;
            lock (tracePoints)
            {
                // Matches case-insensitively, so one call can remove several points whose topics
                // differ only in case.
                removed = tracePoints.RemoveAll(tp => tp.MqttTopic.Equals(mqttTopic, StringComparison.OrdinalIgnoreCase));
            }
            return removed > 0 ? $"Removed trace point(s) for topic {mqttTopic}." : $"No trace point found for topic {mqttTopic}.";
        }

        public static void AddTracePoint(TracePoint tracePoint)
        {
            lock (tracePoints)
            {
                // Keeps at most one point per exact topic: a new point with the same
                // case-sensitive topic replaces the old one.
                tracePoints.RemoveAll(tp => tp.MqttTopic == tracePoint.MqttTopic);

                tracePoints.Add(tracePoint);
            }
        }

        public static void CheckAndRemoveExpiredTracePoints()
        {
            lock (tracePoints)
            {
                // Only points whose expiry is strictly earlier than now are removed, so a point
                // expiring exactly now survives this pass.
                tracePoints.RemoveAll(tp => tp.ExpiryUtc < DateTime.UtcNow);
            }
        }


    }

    public class TracePoint
    {
        public enum LogFormat
        {
            CompactJson,
            Verbose,
            CalrorelHub
        }
        /// <summary>
        /// Fixed topic root under which every trace point publishes; MqttTopicToPublish prepends
        /// it.
        /// </summary>
        private const string Prefix = "$SYS/Calrorel/Log/Traces/";
        private string _mqttTopic;

        public LogFormat Format { get; set; }
        public LogEventLevel LogLevel { get; set; }
        public string MqttTopic
        {
            get { return _mqttTopic; }
            set
            {
                _mqttTopic = value;
            }
        }

        /// <summary>
        /// Published topic is the fixed prefix plus MqttTopic, e.g. "debug" becomes
        /// "$SYS/Calrorel/Log/Traces/debug".
        /// </summary>
        public string MqttTopicToPublish
        {
            get { return $"{Prefix}{_mqttTopic}"; }
        }

        public DateTime ExpiryUtc { get; set; }

        /// <summary>
        /// Called once per log event with a LogContext built for it; the event is published to this
        /// point only when it returns true.
        /// </summary>
        public Func<LogContext, bool> MatchCondition { get; set; }
    }

    /// <summary>
    /// Flattened view of a Serilog event handed to MatchCondition: its level, rendered message, and
    /// properties as "Key=Value" strings.
    /// </summary>
    public class LogContext
    {
        public LogEventLevel Level { get; set; }
        public string Message { get; set; }
        public object[] Args { get; set; }
    }

    public class TracePointSink : ILogEventSink
    {
        private readonly ITextFormatter _compactFormatter = new CompactJsonFormatter();
        private readonly ITextFormatter _verboseFormatter = new JsonFormatter(renderMessage: true);
        private readonly ITextFormatter _calrorelHubFormatter = new HubJsonFormat();

        public void Emit(LogEvent logEvent)
        {
            // Expired points are pruned before the copy, so an expired point never receives the
            // event.
            Logger.CheckAndRemoveExpiredTracePoints();
            TracePoint[] tracePoints;
            lock (Logger.tracePoints)
            {
                // Matching, formatting and publishing work on this copy outside the lock, so
                // Logger's add and remove methods are not blocked by slow sends.
                tracePoints = Logger.tracePoints.ToArray();
            }

            foreach (var tracePoint in tracePoints)
            {
                var logContext = new LogContext
                {
                    Level = logEvent.Level,
                    Message = logEvent.RenderMessage(null),
                    Args = logEvent.Properties.Select(p => $"{p.Key}={p.Value}").ToArray() // Convert properties to an array of strings

                };

                if (tracePoint.MatchCondition(logContext))
                {
                    // A fresh writer for each matching point means each publish carries only this
                    // one event in that point's format.
                    var writer = new StringWriter();

                    ITextFormatter formatter;
                    // The three formatters are created once per sink and shared by all trace
                    // points; the switch only chooses which one to use.
                    switch (tracePoint.Format)
                    {
                        case TracePoint.LogFormat.CompactJson:
                            formatter = _compactFormatter;
                            break;
                        case TracePoint.LogFormat.Verbose:
                            formatter = _verboseFormatter;
                            break;
                        case TracePoint.LogFormat.CalrorelHub:
                            formatter = _calrorelHubFormatter;
                            break;
                        default:
                            formatter = _compactFormatter; // Default to CompactJson
                            break;
                    }

                    formatter.Format(logEvent, writer);


                    // Sends the formatted text on the prefix plus the point's own topic.
                    StationRuntime.SendTracePointData(writer.ToString(), tracePoint.MqttTopicToPublish);
                }
            }
        }


    }


    /// <summary>
    /// Writes an event as one indented JSON object with Timestamp, Level and a nested Message
    /// object. That object holds the raw template text and one entry per event property.
    /// </summary>
    public class HubJsonFormat : ITextFormatter
    {
        public void Format(LogEvent logEvent, TextWriter output)
        {
            using (JsonTextWriter jsonWriter = new JsonTextWriter(output))
            {
                jsonWriter.Formatting = Newtonsoft.Json.Formatting.Indented;
                jsonWriter.WriteStartObject();

                jsonWriter.WritePropertyName("Timestamp");
                jsonWriter.WriteValue(logEvent.Timestamp);

                jsonWriter.WritePropertyName("Level");
                jsonWriter.WriteValue(logEvent.Level.ToString());

                jsonWriter.WritePropertyName("Message");
                jsonWriter.WriteStartObject();

                jsonWriter.WritePropertyName("MessageText");
                // This is the template with its holes unfilled, such as "Client {Id}"; the values
                // appear as sibling properties below.
                jsonWriter.WriteValue(logEvent.MessageTemplate.Text);
                if (logEvent.Properties.Count > 0)
                {
                    foreach (var prop in logEvent.Properties)
                    {
                        jsonWriter.WritePropertyName($"{prop.Key}");
                        // Every value is written as a JSON string, so a numeric property Id of 7
                        // appears as "7".
                        jsonWriter.WriteValue(prop.Value.ToString());
                    }
                }

                jsonWriter.WriteEndObject();

                jsonWriter.WriteEndObject();
            }
        }
    }

}
