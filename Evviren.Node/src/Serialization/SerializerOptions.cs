using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evviren.Node.Serialization;

public static class SerializerOptions
{
    /// <summary>
    /// camelCase names, case-insensitive reads, enums by name; compact, so one value is one line.
    /// </summary>
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
}
