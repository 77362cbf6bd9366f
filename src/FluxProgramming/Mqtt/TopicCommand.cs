using Newtonsoft.Json;

namespace EvreNia.FluxProgramming.Mqtt
{
    public class TopicCommand : IFluxCommand
    {
        /// <summary>
        /// Any parameter, including null or empty, is accepted and has no effect.
        /// </summary>
        public void Execute(string parameter)
        {
        }
    }
}
