using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Jaltedex.Model;
using Jaltedex.Persistence;

namespace Jaltedex.Services;

/// <summary>
/// The visualizer preset library: fixed, read-only built-in presets per visualizer type
/// (<see cref="VisualizerPresetCatalog"/>) merged with the user's "My presets" folder
/// (`Jaltedex/Presets/`) - one JSON file per preset, the same plain-file-on-disk approach
/// the template storage uses.
/// <para>
/// The user-folder path is a constructor parameter (defaulting to the real one), so a unit
/// test can point it at a temp directory.
/// </para>
/// <para>
/// <see cref="Custom"/> reloads from disk on construction and after every save/delete.
/// </para>
/// </summary>
public class VisualizerPresetStore
{
    /// <summary>
    /// <paramref name="directory"/> is the user's "My presets" folder - defaults to the
    /// current user's application-data path; created eagerly so <see cref="Save"/> never races
    /// a missing folder, mirroring <see cref="UserTemplateProvider"/>'s existing pattern.
    /// </summary>
    public VisualizerPresetStore(string directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Jaltedex", "Presets");
        // The directory is created before Reload, so the first scan finds an existing, possibly
        // empty folder.
        System.IO.Directory.CreateDirectory(_directory);
        Reload();
    }

    private readonly string _directory;

    private List<VisualizerPreset> _custom = new();

    /// <summary>The user's "My presets" - re-scanned from disk after each save/delete.</summary>
    public IReadOnlyList<VisualizerPreset> Custom => _custom;

    /// <summary>The fixed built-ins for <paramref name="type"/> - never disk-backed.</summary>
    public List<VisualizerPreset> BuiltIn(VisualizerType type) => VisualizerPresetCatalog.Presets(type);

    /// <summary>Built-ins first, then custom presets of the same type.</summary>
    public List<VisualizerPreset> Presets(VisualizerType type) =>
        BuiltIn(type).Concat(_custom.Where(p => p.Type == type)).ToList();

    /// <summary>
    /// Absent folder -> empty custom list, not an error. Malformed files are skipped rather
    /// than thrown, mirroring <see cref="UserTemplateProvider.Templates"/>' own
    /// skip-on-<see cref="JsonException"/> policy. Sorted by name, case-insensitively.
    /// </summary>
    public void Reload()
    {
        if (!System.IO.Directory.Exists(_directory))
        {
            _custom = new List<VisualizerPreset>();
            return;
        }

        var presets = new List<VisualizerPreset>();
        // As with templates, only top-level .json files are read, and each file fails on its own
        // without stopping the scan.
        foreach (string file in System.IO.Directory.GetFiles(_directory, "*.json"))
        {
            try
            {
                string json = File.ReadAllText(file);
                var preset = JsonSerializer.Deserialize<VisualizerPreset>(json, ProjectStore.JsonOptions);
                if (preset != null) presets.Add(preset);
            }
            catch (JsonException)
            {
                // Skipped - see summary.
            }
        }
        // The list is sorted once at load, so saving a preset re-sorts it through Reload rather
        // than appending it at the end.
        _custom = presets.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Saves a visualizer's current configuration as a new preset: deep-clones
    /// <paramref name="content"/> (JSON round-trip) before writing it, so the returned preset is
    /// a snapshot, never a live reference into the caller's own content.
    /// </summary>
    public VisualizerPreset Save(VisualizerContent content, string name)
    {
        var preset = new VisualizerPreset(
            id: "user-" + Guid.NewGuid(),
            name: name,
            type: content.Type,
            content: CloneContent(content));

        string json = JsonSerializer.Serialize(preset, ProjectStore.JsonOptions);
        // The new file is written before Reload, so the returned preset is already in Custom when
        // Save returns.
        File.WriteAllText(Path.Combine(_directory, preset.Id + ".json"), json);
        Reload();
        return preset;
    }

    /// <summary>Missing file is a silent no-op - deleting an already-deleted preset never throws.</summary>
    public void Delete(VisualizerPreset preset)
    {
        try
        {
            File.Delete(Path.Combine(_directory, preset.Id + ".json"));
        }
        catch (IOException)
        {
            // Already gone/locked - the picker re-reads from disk next open anyway.
        }
        // Reload runs even when the delete failed, so Custom reflects whatever is actually on
        // disk.
        Reload();
    }

    /// <summary>JSON round-trip clone of a <see cref="VisualizerContent"/>.</summary>
    public static VisualizerContent CloneContent(VisualizerContent content)
    {
        string json = JsonSerializer.Serialize(content, ProjectStore.JsonOptions);
        // A serialized null reading back as null is turned into an exception, so callers never
        // receive a null clone.
        return JsonSerializer.Deserialize<VisualizerContent>(json, ProjectStore.JsonOptions)
               ?? throw new InvalidOperationException("VisualizerContent round-trip deserialization returned null.");
    }
}
