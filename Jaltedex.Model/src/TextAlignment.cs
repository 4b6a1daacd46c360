/*
 * Text alignment choices stored by name; TextStyle defaults to Center.
 */
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TextAlignment { Leading, Center, Trailing }
