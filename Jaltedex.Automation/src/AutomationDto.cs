using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Automation;

/// <summary>The JSON settings of the wire: camelCase names and one date format both ways.</summary>
internal static class AutomationDto
{
    /// <summary>Nulls are written, so every field of the contract is always present.</summary>
    public static readonly JsonSerializerOptions EncodeOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new Iso8601NoFractionConverter() },
    };

    public static readonly JsonSerializerOptions DecodeOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new Iso8601NoFractionConverter() },
    };
}
