using System;
using System.IO;
using System.Linq;

namespace Evviren.Node.Abstractions.Installations
{
    /// <summary>
    /// Resolved installer layout.
    /// </summary>
    public sealed record NodeInstallationLayout
    {
        public required string InstallationId { get; init; }

        public required string RootPath { get; init; }

        public required string VersionsPath { get; init; }

        public required string CurrentPath { get; init; }

        public required string DataPath { get; init; }

        public required string LogsPath { get; init; }

        public required string JobLogsPath { get; init; }

        public required string RuntimePath { get; init; }

        public required string PackagesPath { get; init; }

        public required string ManifestPath { get; init; }

        public string GetVersionPath(string releaseId)
        {
            // A null releaseId throws in the sanitizer.
            return Path.Combine(VersionsPath, SanitizeFileName(releaseId));
        }

        private static string SanitizeFileName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Invalid characters depend on the platform; "1.2/3" becomes "1.2_3" everywhere.
            // Trimming drops edge spaces.
            var safe = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();

            // An empty or all-blank result becomes "_", so the version folder never collapses to
            // VersionsPath itself.
            return string.IsNullOrWhiteSpace(safe) ? "_" : safe;
        }
    }
}
