namespace Evviren.Common;

public static class Sanitizer
{
    /// <summary>
    /// Turns a value into a safe file or folder name.
    /// </summary>
    public static string FileName(string value)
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
