/*
 * Declares two enums, for visualizer kind and waveform style, that System.Text.Json reads and
 * writes as member names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VisualizerType
{
    /// <summary>
    /// Renaming a member changes the JSON string it reads and writes.
    /// </summary>
    Spectrum, Waveform, Circle, SphericalField, ProgressBar
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WaveformStyle { Line, Mirrored, Filled }
