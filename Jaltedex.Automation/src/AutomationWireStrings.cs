using System.Text.Json;

namespace Jaltedex.Automation;

/// <summary>
/// Lower camel case spellings for enum values the wire carries as strings.
/// </summary>
internal static class AutomationWireStrings
{
    /// <summary>An enum case name as its lower camel case wire spelling.</summary>
    public static string From<TEnum>(TEnum value) where TEnum : struct, Enum =>
        JsonNamingPolicy.CamelCase.ConvertName(value.ToString());
}
