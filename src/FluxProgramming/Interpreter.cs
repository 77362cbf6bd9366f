/*
 * Keeps the IMqttClient passed to its constructor in a private field.
 */
using MQTTnet;

namespace EvreNia.FluxProgramming
{
    public class Interpreter
    {
        private IMqttClient _mqttClient;
        public Interpreter(IMqttClient mqttClient)
        {
            _mqttClient = mqttClient;
        }
    }
}
