/*
 * Sends a first argument of "node", in any case, with all arguments to the shared package CLI
 * using the agent handler. Otherwise it prints usage and returns exit code 2.
 */
using Evviren.Agent.Node.Commands;
using Evviren.Node.PackageExecution;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 0
            && string.Equals(args[0], "node", StringComparison.OrdinalIgnoreCase))
        {
            return await NodePackageCli.Run(
                args,
                new AgentNodePackageCommandHandler(),
                CancellationToken.None
            );
        }

        Console.Error.WriteLine(
            "Usage: Evviren.Agent.Node.exe node <command> --request <path> --result <path>"
        );

        return 2;
    }
}
