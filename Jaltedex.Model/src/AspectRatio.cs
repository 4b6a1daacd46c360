using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>Canvas shape of the video.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AspectRatio { Landscape16x9, Portrait9x16, Square1x1 }
