using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>The closed set of layer kinds.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LayerKind { Visualizer, Text, Lyrics, Image, Video, Shape, Sticker, Effect }
