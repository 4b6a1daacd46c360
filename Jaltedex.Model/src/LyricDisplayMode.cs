/*
 * Lyric layout modes; LyricsContent.Mode defaults to LineByLine, the zero value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LyricDisplayMode { LineByLine, Karaoke, VerticalScroll }
