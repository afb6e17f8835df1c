using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evviren.Node.Serialization;

public static class SerializerOptions
{
    /// <summary>
    /// camelCase names, case-insensitive reads, enums by name, indented for files people read.
    /// </summary>
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
