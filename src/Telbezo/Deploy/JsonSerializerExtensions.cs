using System.Text.Json;

namespace Telbezo.Deploy;

public static class JsonSerializerExtensions
{
    /// <summary>
    /// The template only gives the type, e.g. an anonymous type; null when the text doesn't parse.
    /// </summary>
    public static T? DeserializeAnonymousType<T>(string json, T template, JsonSerializerOptions? options)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, options);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
