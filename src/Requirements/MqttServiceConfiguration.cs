using System.Net;

namespace EvreNia.Requirements
{
    /// <summary>
    /// Broker settings, stored encrypted at ConfigPathBroker. First start sets only some of them,
    /// so the others keep the working defaults given here.
    /// </summary>
    public class MqttServiceConfiguration
    {
        public string Name { get; set; }
        public bool AnonymousLogin { get; set; }
        public string BindIPForMQTT { get; set; } = "0.0.0.0";
        public string BindIPForMQTTwithTls { get; set; } = "0.0.0.0";
        public string BindIpForWebSockets { get; set; } = "0.0.0.0";
        public string BindIpForWebSocketsTls { get; set; } = "0.0.0.0";
        public bool FullDebugLog { get; set; }
        public int Port { get; set; } = 1883;
        public int TlsPort { get; set; } = 8883;
        public int WebsocketPort { get; set; } = 8083;
        public int WebsocketPortTls { get; set; } = 8084;
        public string CertificatePath { get; set; } = Path.Combine(MQTTServiceStartup.CFBasePath, "certificate.pfx");
        public string CertificatePassword { get; set; } = "";

        /// <summary>
        /// True when every bind address parses and every port is in range, so the listeners can
        /// be opened.
        /// </summary>
        public bool IsValidToLoad()
        {
            string[] addresses = { BindIPForMQTT, BindIPForMQTTwithTls, BindIpForWebSockets, BindIpForWebSocketsTls };
            int[] ports = { Port, TlsPort, WebsocketPort, WebsocketPortTls };
            return addresses.All(address => IPAddress.TryParse(address, out _))
                && ports.All(port => port > 0 && port <= IPEndPoint.MaxPort);
        }
    }
}
