using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Jaltedex.Persistence;

namespace Jaltedex.Services;

/// <summary>
/// Reads/writes/deletes "My templates" as one <c>.json</c> per template under the user's
/// application-data `Jaltedex/MyTemplates/` folder - plain user-owned JSON.
/// </summary>
public class UserTemplateProvider : ITemplateProviding
{
    /// <summary>Absolute folder this provider reads user template files from.</summary>
    public string Directory { get; }

    /// <summary>
    /// <paramref name="directory"/> defaults to the current user's application-data path.
    /// Creates the directory eagerly so writes never race a missing folder.
    /// </summary>
    public UserTemplateProvider(string directory = null)
    {
        // A caller-supplied directory is used as given; only a null directory falls back to the
        // per-user folder.
        Directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Jaltedex", "MyTemplates");
        System.IO.Directory.CreateDirectory(Directory);
    }

    /// <summary>
    /// Absent folder -> empty list, not an error. Malformed files are skipped rather than
    /// thrown: one corrupt template shouldn't hide every good one from the gallery.
    /// </summary>
    public List<VideoTemplate> Templates()
    {
        if (!System.IO.Directory.Exists(Directory)) return new List<VideoTemplate>();

        var templates = new List<VideoTemplate>();
        // Only top-level .json files are scanned, and each file is read on its own, so one bad
        // file affects only itself.
        foreach (string file in System.IO.Directory.GetFiles(Directory, "*.json"))
        {
            try
            {
                string json = File.ReadAllText(file);
                var template = JsonSerializer.Deserialize<VideoTemplate>(json, ProjectStore.JsonOptions);
                // A file containing the JSON literal null deserializes to null and is dropped
                // rather than added.
                if (template != null) templates.Add(template);
            }
            catch (JsonException)
            {
                // Skipped - see summary.
            }
        }
        return templates;
    }

    /// <summary>
    /// Writes (overwrites) `<see cref="VideoTemplate.Id"/>.json`. Propagates
    /// <see cref="IOException"/>/<see cref="UnauthorizedAccessException"/>.
    /// </summary>
    public void Save(VideoTemplate template)
    {
        string json = JsonSerializer.Serialize(template, ProjectStore.JsonOptions);
        // The file name comes straight from Id, so saving a template with an existing id replaces
        // that file.
        File.WriteAllText(Path.Combine(Directory, template.Id + ".json"), json);
    }

    /// <summary>Missing file is not an error - deleting an already-deleted template is a no-op.</summary>
    public void Delete(string id)
    {
        try
        {
            // File.Delete does not throw when the file is missing, so only locking or other IO
            // failures reach the catch.
            File.Delete(Path.Combine(Directory, id + ".json"));
        }
        catch (IOException)
        {
            // Already gone/locked - the gallery re-reads from disk next open anyway.
        }
    }
}
