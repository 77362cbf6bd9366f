using Newtonsoft.Json;

namespace EvreNia.FluxProgramming.Mqtt
{
    public class PublishCommand : IFluxCommand
    {
        /// <summary>
        /// Any parameter, including null or empty, is accepted and has no effect; returns true and
        /// says so in description.
        /// </summary>
        public bool Execute(string parameter, out string description)
        {
            description = "No effect.";
            return true;
        }
    }
}
