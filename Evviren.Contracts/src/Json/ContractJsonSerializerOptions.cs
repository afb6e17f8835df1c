/*
 * Builds JSON options for contracts: web defaults, with enums as strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evviren.Contracts.Json;

public static class ContractJsonSerializerOptions
{
    public static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Configure(options);
        return options;
    }

    /// <summary>
    /// Changes the caller's options in place; Create applies it to fresh web-default options.
    /// </summary>
    public static void Configure(JsonSerializerOptions options)
    {
        // Enums are written as their names.
        options.Converters.Add(new JsonStringEnumConverter());
    }
}
