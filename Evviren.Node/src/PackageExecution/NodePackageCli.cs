/*
 * Runs one node package command from the command line. It checks the argument shape, reads a JSON
 * request from the --request path and verifies its protocol and command against the CLI. It then
 * passes the request to the supplied handler and writes the handler's result as JSON to the
 * --result path. Exit code 0 means success, 1 means a reported failure or a thrown exception, and
 * 2 means a failed shape check.
 */
using System.Text.Json;

using Evviren.Node.Contracts;
using Evviren.Node.Serialization;

namespace Evviren.Node.PackageExecution;

public static class NodePackageCli
{
    public static async Task<int> Run(
        string[] args,
        INodePackageCommandHandler handler,
        CancellationToken ct)
    {
        try
        {
            // Returning 2 here happens before any file is touched, so no result file is written
            // for a missing 'node' verb or too few arguments.
            if (args.Length < 5 || !string.Equals(args[0], "node", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            // Lowercasing only changes the text in the mismatch message, because the comparison
            // with request.Command below already ignores case.
            var command = args[1].ToLowerInvariant();

            var requestPath = GetRequiredOption(args, "--request");
            var resultPath = GetRequiredOption(args, "--result");

            var request = await ReadJson<NodePackageRequest>(requestPath, ct);

            if (!string.Equals(
                    request.Protocol,
                    NodePackageProtocol.Version,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Unsupported node package protocol: {request.Protocol}");
            }

            // Rejects a request file meant for another command, e.g. CLI command 'deploy' with a
            // request whose command is 'stop'.
            if (!string.Equals(request.Command, command, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"CLI command '{command}' does not match request command '{request.Command}'.");
            }

            var context = new NodePackageExecutionContext
            {
                Request = request
            };

            var result = await handler.Execute(context, ct);

            await WriteJson(resultPath, result, ct);

            return result.Success ? 0 : 1;
        }
        catch (Exception exception)
        {
            // The result path is looked up again because the variable from the try block is out of
            // scope here and may never have been assigned.
            var resultPath = TryGetOption(args, "--result");

            if (!string.IsNullOrWhiteSpace(resultPath))
            {
                var errorResult = new NodePackageResult
                {
                    Success = false,
                    ErrorMessage = exception.ToString()
                };

                // Not ct: when it was cancelled, the failure must still reach the result file.
                await WriteJson(resultPath, errorResult, CancellationToken.None);
            }

            Console.Error.WriteLine(exception);

            return 1;
        }
    }

    private static string GetRequiredOption(string[] args, string name)
    {
        return TryGetOption(args, name)
            ?? throw new InvalidOperationException($"Missing required option: {name}");
    }

    private static string? TryGetOption(string[] args, string name)
    {
        // Matches the first argument equal to the option name, ignoring case, and takes the next
        // argument as its value. Returns null when the option is absent and throws when it is the
        // last argument.
        var index = Array.FindIndex(args, x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));

        if (index < 0)
        {
            return null;
        }

        if (index + 1 >= args.Length)
        {
            throw new InvalidOperationException($"Missing value for option: {name}");
        }

        return args[index + 1];
    }

    private static async Task<T> ReadJson<T>(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);

        return await JsonSerializer.DeserializeAsync<T>(stream, SerializerOptions.Default, ct)
            ?? throw new InvalidOperationException($"JSON file is empty or invalid: {path}");
    }

    private static async Task WriteJson<T>(string path, T value, CancellationToken ct)
    {
        // The parent directory is created first so a path like out/res.json works when out does
        // not yet exist. File.Create then replaces any existing file.
        var directory = Path.GetDirectoryName(path);

        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var stream = File.Create(path);

        await JsonSerializer.SerializeAsync(
            stream,
            value,
            SerializerOptions.Default,
            ct);
    }
}

public sealed record NodePackageExecutionContext
{
    public required NodePackageRequest Request { get; init; }
}
