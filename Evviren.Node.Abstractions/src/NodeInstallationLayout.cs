/*
 * Holds the fixed set of directory and file paths for one installation, every one required and
 * init-only so it is set once at creation, and derives per-release folders under the versions
 * directory.
 */
using System;
using System.IO;
using System.Linq;
using Evviren.Common;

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

        /// <summary>
        /// The path is rebuilt on each call from VersionsPath and the sanitized release id, so it
        /// follows whatever VersionsPath the record was created or copied with.
        /// </summary>
        public string GetVersionPath(string releaseId)
        {
            // A null releaseId throws in the sanitizer.
            return Path.Combine(VersionsPath, Sanitizer.FileName(releaseId));
        }
    }
}
