using EvreNia.Commands;
using EvreNia.Requirements;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace EvreNia.Station
{
    /// <summary>
    /// The broker's side of the station: checks logins, counts traffic, hands commands to the
    /// command channel and publishes the station's own messages. The Kestrel listeners that
    /// Program opens do the listening.
    /// </summary>
    public class MqttService : IHostedService
    {
        public const string CommandInputTopic = "$SYS/Calrorel/Cloud/Command/Input";
        public const string CommandOutputTopic = "$SYS/Calrorel/Cloud/Command/Output";

        public MqttServer mqttServer;
        private readonly string stationClientId;

        public MqttService(string stationClientId)
        {
            this.stationClientId = stationClientId;
            StationRuntime.Broker = this;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BrokerStart", Config.MQTTConfig.Name, "Port: {Port}", Config.MQTTConfig.Port);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BrokerStop", Config.MQTTConfig.Name, "Broker stopped");
        }

        /// <summary>
        /// Publishes text from the station itself. It does not log, because the trace-point sink
        /// publishes through here.
        /// </summary>
        public void Publish(string topic, string text)
        {
            if (mqttServer == null)
            {
                return;
            }
            var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(text).Build();
            BrokerStatsAccumulator.UpdateBytesSent(message.Payload.Length);
            mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = stationClientId });
        }

        /// <summary>
        /// A stored user name must come with its password; a client with no user name gets in only
        /// while AnonymousLogin is on.
        /// </summary>
        public async Task ValidateConnectionAsync(ValidatingConnectionEventArgs arg)
        {
            if (string.IsNullOrEmpty(arg.ClientId))
            {
                // A client may leave its id to the broker, as MQTT allows.
                arg.AssignedClientIdentifier = Guid.NewGuid().ToString("N");
            }
            bool accepted = string.IsNullOrEmpty(arg.UserName)
                ? Config.MQTTConfig.AnonymousLogin
                : MQTTUsers.Users.Any(user => user.UserName == arg.UserName && user.Password == arg.Password);
            if (!accepted)
            {
                arg.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ClientConnect", "Bad user name or password", "ClientId: {ClientId}, UserName: {UserName}", arg.ClientId, arg.UserName ?? "");
                return;
            }
            await BrokerStatsAccumulator.IncrementClientConnectionAsync();
        }

        public async Task InterceptSubscriptionAsync(InterceptingSubscriptionEventArgs arg)
        {
            await BrokerStatsAccumulator.IncrementSubscriptionAsync(arg.TopicFilter.Topic);
        }

        /// <summary>
        /// Counts what clients publish, and runs a message on the command input topic as a command
        /// of the publishing user, answered on the command output topic.
        /// </summary>
        public async Task InterceptApplicationMessagePublishAsync(InterceptingPublishEventArgs arg)
        {
            if (arg.ClientId == stationClientId)
            {
                return;
            }
            var message = arg.ApplicationMessage;
            await BrokerStatsAccumulator.IncrementPublishAsync(message.Topic);
            BrokerStatsAccumulator.UpdateBytesReceived(message.Payload.Length);
            if (message.Topic == CommandInputTopic)
            {
                string command = message.ConvertPayloadToString();
                string user = arg.UserName ?? "";
                _ = Task.Run(() =>
                {
                    try
                    {
                        CommandControler.ProcessCloudCLICommand(command, CommandOutputTopic, user);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Fail, "CloudCommand", ex.Message, "Command: {Command}", command);
                    }
                });
            }
        }

        public Task OnClientDisconnectedAsync(ClientDisconnectedEventArgs arg)
        {
            return Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ClientDisconnect", "Client disconnected", "ClientId: {ClientId}, Type: {DisconnectType}", arg.ClientId, arg.DisconnectType);
        }
    }
}
