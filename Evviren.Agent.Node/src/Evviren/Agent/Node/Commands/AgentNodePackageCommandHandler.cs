/*
 * Installs, updates and removes the agent worker for a node. Install and update read a local file
 * package, check that it is an agent component, and extract it into a per-release folder. They
 * then merge and write agent.config.json, drop current.json and start.ps1, and return a manifest
 * that describes a managed process reached over a named pipe. The entry point is resolved only
 * after extraction, because it must exist on disk. Remove touches no files and only sets a flag in
 * its result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evviren.Node.Components;
using Evviren.Node.Contracts;
using Evviren.Node.Packages;
using Evviren.Node.PackageExecution;
using Evviren.Node.Runtime;
using Evviren.Node.Serialization;

namespace Evviren.Agent.Node.Commands;

/// <summary>
/// Resolves the agent worker binary from a local Evviren package and
/// installs/updates/removes it.
/// </summary>
public sealed class AgentNodePackageCommandHandler
    : INodePackageCommandHandler
{
    /// <summary>
    /// One reader per handler instance, used for both reading and extracting, so Install always
    /// passes the same object to both calls.
    /// </summary>
    private readonly NodePackageReader PackageReader = new();

    public Task<NodePackageResult> Execute(
        NodePackageExecutionContext context,
        CancellationToken ct
    )
    {
        // Commands match in any case: "UNINSTALL" becomes "uninstall" and reaches Uninstall. An
        // unknown command throws instead of returning a failed result.
        var command = context.Request.Command.ToLowerInvariant();

        return command switch
        {
            "install"   => Install(context, ct),
            "update"    => Update(context, ct),
            "remove" or "uninstall" => Uninstall(context, ct),
            _           => throw new InvalidOperationException(
                               $"Unsupported agent node command: {context.Request.Command}"
                           )
        };
    }

    private async Task<NodePackageResult> Install(
        NodePackageExecutionContext context,
        CancellationToken ct
    )
    {
        var request = context.Request;
        var componentPackage = request.ComponentPackage
            ?? throw new InvalidOperationException(
                "Agent install requires componentPackage."
            );

        // Only file: URLs get past this call. The expected SHA-256 goes to the reader together
        // with the path.
        var packagePath = ResolveLocalPackagePath(componentPackage);
        var package = await PackageReader.Read(
            packagePath,
            componentPackage.Sha256,
            ct
        );

        ValidateAgentWorkerPackage(package);

        request.Layout.CreateDirectories();

        // The folder is named by ReleaseId, so reinstalling the same release targets the same
        // folder; request.Options.Force is handed to the extraction.
        var releasePath = Path.Combine(
            request.Layout.VersionsPath,
            package.Release.ReleaseId
        );

        PackageReader.ExtractToDirectory(package, releasePath, request.Options.Force);

        // This pipe name is written both into the "node" section of the worker config and into the
        // manifest's control definition, so the worker and the daemon use the same pipe.
        var pipeName = NodeControlPipeNames.ForInstallation(
            request.Layout.RootPath,
            request.InstallationId
        );

        var executablePath = ResolveEntryPointPath(
            releasePath,
            package.Descriptor.EntryPoint
        );

        // Configuration is validated inside this call, after extraction, so a missing ApiBaseUrl
        // or ApiKey throws with the new release already extracted.
        var configurationPath = await WriteAgentConfiguration(
            request,
            pipeName,
            ct
        );

        // Drop a current.json marker pointing at the extracted release.
        await WriteCurrentReleaseMarker(request, package, releasePath, ct);

        // Drop a diagnostic start.ps1 that runs the worker directly,
        // bypassing the node daemon + control pipe. Useful when iterating
        // on the worker pipeline locally.
        await WriteDiagnosticStartScript(
            request,
            executablePath,
            configurationPath,
            releasePath,
            ct
        );

        // One timestamp fills both InstalledAtUtc and UpdatedAtUtc. Update runs this same path, so
        // both values are reset on every update.
        var now = DateTimeOffset.UtcNow;

        // The process id is "agent:" plus the installation id, and the worker gets "--config
        // <path>". It restarts only on failure and is given 15 seconds to stop over the pipe.
        var manifest = new InstalledComponentManifest
        {
            Kind            = NodeComponentKinds.Agent,
            Name            = request.InstallationId,
            PackageId       = package.Descriptor.PackageId,
            Version         = package.Descriptor.Version,
            ReleaseId       = package.Release.ReleaseId,
            CurrentPath     = releasePath,
            DataPath        = request.Layout.DataPath,

            Process = new ManagedProcessDefinition
            {
                Id = $"agent:{request.InstallationId}",
                ExecutablePath   = executablePath,
                WorkingDirectory = releasePath,
                Arguments        = ["--config", configurationPath],
                AutoStart        = request.Options.Start,
                RestartPolicy    = RestartPolicy.OnFailure,

                Control = new ManagedProcessControlDefinition
                {
                    PipeName        = pipeName,
                    ShutdownTimeout = TimeSpan.FromSeconds(15)
                }
            },

            InstalledAtUtc = now,
            UpdatedAtUtc   = now
        };

        return new NodePackageResult
        {
            Success  = true,
            Manifest = manifest
        };
    }

    private Task<NodePackageResult> Update(
        NodePackageExecutionContext context,
        CancellationToken ct
    )
    {
        // Update == Install: extract new release, refresh manifest.
        return Install(context, ct);
    }

    /// <summary>
    /// Nothing is deleted here; removing the installation directory is left to whoever reads
    /// RemoveInstallation.
    /// </summary>
    private Task<NodePackageResult> Uninstall(
        NodePackageExecutionContext context,
        CancellationToken ct
    )
    {
        // Signal that the installation directory should go.
        return Task.FromResult(new NodePackageResult
        {
            Success            = true,
            RemoveInstallation = true
        });
    }

    private static string ResolveLocalPackagePath(
        NodePackageReference packageReference
    )
    {
        if (!Uri.TryCreate(packageReference.Url, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException(
                $"Component package URL is not an absolute URI: {packageReference.Url}"
            );
        }

        if (!uri.Scheme.Equals(
                Uri.UriSchemeFile,
                StringComparison.OrdinalIgnoreCase
            ))
        {
            throw new InvalidOperationException(
                "Agent node package expects local file package URL. Actual scheme: "
                + uri.Scheme
            );
        }

        return uri.LocalPath;
    }

    private static string ResolveEntryPointPath(
        string releasePath,
        string entryPoint
    )
    {
        // GetFullPath collapses ".." segments, so an entry point such as "..\..\tool.exe" resolves
        // outside the release and fails the prefix test. An absolute entry point replaces the
        // release path in Path.Combine and is caught the same way. The trailing separator keeps
        // "C:\v\r1" from accepting "C:\v\r10\x.exe".
        var fullReleasePath   = Path.GetFullPath(releasePath);
        var fullEntryPath     = Path.GetFullPath(Path.Combine(fullReleasePath, entryPoint));
        var releaseRootPrefix = fullReleasePath.EndsWith(Path.DirectorySeparatorChar)
            ? fullReleasePath
            : fullReleasePath + Path.DirectorySeparatorChar;

        if (!fullEntryPath.StartsWith(
                releaseRootPrefix,
                StringComparison.OrdinalIgnoreCase
            ))
        {
            throw new InvalidOperationException(
                "Agent worker entry point escapes release directory."
            );
        }

        if (!File.Exists(fullEntryPath))
        {
            throw new FileNotFoundException(
                "Agent worker entry point was not found.",
                fullEntryPath
            );
        }

        return fullEntryPath;
    }

    private static void ValidateAgentWorkerPackage(NodePackage package)
    {
        // Both packageKind and componentKind are compared without regard to case.
        if (!string.Equals(
                package.Descriptor.PackageKind,
                "component",
                StringComparison.OrdinalIgnoreCase
            ))
        {
            throw new InvalidOperationException(
                "Agent worker package must have packageKind='component'. Actual: "
                + package.Descriptor.PackageKind
            );
        }

        if (!string.Equals(
                package.Descriptor.ComponentKind,
                NodeComponentKinds.Agent,
                StringComparison.OrdinalIgnoreCase
            ))
        {
            throw new InvalidOperationException(
                "Agent worker package must have componentKind='agent'. Actual: "
                + package.Descriptor.ComponentKind
            );
        }
    }

    private static async Task<string> WriteAgentConfiguration(
        NodePackageRequest request,
        string pipeName,
        CancellationToken ct
    )
    {
        // The config lives in DataPath, not in the release folder. Values from an earlier install,
        // such as ApiKey, are read back and kept unless the new parameters override them.
        Directory.CreateDirectory(request.Layout.DataPath);

        var configurationPath = Path.Combine(
            request.Layout.DataPath,
            "agent.config.json"
        );

        var configuration = await ReadAgentConfiguration(configurationPath, ct);

        // Object parameters are deep-merged into the config. Any other value, such as an array,
        // string or JSON null, is stored whole under "parameters"; a JSON null parses to a null
        // node and is written as null.
        if (request.Parameters is { ValueKind: JsonValueKind.Object } parameters)
        {
            var parameterObject = JsonNode.Parse(parameters.GetRawText())
                as JsonObject
                ?? throw new InvalidOperationException(
                    "Agent configuration parameters must be a JSON object."
                );

            MergeJsonObject(configuration, parameterObject);
        }
        else if (request.Parameters is not null)
        {
            configuration["parameters"] = CloneNode(
                JsonNode.Parse(request.Parameters.Value.GetRawText())
            );
        }

        // The "node" section is written after the merge, so parameters can never override the
        // installation id or pipe name.
        configuration["node"] = JsonSerializer.SerializeToNode(
            new
            {
                installationId = request.InstallationId,
                pipeName       = pipeName
            },
            SerializerOptions.Default
        );

        // Validation runs on the merged result. The first install must therefore supply
        // Agent.ApiBaseUrl and Agent.ApiKey, while later installs can rely on the values already
        // in the file.
        ValidateAgentConfiguration(configuration, configurationPath);
        await WriteAgentConfiguration(configurationPath, configuration, ct);

        return configurationPath;
    }

    private static async Task<JsonObject> ReadAgentConfiguration(
        string configurationPath,
        CancellationToken ct
    )
    {
        // With no existing file, the merge starts from an empty object.
        if (!File.Exists(configurationPath))
        {
            return [];
        }

        await using var stream = File.OpenRead(configurationPath);

        var node = await JsonNode.ParseAsync(
            stream,
            cancellationToken: ct
        );

        return node as JsonObject
            ?? throw new InvalidOperationException(
                "Existing agent configuration file is not a JSON object: "
                + configurationPath
            );
    }

    private static async Task WriteAgentConfiguration(
        string configurationPath,
        JsonObject configuration,
        CancellationToken ct
    )
    {
        // The file is serialized to a sibling .tmp file and then moved over the target. The config
        // file is therefore replaced in a single step rather than rewritten in place.
        var tempPath = configurationPath + ".tmp";

        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(
                stream,
                configuration,
                SerializerOptions.Default,
                ct
            );
        }

        File.Move(tempPath, configurationPath, overwrite: true);
    }

    private static void MergeJsonObject(
        JsonObject target,
        JsonObject source
    )
    {
        foreach (var property in source)
        {
            // Keys match without regard to case, and the existing spelling wins. Target
            // {"Agent":{"ApiKey":"a"}} merged with {"agent":{"apiBaseUrl":"u"}} gives
            // {"Agent":{"ApiKey":"a","apiBaseUrl":"u"}}.
            var targetKey = FindKey(target, property.Key) ?? property.Key;

            // Only object-into-object recurses. Arrays, scalars and nulls from the source replace
            // the target value whole, so arrays are never concatenated.
            if (property.Value is JsonObject sourceObject
                && target[targetKey] is JsonObject targetObject)
            {
                MergeJsonObject(targetObject, sourceObject);
            }
            else
            {
                target[targetKey] = CloneNode(property.Value);
            }
        }
    }

    private static string? FindKey(JsonObject obj, string name)
    {
        foreach (var property in obj)
        {
            if (string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Key;
            }
        }

        return null;
    }

    private static JsonNode? CloneNode(JsonNode? node)
    {
        // A JsonNode can belong to only one parent, so the source value is copied by serializing
        // it and parsing it back before it is attached to the target.
        return node is null ? null : JsonNode.Parse(node.ToJsonString());
    }

    private static void ValidateAgentConfiguration(
        JsonObject configuration,
        string configurationPath
    )
    {
        // The section and field lookups ignore case and take the first matching key, so "agent" or
        // "AGENT" also satisfies the check.
        var agent = TryGetObject(configuration, "Agent");
        if (agent is null)
        {
            throw new InvalidOperationException(
                "Agent configuration is missing the 'Agent' section. Provide -ApiBaseUrl and -ApiKey for the first installation. Configuration: "
                + configurationPath
            );
        }

        if (string.IsNullOrWhiteSpace(GetString(agent, "ApiBaseUrl")))
        {
            throw new InvalidOperationException(
                "Agent configuration is missing Agent:ApiBaseUrl. Provide -ApiBaseUrl for the first installation. Configuration: "
                + configurationPath
            );
        }

        if (string.IsNullOrWhiteSpace(GetString(agent, "ApiKey")))
        {
            throw new InvalidOperationException(
                "Agent configuration is missing Agent:ApiKey. Provide -ApiKey for the first installation. Configuration: "
                + configurationPath
            );
        }
    }

    private static JsonObject? TryGetObject(JsonObject obj, string name)
    {
        foreach (var property in obj)
        {
            if (string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value as JsonObject;
            }
        }

        return null;
    }

    private static string? GetString(JsonObject obj, string name)
    {
        foreach (var property in obj)
        {
            if (string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                // A value that is not a JSON string, for example a number or an object, makes
                // GetValue throw instead of returning null.
                return property.Value?.GetValue<string?>();
            }
        }

        return null;
    }

    private static async Task WriteCurrentReleaseMarker(
        NodePackageRequest request,
        NodePackage package,
        string releasePath,
        CancellationToken ct
    )
    {
        // current.json is overwritten on every install or update. Its installedAtUtc is taken
        // separately from the manifest's timestamp, so the two can differ slightly.
        Directory.CreateDirectory(request.Layout.CurrentPath);

        var markerPath = Path.Combine(
            request.Layout.CurrentPath,
            "current.json"
        );

        var document = new
        {
            packageId      = package.Descriptor.PackageId,
            version        = package.Descriptor.Version,
            releaseId      = package.Release.ReleaseId,
            currentPath    = releasePath,
            installedAtUtc = DateTimeOffset.UtcNow
        };

        await using var stream = File.Create(markerPath);
        await JsonSerializer.SerializeAsync(
            stream,
            document,
            SerializerOptions.Default,
            ct
        );
    }

    private static async Task WriteDiagnosticStartScript(
        NodePackageRequest request,
        string executablePath,
        string configurationPath,
        string workingDirectory,
        CancellationToken ct
    )
    {
        // The logs folder is created here, and the script creates it again before use. The script
        // is written to the installation root.
        Directory.CreateDirectory(request.Layout.RootPath);
        Directory.CreateDirectory(request.Layout.LogsPath);

        var scriptPath = Path.Combine(
            request.Layout.RootPath,
            "start.ps1"
        );

        // The script runs the worker from the release folder and tees stdout and stderr to a log
        // named like manual-20240101-120000.log. It exits with the worker's exit code. Doubled
        // braces are C# escapes for the literal braces of the PowerShell blocks.
        var script =
$@"$ErrorActionPreference = ""Stop""

$ExecutablePath = {QuotePowerShellString(executablePath)}
$ConfigurationPath = {QuotePowerShellString(configurationPath)}
$WorkingDirectory = {QuotePowerShellString(workingDirectory)}
$LogsPath = {QuotePowerShellString(request.Layout.LogsPath)}

New-Item -ItemType Directory -Path $LogsPath -Force | Out-Null
$LogPath = Join-Path -Path $LogsPath -ChildPath (""manual-"" + (Get-Date -Format ""yyyyMMdd-HHmmss"") + "".log"")

Write-Host ""Executable: $ExecutablePath""
Write-Host ""Config:     $ConfigurationPath""
Write-Host ""WorkingDir: $WorkingDirectory""
Write-Host ""Log:        $LogPath""
Write-Host """"

Push-Location $WorkingDirectory

try
{{
    & $ExecutablePath --config $ConfigurationPath 2>&1 | Tee-Object -FilePath $LogPath
    exit $LASTEXITCODE
}}
finally
{{
    Pop-Location
}}";

        await File.WriteAllTextAsync(scriptPath, script, ct);
    }

    private static string QuotePowerShellString(string value)
    {
        // A single-quoted PowerShell literal expands no variables, and an embedded quote is
        // doubled: O'Brien becomes 'O''Brien'.
        return "'" + value.Replace("'", "''") + "'";
    }
}
