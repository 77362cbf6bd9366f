/*
 * A command run with a string parameter that returns a bool and reports a description through an
 * out string.
 */
namespace EvreNia.FluxProgramming
{
    public interface IFluxCommand
    {
        bool Execute(string parameter, out string description);
    }
}
