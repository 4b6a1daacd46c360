using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>How a whole text block enters or exits the frame.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TextAnimation { None, Fade, SlideUp, SlideDown, SlideLeft, SlideRight, Scale, Typewriter, WordByWord }
