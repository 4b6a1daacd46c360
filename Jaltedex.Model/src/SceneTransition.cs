using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>How a scene hands off to the next one.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SceneTransition { Cut, Fade, Slide, Zoom }
