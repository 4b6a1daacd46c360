/*
 * Image placement, color-filter and still-motion choices, each serialized by member name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>
/// FillCanvas is what Project.BackgroundImageLayer looks for in ImageContent.FitMode.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MediaFitMode { FillCanvas, Fit, Stretch }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ImageFilter
{
    None, Mono, Noir, Vintage, Warm, Cool, Fade, Vivid,
    Sepia, Cyberpunk, Sunset, Forest, Dreamy, Matte, CrossProcess, Infrared,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum StillMotion { None, KenBurnsIn, KenBurnsOut, Sway, SlowRotate, PulseToBeat }
