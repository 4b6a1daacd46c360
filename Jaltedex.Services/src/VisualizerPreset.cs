using System.Text.Json.Serialization;
using Jaltedex.Model;

namespace Jaltedex.Services;

/// <summary>A named visualizer configuration: a built-in from <see cref="VisualizerPresetCatalog"/>
/// or a user preset saved by <see cref="VisualizerPresetStore"/>.</summary>
public sealed class VisualizerPreset
{
    [JsonPropertyName("id")] public string Id { get; }

    [JsonPropertyName("name")] public string Name { get; }

    [JsonPropertyName("type")] public VisualizerType Type { get; }

    [JsonPropertyName("content")] public VisualizerContent Content { get; }

    [JsonConstructor]
    public VisualizerPreset(string id, string name, VisualizerType type, VisualizerContent content)
    {
        Id = id;
        Name = name;
        Type = type;
        Content = content;
    }
}
