/*
 * Splits a command into at most three space-separated parts, with the remainder kept whole in the
 * last, and passes them to CLICommands.Main.
 */
using McMaster.Extensions.CommandLineUtils;

namespace EvreNia.Commands
{
    public static class CommandControler
    {
        public static void ProcessCloudCLICommand(string command, string baseTopic,string user)
        {
            string[] args = command.Split(" ",3);
            CLICommands.Main(args, baseTopic,user);
        }
    }
}
