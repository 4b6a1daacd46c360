using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jaltedex.Core.Audio;
using Jaltedex.Model;
using Jaltedex.Persistence;

namespace Jaltedex.Editor;

/// <summary>
/// Owns the open project, the selection, playback and undo/redo. Every project edit goes through
/// Mutate or MutateInteractive so that dirty tracking and the Changed event stay consistent.
/// </summary>
public class EditorViewModel
{
    public event Action? Changed;

    /// <summary>
    /// When this is exceeded the oldest snapshot is dropped, so undo reaches back at most 200
    /// steps.
    /// </summary>
    private const int UndoLimit = 200;

    /// <summary>
    /// Snapshots are full project JSON strings. The last element is the most recent.
    /// </summary>
    private readonly List<string> _undoStack = new();
    private readonly List<string> _redoStack = new();

    public Project Project { get; private set; }
    public HashSet<Guid> SelectedLayerIds { get; } = new();
    public bool IsDirty { get; private set; }

    /// <summary>Incremented on every project edit. A save captures this before its expensive
    /// (non-blocking) phase and calls ClearDirtyIfCurrent afterwards, so an edit that happened
    /// mid-save correctly reads as still-unsaved instead of being clobbered by the save finishing.</summary>
    public int EditGeneration { get; private set; }

    public double CanvasZoom { get; set; } = 1.0;
    public bool IsCanvasFitToWindow { get; set; } = true;
    // How much of the timeline's natural slot to show: 1 = exactly fits,
    // >1 = zoomed in past that (page scrolls to follow the playhead).
    public double TimelineZoom { get; set; } = 1.0;

    public AudioPlayer Player { get; } = new();
    public double PlayheadTime { get; private set; }

    /// <summary>What the canvas should render at right now. While playing this tracks the
    /// player directly instead of <see cref="PlayheadTime"/>, which only updates on each
    /// <see cref="Tick"/>.</summary>
    public double PreviewTime => Player.IsPlaying ? Player.CurrentTime : PlayheadTime;

    public EditorViewModel(Project project)
    {
        Project = project ?? throw new ArgumentNullException(nameof(project));
        // A load failure here does not throw; it shows up in ErrorMessage.
        RestoreAudio();
    }

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    public void TogglePlayPause()
    {
        // Play starts from PlayheadTime, so a seek made while paused takes effect.
        if (!Player.IsLoaded) { ErrorMessage = "Add a music file first -- use Import Audio."; return; }
        if (Player.IsPlaying) Player.Pause();
        else { Player.Seek(PlayheadTime); Player.Play(); }
    }

    public void Seek(double time)
    {
        // Clamped to 0..Project.Duration. If Duration is negative, Max wins and t is 0.
        double t = Math.Max(0, Math.Min(time, Project.Duration));
        PlayheadTime = t;
        if (Player.IsLoaded) Player.Seek(t);
    }

    /// <summary>Step by whole frames at the given frame rate;
    /// exact frame positions read cleaner than free-form arrow-key increments.</summary>
    public void Step(int frames, int fps = 30) => Seek(PlayheadTime + frames / (double)fps);
    public void Skip(double seconds) => Seek(PlayheadTime + seconds);

    // Keeps the playhead in step with real playback while music is playing. There's
    // no Changed event per tick.
    public void Tick()
    {
        Player.Tick();
        // Only PlayheadTime changes here, so listeners to Changed aren't told about playback
        // progress.
        if (Player.IsLoaded) PlayheadTime = Player.CurrentTime;
    }

    public void RestoreAudio()
    {
        var audio = Project.Audio;
        string? path = audio?.Media.WindowsFilePath;
        // A project with no audio, or a file path of null, unloads any player left over from an
        // earlier project.
        if (path is null) { Player.Unload(); return; }
        try
        {
            // audio is non-null here because path could only be non-null through audio.
            Player.Load(path, audio!);
            ErrorMessage = null;
        }
        catch (Exception ex)
        {
            Player.Unload();
            ErrorMessage = ex.Message;
        }
    }

    public void SetTrim(double start, double end)
    {
        var audio = Project.Audio;
        if (audio is null) return;
        // Both ends keep at least 0.5 s of trimmed audio; e.g. source 10 s, start 9.8 and end 9.9
        // become 9.5 to 10.
        double clampedStart = Math.Max(0, Math.Min(start, audio.SourceDuration - 0.5));
        double clampedEnd = Math.Max(clampedStart + 0.5, Math.Min(end, audio.SourceDuration));
        // The range is clamped before Mutate, so the undo snapshot captures the state before the
        // trim.
        Mutate(p => { p.Audio!.TrimStart = clampedStart; p.Audio.TrimEnd = clampedEnd; });
        // Afterwards the playhead is kept within the new trimmed length.
        Seek(Math.Min(PlayheadTime, audio.TrimmedDuration));
    }

    // Every mutation pushes an undo snapshot first, so any editor action stays reversible.
    public void Mutate(Action<Project> change)
    {
        if (change is null) throw new ArgumentNullException(nameof(change));
        // The snapshot has to come before change runs, or undo would restore the edited state.
        PushUndoSnapshot();
        // Any new edit makes the redo history unreachable.
        _redoStack.Clear();
        change(Project);
        Project.Touch();
        MarkDirty();
    }

    // Re-entrant mutation for continuous edits (drags) that need per-frame redraws without
    // piling up an undo snapshot per pointer event -- pair exactly one BeginInteractiveChange()
    // call (before the drag starts) with any number of MutateInteractive() calls afterwards.
    public void MutateInteractive(Action<Project> change)
    {
        if (change is null) throw new ArgumentNullException(nameof(change));
        // No snapshot is taken here; without a preceding BeginInteractiveChange these edits cannot
        // be undone on their own.
        change(Project);
        Project.Touch();
        MarkDirty();
    }

    /// <summary>Takes one undo snapshot to cover a whole continuous edit (e.g. a drag) that will
    /// then be applied via <see cref="MutateInteractive"/> -- so the entire drag is one undo step,
    /// no matter how many pointer-move events it fires.</summary>
    public void BeginInteractiveChange()
    {
        PushUndoSnapshot();
        _redoStack.Clear();
    }

    public void Undo()
    {
        if (_undoStack.Count == 0) return;
        var snapshot = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        // The current state goes onto redo before it is replaced. Redo mirrors this with the
        // stacks swapped.
        _redoStack.Add(Serialize(Project));
        // This replaces the Project instance, so references taken from the old Project go stale.
        Project = Deserialize(snapshot);
        // Selected layers that don't exist in the restored state are dropped from the selection.
        PruneSelection();
        // The player holds the replaced project's audio track: load the restored one, at the same
        // playhead.
        RestoreAudio();
        Seek(PlayheadTime);
        // An undo counts as an edit too, so it bumps EditGeneration and invalidates an in-flight
        // save.
        MarkDirty();
    }

    public void Redo()
    {
        if (_redoStack.Count == 0) return;
        var snapshot = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        _undoStack.Add(Serialize(Project));
        Project = Deserialize(snapshot);
        PruneSelection();
        RestoreAudio();
        Seek(PlayheadTime);
        MarkDirty();
    }

    public void Select(Guid? id, bool extending = false)
    {
        // A null id clears the whole selection.
        if (id is not Guid selected) { SelectedLayerIds.Clear(); return; }
        if (extending)
        {
            // When extending, selecting an id that is already selected toggles it off.
            if (!SelectedLayerIds.Add(selected)) SelectedLayerIds.Remove(selected);
        }
        else
        {
            SelectedLayerIds.Clear();
            SelectedLayerIds.Add(selected);
        }
    }

    private void PruneSelection()
    {
        var existing = new HashSet<Guid>(Project.Layers.Select(l => l.Id));
        SelectedLayerIds.RemoveWhere(id => !existing.Contains(id));
    }

    public IEnumerable<Layer> SelectedLayers => Project.Layers.Where(l => SelectedLayerIds.Contains(l.Id));

    /// <summary>
    /// HashSet order is unspecified, so with several layers selected, which one counts as primary
    /// is not defined.
    /// </summary>
    public Layer? PrimarySelection => SelectedLayerIds.Count > 0 ? Project.LayerById(SelectedLayerIds.First()) : null;

    public string? ErrorMessage { get; set; }

    // Mutators -----------------------------------------------------------

    /// <summary>False (with ErrorMessage set) when the project's layer-count ceiling
    /// (50) has been reached.</summary>
    public bool AddLayer(Layer layer)
    {
        if (layer is null) throw new ArgumentNullException(nameof(layer));
        ErrorMessage = null;
        // The 50-layer ceiling is checked against the current count before the layer is added.
        if (Project.Layers.Count >= Project.MaxLayers)
        {
            ErrorMessage = "A project can hold up to 50 layers. Delete one to add another.";
            return false;
        }
        // The selection is set before Mutate, so Changed fires with the new layer already
        // selected.
        SelectedLayerIds.Clear();
        SelectedLayerIds.Add(layer.Id);
        Mutate(p => p.Layers.Add(layer));
        return true;
    }

    public void UpdateLayer(Guid id, Action<Layer> change)
    {
        if (change is null) throw new ArgumentNullException(nameof(change));
        Mutate(p =>
        {
            // An unknown id still pushes an undo snapshot and marks the project dirty, even though
            // nothing changes.
            var layer = p.Layers.FirstOrDefault(l => l.Id == id);
            if (layer is not null) change(layer);
        });
    }

    /// <summary>Like <see cref="UpdateLayer"/> but for continuous edits (drags) -- see
    /// <see cref="MutateInteractive"/>: pair one <see cref="BeginInteractiveChange"/> with any
    /// number of these.</summary>
    public void UpdateLayerInteractive(Guid id, Action<Layer> change)
    {
        if (change is null) throw new ArgumentNullException(nameof(change));
        MutateInteractive(p =>
        {
            var layer = p.Layers.FirstOrDefault(l => l.Id == id);
            if (layer is not null) change(layer);
        });
    }

    /// <summary>Same ceiling as <see cref="AddLayer"/> -- the whole duplicate must fit, else nothing is duplicated and ErrorMessage says so.</summary>
    public void DuplicateSelectedLayers()
    {
        var selected = SelectedLayers.ToList();
        ErrorMessage = null;
        if (selected.Count == 0) return;
        // All or nothing: e.g. 48 layers plus 3 selected would exceed 50, so nothing is copied.
        if (Project.Layers.Count + selected.Count > Project.MaxLayers)
        {
            ErrorMessage = "A project can hold up to 50 layers. Delete one to add another.";
            return;
        }
        var pairs = selected.Select(original =>
        {
            // The JSON round trip gives a deep copy, so edits to the clone don't reach the
            // original.
            var clone = CloneLayer(original);
            clone.Id = Guid.NewGuid();
            clone.Name = original.Name + " copy";
            // Nudge slightly so the duplicate is visible instead of invisibly stacked exactly on top.
            clone.Transform.Position = clone.Transform.Position.Offset(0.02, 0.02);
            return (original, clone);
        }).ToList();
        SelectedLayerIds.Clear();
        foreach (var (_, clone) in pairs) SelectedLayerIds.Add(clone.Id);
        Mutate(p =>
        {
            foreach (var (original, clone) in pairs)
            {
                int i = p.Layers.FindIndex(l => l.Id == original.Id);
                // Each copy goes directly above its original in back-to-front order.
                if (i >= 0) p.Layers.Insert(i + 1, clone);
                else p.Layers.Add(clone);
            }
        });
    }

    public void DeleteSelectedLayers()
    {
        var ids = new HashSet<Guid>(SelectedLayerIds);
        if (ids.Count == 0) return;
        SelectedLayerIds.Clear();
        // The ids are copied into a set before the selection is cleared, because the lambda runs
        // after the clear.
        Mutate(p => p.Layers.RemoveAll(l => ids.Contains(l.Id)));
    }

    /// <param name="fromIndex">Index in Project.Layers (back-to-front storage order).</param>
    public void MoveLayer(int fromIndex, int toIndex) => Mutate(p =>
    {
        // An out-of-range fromIndex does nothing but still records an undo step.
        if (fromIndex < 0 || fromIndex >= p.Layers.Count) return;
        var layer = p.Layers[fromIndex];
        p.Layers.RemoveAt(fromIndex);
        // toIndex is clamped after the removal, so Count is a valid position meaning the top of
        // the stack.
        int clamped = Math.Clamp(toIndex, 0, p.Layers.Count);
        p.Layers.Insert(clamped, layer);
    });

    public void NudgeSelection(double dx, double dy)
    {
        var ids = new HashSet<Guid>(SelectedLayerIds);
        if (ids.Count == 0) return;
        Mutate(p =>
        {
            foreach (var layer in p.Layers)
            {
                // Locked layers stay put even when selected.
                if (ids.Contains(layer.Id) && !layer.IsLocked)
                    layer.Transform.Position = layer.Transform.Position.Offset(dx, dy);
            }
        });
    }

    public enum AnimatableProperty { Position, Size, Rotation, Opacity }

    public void AddKeyframeForSelection(AnimatableProperty property)
    {
        double time = PlayheadTime;
        foreach (var id in SelectedLayerIds)
        {
            // Each layer gets its own Mutate call, so keyframing a multi-selection takes several
            // undo steps.
            UpdateLayer(id, layer =>
            {
                switch (property)
                {
                    case AnimatableProperty.Position:
                        // The keyframe records the layer's base Transform value at the playhead
                        // time.
                        layer.Keyframes.Position.Set(layer.Transform.Position, time);
                        break;
                    case AnimatableProperty.Size:
                        layer.Keyframes.Size.Set(layer.Transform.Size, time);
                        break;
                    case AnimatableProperty.Rotation:
                        layer.Keyframes.Rotation.Set(layer.Transform.Rotation, time);
                        break;
                    case AnimatableProperty.Opacity:
                        layer.Keyframes.Opacity.Set(layer.Opacity, time);
                        break;
                }
            });
        }
    }

    public void RemoveKeyframeForSelection(AnimatableProperty property)
    {
        double time = PlayheadTime;
        foreach (var id in SelectedLayerIds)
        {
            UpdateLayer(id, layer =>
            {
                switch (property)
                {
                    case AnimatableProperty.Position: layer.Keyframes.Position.Remove(time); break;
                    case AnimatableProperty.Size: layer.Keyframes.Size.Remove(time); break;
                    case AnimatableProperty.Rotation: layer.Keyframes.Rotation.Remove(time); break;
                    case AnimatableProperty.Opacity: layer.Keyframes.Opacity.Remove(time); break;
                }
            });
        }
    }

    public void AddScene()
    {
        ErrorMessage = null;
        if (Project.Scenes.Count >= Project.MaxScenes)
        {
            ErrorMessage = "A project can hold up to 20 scenes.";
            return;
        }
        double start = PlayheadTime;
        // The new scene is at least 3 s long, or a quarter of the project, but stops at Duration;
        // e.g. duration 60 at playhead 50 gives 50 to 60.
        double end = Math.Min(Project.Duration, start + Math.Max(3, Project.Duration / 4));
        // The name is based on the scene count, so after deletions it can repeat an existing
        // scene's name.
        string name = $"Scene {Project.Scenes.Count + 1}";
        Mutate(p => p.Scenes.Add(new SceneItem { Name = name, Start = start, End = end }));
    }

    public void DeleteScene(Guid id) => Mutate(p =>
    {
        p.Scenes.RemoveAll(s => s.Id == id);
        foreach (var layer in p.Layers)
            if (layer.SceneId == id) layer.SceneId = null;
    });

    private static Layer CloneLayer(Layer layer)
    {
        var json = JsonSerializer.Serialize(layer, ProjectStore.JsonOptions);
        return JsonSerializer.Deserialize<Layer>(json, ProjectStore.JsonOptions)
               ?? throw new InvalidOperationException("Layer clone deserialized to null.");
    }

    private void MarkDirty()
    {
        IsDirty = true;
        EditGeneration++;
        Changed?.Invoke();
    }
    public void ClearDirty() => IsDirty = false;

    /// <summary>
    /// Clears IsDirty only if no edit has happened since <paramref name="observedGeneration"/> was
    /// read (i.e. the caller's in-flight save isn't stale) -- see <see cref="EditGeneration"/>.
    /// Returns whether the dirty flag was actually cleared.
    /// </summary>
    public bool ClearDirtyIfCurrent(int observedGeneration)
    {
        // An edit made since the save read the generation means that save is stale, so the flag
        // stays set.
        if (observedGeneration != EditGeneration) return false;
        IsDirty = false;
        return true;
    }

    private void PushUndoSnapshot()
    {
        _undoStack.Add(Serialize(Project));
        // Removing from index 0 drops the oldest snapshot once there are 201 entries.
        if (_undoStack.Count > UndoLimit) _undoStack.RemoveAt(0);
    }

    private static string Serialize(Project project) => JsonSerializer.Serialize(project, ProjectStore.JsonOptions);
    private static Project Deserialize(string json) =>
        JsonSerializer.Deserialize<Project>(json, ProjectStore.JsonOptions)
        ?? throw new InvalidOperationException("Undo/redo snapshot deserialized to null.");
}
