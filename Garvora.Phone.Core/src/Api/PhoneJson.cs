using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Phone.Api;

/// <summary>How the phone reads and writes the cloud's JSON: camelCase names, enums as camelCase strings.</summary>
public static class PhoneJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>A number card read back from its stored JSON.</summary>
    public static PhoneNumberCard NumberCard(JsonElement json) =>
        json.Deserialize<PhoneNumberCard>(Options) ?? throw new JsonException("number card: empty");
}
