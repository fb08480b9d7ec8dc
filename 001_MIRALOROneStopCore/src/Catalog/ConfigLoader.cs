/*
 * Reads the app's JSON configuration files: camelCase or any-case property names, enum values as
 * names, comments and trailing commas allowed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MIRALOR.OneStop.Core.Catalog;

public static class ConfigLoader
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Reads one configuration file; an empty or "null" document is refused.</summary>
    public static async Task<T> LoadAsync<T>(Stream stream, CancellationToken ct = default)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(stream, Options, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException($"The {typeof(T).Name} configuration is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"The {typeof(T).Name} configuration is not valid: {ex.Message}", ex);
        }
    }
}
