using System;
using System.Text.Json.Serialization;
using Jaltedex.Model;

namespace Jaltedex.Services;

/// <summary>
/// One video template: a pre-assembled, aspect-bound <see cref="Project"/> plus browsing
/// metadata. Built-in templates are code constructed; "My templates" snapshot a user's project.
/// </summary>
public class VideoTemplate : IEquatable<VideoTemplate>
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("category")]
    public TemplateCategory Category { get; set; }

    [JsonPropertyName("designedFor")]
    public AspectRatio DesignedFor { get; set; }

    [JsonPropertyName("project")]
    public Project Project { get; set; }

    /// <summary>Code-built-template constructor.</summary>
    public VideoTemplate(string id, string name, TemplateCategory category,
        AspectRatio designedFor, Project project)
    {
        // Values are stored as given, with no validation; a null id only fails later, when the
        // template is hashed or saved.
        Id = id;
        Name = name;
        Category = category;
        DesignedFor = designedFor;
        Project = project;
    }

    /// <summary>
    /// Parameterless constructor for System.Text.Json property population on user template
    /// files - placeholder values are overwritten by the deserialization (UserTemplateProvider).
    /// </summary>
    [JsonConstructor]
    public VideoTemplate()
        : this(id: "", name: "", category: TemplateCategory.Lyric,
            designedFor: AspectRatio.Landscape16x9, project: new Project())
    {
    }

    /// <summary>
    /// Equality and hashing use only Id, so two templates with the same id but different names or
    /// layouts count as equal in sets and dictionaries.
    /// </summary>
    public bool Equals(VideoTemplate other) => other != null && Id == other.Id;
    public override bool Equals(object obj) => Equals(obj as VideoTemplate);
    /// <summary>
    /// Id must not be null here; the parameterless constructor starts it at an empty string so a
    /// freshly created instance can still be hashed.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();
}
