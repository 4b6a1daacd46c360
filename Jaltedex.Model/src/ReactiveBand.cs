/*
 * Band, spectrum-direction and bar-style choices for visualizers and reactive layers, stored as
 * names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>
/// Used by Reactivity, TextReactivity and EffectContent; the latter two default to Bass.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ReactiveBand { FullRange, Bass, Mid, Treble }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SpectrumDirection { Up, Down, Mirrored, Radial }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SpectrumBarStyle { Solid, Dots, Outline }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProgressBarStyle { Bar, Rounded, Dots }
