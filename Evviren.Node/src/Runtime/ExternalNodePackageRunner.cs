/*
 * Turns an execute-package queue item into a run of an external program. The JSON payload becomes
 * an ExecuteNodePackageRequest, the package and any component package are resolved to local files,
 * and the package zip is checked and extracted under NodePackagesPath. Run then writes a
 * NodePackageRequest to a request file, starts the entry point with the request and result paths,
 * and reads the result file the entry point leaves behind. Both files are named after the queue
 * item's request id.
 */
using System.Diagnostics;
using System.Text.Json;
using Evviren.Common;
using Evviren.Node.Abstractions.Installations;
using Evviren.Node.Configuration;
using Evviren.Node.Contracts;
using Evviren.Node.Installations;
using Evviren.Node.Packages;
using Evviren.Node.Queue;
using Evviren.Node.Serialization;
using Microsoft.Extensions.Logging;

namespace Evviren.Node.Runtime;

/// <summary>
/// Runs a node package's entry point for an execute-package queue item and returns the package's
/// result.
/// </summary>
public sealed class ExternalNodePackageRunner
{
    private readonly NodePathProvider PathProvider;
    private readonly NodePackageResolver PackageResolver;
    private readonly NodePackageReader PackageReader;
    private readonly OptimizedLogger<ExternalNodePackageRunner> Logger;

    public ExternalNodePackageRunner(
        NodePathProvider pathProvider,
        NodePackageResolver packageResolver,
        NodePackageReader packageReader,
        ILogger<ExternalNodePackageRunner> logger)
    {
        PathProvider = pathProvider;
        PackageResolver = packageResolver;
        PackageReader = packageReader;
        Logger = new OptimizedLogger<ExternalNodePackageRunner>(logger);
    }

    /// <summary>
    /// Resolves and checks the package, extracts it under the node-packages folder, runs
    /// `&lt;entryPoint&gt; node &lt;command&gt; --request &lt;file&gt; --result &lt;file&gt;` and returns the
    /// result; throws when the package fails or exits with a non-zero code.
    /// </summary>
    public async Task<NodePackageResult> Run(NodeQueueItem item, NodeInstallationLayout layout, CancellationToken ct)
    {
        // A null payload, or a payload that is not an object (such as an array or a string), is
        // refused here, before any download or extraction.
        if (item.Payload is not { ValueKind: JsonValueKind.Object } payload)
        {
            throw new InvalidOperationException(
                $"Queue item {item.RequestId} has no execute-package payload object.");
        }

        var request = payload.Deserialize<ExecuteNodePackageRequest>(SerializerOptions.Default)
            ?? throw new InvalidOperationException($"Queue item {item.RequestId} payload is empty.");

        PathProvider.EnsureDirectories();

        var packagePath = await PackageResolver.ResolveToLocalFile(request.Package, ct);
        // The expected hash comes from the request, so the local copy is checked against what the
        // queue item asked for.
        var package = await PackageReader.Read(packagePath, request.Package.Sha256, ct);

        // The protocols are compared ignoring case; any other protocol stops the run before
        // extraction.
        if (!string.Equals(package.Descriptor.Protocol, NodePackageProtocol.Version, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Unsupported node package protocol '{package.Descriptor.Protocol}' in package {package.Descriptor.PackageId} ({packagePath}). Expected: {NodePackageProtocol.Version}");
        }

        // The package handler takes only file URLs, so a downloaded component package is handed
        // on as the file URL of its local copy.
        NodePackageReference? componentPackage = null;
        if (request.ComponentPackage is not null)
        {
            var componentPath = await PackageResolver.ResolveToLocalFile(request.ComponentPackage, ct);
            componentPackage = request.ComponentPackage with { Url = new Uri(componentPath).AbsoluteUri };
        }

        // There is one folder per sanitized package id and release id; force: true lets a repeated
        // run of the same release extract over the earlier folder.
        var packageDirectory = Path.Combine(
            PathProvider.NodePackagesPath,
            Sanitizer.FileName(package.Descriptor.PackageId),
            package.Release.ReleaseId);
        PackageReader.ExtractToDirectory(package, packageDirectory, force: true);

        // The N format gives 32 hex digits without hyphens, so each request id maps to its own
        // request and result file names.
        var requestPath = Path.Combine(PathProvider.PackageRequestsPath, $"{item.RequestId:N}.request.json");
        var resultPath = Path.Combine(PathProvider.PackageRequestsPath, $"{item.RequestId:N}.result.json");

        var packageRequest = new NodePackageRequest
        {
            Protocol = NodePackageProtocol.Version,
            Command = request.Command,
            InstallationId = layout.InstallationId,
            Layout = NodePackageLayout.Create(layout),
            ComponentPackage = componentPackage,
            Options = request.Options,
            Parameters = request.Parameters
        };

        // The request file is written before the entry point starts, because the package reads its
        // input from the --request path.
        await File.WriteAllTextAsync(requestPath, JsonSerializer.Serialize(packageRequest, SerializerOptions.Default), ct);

        var entryPointPath = Path.Combine(packageDirectory, package.Descriptor.EntryPoint);

        Logger.LogInformation(
            "Running node package {PackageId} {Version} command {Command} for {InstallationId}: {EntryPoint}",
            package.Descriptor.PackageId,
            package.Descriptor.Version,
            request.Command,
            layout.InstallationId,
            entryPointPath);

        // The captured output is used only in the error message for a missing result file.
        var (exitCode, output) = await RunEntryPoint(entryPointPath, packageDirectory, request.Command, requestPath, resultPath, ct);

        if (!File.Exists(resultPath))
        {
            throw new InvalidOperationException(
                $"Node package {package.Descriptor.PackageId} exited with code {exitCode} without writing its result file {resultPath}.{Environment.NewLine}{output}");
        }

        var result = JsonSerializer.Deserialize<NodePackageResult>(await File.ReadAllTextAsync(resultPath, ct), SerializerOptions.Default)
            ?? throw new InvalidOperationException($"Node package result file is empty: {resultPath}");

        // Both must agree: exit code 0 with Success false, or Success true with exit code 3,
        // throws with the package's error message.
        if (!result.Success || exitCode != 0)
        {
            throw new InvalidOperationException(
                $"Node package {package.Descriptor.PackageId} command {request.Command} failed with exit code {exitCode}: {result.ErrorMessage}");
        }

        return result;
    }

    /// <summary>
    /// Runs the entry point to its end and returns its exit code with what it wrote to stdout and
    /// stderr.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunEntryPoint(
        string entryPointPath,
        string workingDirectory,
        string command,
        string requestPath,
        string resultPath,
        CancellationToken ct)
    {
        // Redirecting stdout and stderr requires UseShellExecute false, which also starts the file
        // directly rather than through the shell.
        var startInfo = new ProcessStartInfo(entryPointPath)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        // ArgumentList passes each element as one argument, so request and result paths with
        // spaces are not split.
        foreach (var argument in new[] { "node", command, "--request", requestPath, "--result", resultPath })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Node package entry point did not start: {entryPointPath}");

        // Both streams are drained while the process runs; waiting for exit first could hang once
        // a full pipe buffer blocks the child.
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);

        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills the entry point and its child processes before rethrowing, so
            // they do not keep running after the cancelled run.
            process.Kill(entireProcessTree: true);
            throw;
        }

        // Stdout comes before stderr with no separator, and the joined text is trimmed.
        return (process.ExitCode, (await stdout + await stderr).Trim());
    }
}
