using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Evviren.Node.Contracts;

namespace Evviren.Tests.Node;

/// <summary>
/// Builds package zips for node tests: a component package whose entry point is a shell script,
/// and the agent node package (Evviren.Agent.Node) from its build output.
/// </summary>
public static class NodeTestPackages
{
    /// <summary>
    /// A component package (componentKind agent) whose entry point run.sh has the given body.
    /// </summary>
    public static string CreateComponent(string directory, string scriptBody, string version = "1.0.0")
    {
        var path = Path.Combine(directory, $"fake-agent-{version}.zip");
        WriteZip(path, new Dictionary<string, string>
        {
            ["evviren-package.json"] = Descriptor("fake.agent", "component", version, "run.sh"),
            ["run.sh"] = "#!/bin/sh\n" + scriptBody + "\n"
        });
        return path;
    }

    /// <summary>
    /// A zip of the given files; every file gets the executable bit.
    /// </summary>
    public static void WriteZip(string path, IReadOnlyDictionary<string, string> files)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in files)
        {
            var entry = archive.CreateEntry(name);
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var stream = entry.Open();
            stream.Write(Encoding.UTF8.GetBytes(content));
        }
    }

    public static string Descriptor(string packageId, string packageKind, string version, string entryPoint, string protocol = NodePackageProtocol.Version)
        => $$"""{"packageId":"{{packageId}}","packageKind":"{{packageKind}}","componentKind":"agent","version":"{{version}}","entryPoint":"{{entryPoint}}","protocol":"{{protocol}}"}""";

    /// <summary>
    /// The agent node package: its build output for this configuration plus its
    /// evviren-package.json, as its publish output would hold them.
    /// </summary>
    public static string CreateAgentNodePackage(string directory)
    {
        var repoRoot = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repoRoot, "Evviren.slnx")))
        {
            repoRoot = Path.GetDirectoryName(repoRoot.TrimEnd(Path.DirectorySeparatorChar))
                ?? throw new InvalidOperationException($"No Evviren.slnx above {AppContext.BaseDirectory}");
        }

        // The test output is <repo>/tests/Evviren.Tests/<bin>/<configuration>/<tfm>; the package's is the
        // same tail below its project folder.
        var outputTail = Path.GetRelativePath(Path.Combine(repoRoot, "tests", "Evviren.Tests"), AppContext.BaseDirectory);
        var projectPath = Path.Combine(repoRoot, "Evviren.Agent.Node", "src");

        var path = Path.Combine(directory, "evviren.agent.node.zip");
        ZipFile.CreateFromDirectory(Path.Combine(projectPath, outputTail), path);
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            archive.CreateEntryFromFile(Path.Combine(projectPath, "evviren-package.json"), "evviren-package.json");
        }

        return path;
    }

    public static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    /// <summary>
    /// An execute-package payload for the agent node package with the given component package.
    /// </summary>
    public static string Payload(string command, string nodePackage, string componentPackage, string? componentSha256 = null)
        => $$"""
           {
             "command": "{{command}}",
             "package": { "url": "{{new Uri(nodePackage).AbsoluteUri}}", "sha256": "{{Sha256(nodePackage)}}" },
             "componentPackage": { "url": "{{new Uri(componentPackage).AbsoluteUri}}", "sha256": "{{componentSha256 ?? Sha256(componentPackage)}}" },
             "options": { "force": true, "start": false },
             "parameters": { "Agent": { "ApiBaseUrl": "http://127.0.0.1:1", "ApiKey": "test-key" } }
           }
           """;
}
