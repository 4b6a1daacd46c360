/*
 * Easing choices, written to project JSON by member name.
 */
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Easing { Linear, EaseIn, EaseOut, EaseInOut, Hold }
