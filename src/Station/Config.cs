using EvreNia.Requirements;

namespace EvreNia.Station
{
    /// <summary>
    /// The broker settings loaded at start, read by Program when it opens the listeners.
    /// </summary>
    public static class Config
    {
        public static MqttServiceConfiguration MQTTConfig { get; set; }
    }
}
