using System.IO;

namespace EvreNia.FluxProgramming.File
{
    public class ReadFileCommand : IFluxCommand
    {
        /// <summary>
        /// Any parameter, including null or empty, is accepted and has no effect.
        /// </summary>
        public void Execute(string parameter)
        {
        }
    }
}
