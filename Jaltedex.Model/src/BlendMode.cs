using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>How a layer composites over the layers below it.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BlendMode { Normal, Screen, Multiply, Overlay }
