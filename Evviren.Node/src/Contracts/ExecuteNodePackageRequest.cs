/*
 * Carries a command to run against a package, with an optional component package, execution
 * options and optional JSON parameters.
 */
using System.Text.Json;

namespace Evviren.Node.Contracts;

public sealed record ExecuteNodePackageRequest
{
    public required string Command { get; init; }

    public required NodePackageReference Package { get; init; }

    public NodePackageReference? ComponentPackage { get; init; }

    public NodePackageExecutionOptions Options { get; init; } = new();

    public JsonElement? Parameters { get; init; }
}
