/*
 * Tests EditorViewModel on in-memory projects: adding, duplicating, deleting and reordering
 * layers, selection, nudging, keyframes, scenes, dirty tracking and playhead clamping. Undo and
 * redo are checked by comparing the project's JSON, serialised with the store's options, before
 * and after an edit. Several tests pin the editor's limits: 50 layers, 20 scenes, and a 30 s
 * timeline when there is no audio.
 */
using System.Text.Json;
using Jaltedex.Editor;
using Jaltedex.Model;
using Jaltedex.Persistence;
using NAudio.Wave;

namespace Jaltedex.Tests.Editor;

public class EditorViewModelTests
{
    private static Layer Shape(string name, double x = 0.5, double y = 0.5, double size = 0.2) => new()
    {
        Name = name,
        Content = new ShapeContent(),
        Transform = new LayerTransform { Position = new(x, y), Size = new(size, size) }
    };

    private static EditorViewModel Editor(params Layer[] layers) => new(new Project { Layers = layers.ToList() });

    /// <summary>
    /// Serialising with ProjectStore's options makes the comparison cover every persisted field,
    /// not just the ones a test inspects.
    /// </summary>
    private static string Json(Project p) => JsonSerializer.Serialize(p, ProjectStore.JsonOptions);

    private static Guid[] Ids(EditorViewModel vm) => vm.Project.Layers.Select(l => l.Id).ToArray();

    [Fact]
    public void AddLayerSelectsItAndUndoRedoRestoreExactProjects()
    {
        var vm = Editor(Shape("a"));
        string before = Json(vm.Project);
        var layer = Shape("b");

        // The new layer is appended last and becomes the only selection.
        Assert.True(vm.AddLayer(layer));
        string after = Json(vm.Project);
        Assert.Equal(new[] { "a", "b" }, vm.Project.Layers.Select(l => l.Name));
        Assert.Equal(new[] { layer.Id }, vm.SelectedLayerIds);

        vm.Undo();
        // Undo must restore the exact previous JSON and also clear the selection of the removed
        // layer.
        Assert.Equal(before, Json(vm.Project));
        Assert.Empty(vm.SelectedLayerIds);
        Assert.True(vm.CanRedo);
        vm.Redo();
        Assert.Equal(after, Json(vm.Project));
        Assert.False(vm.CanRedo);
    }

    [Fact]
    public void NewEditAfterUndoDropsRedo()
    {
        var vm = Editor(Shape("a"));
        vm.AddLayer(Shape("b"));
        vm.Undo();
        // A new edit after Undo empties the redo stack, so the Redo below does nothing.
        vm.AddLayer(Shape("c"));

        Assert.False(vm.CanRedo);
        vm.Redo();
        Assert.Equal(new[] { "a", "c" }, vm.Project.Layers.Select(l => l.Name));
    }

    [Fact]
    public void LayerCeilingRefusesAddAndAnOversizedDuplicate()
    {
        var vm = Editor(Enumerable.Range(0, 48).Select(i => Shape($"l{i}")).ToArray());
        vm.Select(vm.Project.Layers[0].Id);
        vm.Select(vm.Project.Layers[1].Id, extending: true);
        vm.Select(vm.Project.Layers[2].Id, extending: true);

        // Three copies on top of 48 layers would make 51, so the duplicate is refused as a whole
        // and no copy is added.
        vm.DuplicateSelectedLayers();
        Assert.Equal(48, vm.Project.Layers.Count);
        Assert.NotNull(vm.ErrorMessage);

        Assert.True(vm.AddLayer(Shape("x")));
        Assert.True(vm.AddLayer(Shape("y")));
        Assert.False(vm.AddLayer(Shape("z")));
        Assert.Equal(50, vm.Project.Layers.Count);
        // Two adds reach 50, and the third is refused with a message naming the limit.
        Assert.Contains("50 layers", vm.ErrorMessage);
    }

    [Fact]
    public void SelectReplacesExtendsTogglesAndClears()
    {
        var a = Shape("a"); var b = Shape("b");
        var vm = Editor(a, b);

        vm.Select(a.Id);
        vm.Select(b.Id, extending: true);
        Assert.Equal(new[] { a, b }, vm.SelectedLayers);
        // An extending select of an already-selected layer removes it from the selection.
        vm.Select(a.Id, extending: true);
        Assert.Equal(new[] { b }, vm.SelectedLayers);
        vm.Select(a.Id);
        Assert.Equal(new[] { a.Id }, vm.SelectedLayerIds);
        vm.Select(null);
        Assert.Empty(vm.SelectedLayerIds);
    }

    [Fact]
    public void DuplicateInsertsDeepCopiesWithNewIdsAboveTheOriginalsAndSelectsThem()
    {
        var a = Shape("a", 0.3, 0.4); var b = Shape("b"); var c = Shape("c");
        var vm = Editor(a, b, c);
        vm.Select(a.Id);
        vm.Select(c.Id, extending: true);

        vm.DuplicateSelectedLayers();

        var layers = vm.Project.Layers;
        // Each copy is inserted directly after its original with " copy" appended to the name.
        // Only the copies end up selected.
        Assert.Equal(new[] { "a", "a copy", "b", "c", "c copy" }, layers.Select(l => l.Name));
        Assert.Equal(5, layers.Select(l => l.Id).Distinct().Count());
        Assert.Equal(new[] { layers[1].Id, layers[4].Id }.OrderBy(g => g), vm.SelectedLayerIds.OrderBy(g => g));
        Assert.IsType<ShapeContent>(layers[1].Content);
        // NotSame proves the content was copied, not shared with the original.
        Assert.NotSame(a.Content, layers[1].Content);
        Assert.Equal(a.Transform.Size, layers[1].Transform.Size);
        // Copies are offset by 0.02 on each axis: 0.3 becomes 0.32 and 0.4 becomes 0.42.
        Assert.Equal(0.32, layers[1].Transform.Position.X, 9);
        Assert.Equal(0.42, layers[1].Transform.Position.Y, 9);
    }

    [Fact]
    public void DeleteRemovesTheSelectedLayers()
    {
        var a = Shape("a"); var b = Shape("b"); var c = Shape("c");
        var vm = Editor(a, b, c);
        vm.Select(a.Id);
        vm.Select(c.Id, extending: true);

        vm.DeleteSelectedLayers();

        Assert.Equal(new[] { b.Id }, Ids(vm));
        Assert.Empty(vm.SelectedLayerIds);
    }

    /// <summary>
    /// Index 0 is the bottom layer. The target index is clamped into the list. In the unknown-index
    /// case the order is unchanged, yet an undo step is still expected.
    /// </summary>
    [Theory]
    [InlineData(0, 1, "bac")]   // up one
    [InlineData(2, 1, "acb")]   // down one
    [InlineData(0, 9, "bca")]   // past the top clamps to the top
    [InlineData(2, -3, "cab")]  // below the bottom clamps to the bottom
    [InlineData(5, 0, "abc")]   // unknown index changes nothing
    public void MoveLayerReordersWithinBounds(int from, int to, string expected)
    {
        var vm = Editor(Shape("a"), Shape("b"), Shape("c"));

        vm.MoveLayer(from, to);

        Assert.Equal(expected, string.Concat(vm.Project.Layers.Select(l => l.Name)));
        Assert.True(vm.CanUndo);
    }

    [Fact]
    public void NudgeMovesSelectedUnlockedLayersOnly()
    {
        var a = Shape("a", 0.2, 0.2); var b = Shape("b", 0.6, 0.6); var c = Shape("c", 0.8, 0.8);
        b.IsLocked = true;
        var vm = Editor(a, b, c);
        vm.Select(a.Id);
        vm.Select(b.Id, extending: true);

        // Only a, which is selected and unlocked, moves, to (0.3, 0.15). Locked b and unselected c
        // keep their positions.
        vm.NudgeSelection(0.1, -0.05);

        var positions = vm.Project.Layers.Select(l => l.Transform.Position).ToArray();
        Assert.Equal(0.3, positions[0].X, 9);
        Assert.Equal(0.15, positions[0].Y, 9);
        Assert.Equal(new NormalizedPoint(0.6, 0.6), positions[1]);
        Assert.Equal(new NormalizedPoint(0.8, 0.8), positions[2]);
    }

    [Fact]
    public void InteractiveDragIsOneUndoStep()
    {
        var a = Shape("a", 0.2, 0.2);
        var vm = Editor(a);
        string before = Json(vm.Project);

        // Everything between BeginInteractiveChange and the Undo is one step: five position
        // updates (the last puts x at 0.2 + 5 × 0.1 = 0.7) and a project rename.
        vm.BeginInteractiveChange();
        for (int i = 1; i <= 5; i++)
            vm.UpdateLayerInteractive(a.Id, l => l.Transform.Position = new(0.2 + i * 0.1, 0.2));
        vm.MutateInteractive(p => p.Name = "dragged");
        Assert.Equal(0.7, vm.Project.Layers[0].Transform.Position.X, 9);

        vm.Undo();
        Assert.Equal(before, Json(vm.Project));
        Assert.False(vm.CanUndo);
    }

    [Fact]
    public void KeyframesAtThePlayheadDriveTheResolvedTransform()
    {
        var a = Shape("a", 0.2, 0.5);
        var vm = Editor(a);
        vm.Select(a.Id);

        // The playhead starts at 0, so the first keyframe records x 0.2 at time 0. The second
        // records x 0.8 at time 10.
        vm.AddKeyframeForSelection(EditorViewModel.AnimatableProperty.Position);
        vm.Seek(10);
        vm.UpdateLayer(a.Id, l => l.Transform.Position = new(0.8, 0.5));
        vm.AddKeyframeForSelection(EditorViewModel.AnimatableProperty.Position);

        var layer = vm.Project.Layers[0];
        Assert.Equal(new[] { 0.0, 10.0 }, layer.Keyframes.Position.Keyframes.Select(k => k.Time));
        // Halfway between the keyframes, x interpolates linearly to 0.5.
        Assert.Equal(0.5, layer.ResolvedTransform(5).Position.X, 9);
        Assert.Equal(0.2, layer.ResolvedTransform(0).Position.X, 9);

        // The playhead is still at 10, so this removes the time-10 keyframe. The single keyframe
        // left then holds 0.2 at every time.
        vm.RemoveKeyframeForSelection(EditorViewModel.AnimatableProperty.Position);
        layer = vm.Project.Layers[0];
        Assert.Equal(new[] { 0.0 }, layer.Keyframes.Position.Keyframes.Select(k => k.Time));
        Assert.Equal(0.2, layer.ResolvedTransform(10).Position.X, 9);
    }

    [Fact]
    public void AddAndDeleteScenesWithinTheLimit()
    {
        var a = Shape("a");
        var vm = Editor(a); // no audio: 30 s
        vm.Seek(25);

        // A new scene runs from the playhead at 25 to the end of the 30 s timeline and is named
        // "Scene 1".
        vm.AddScene();
        var scene = Assert.Single(vm.Project.Scenes);
        Assert.Equal(("Scene 1", 25.0, 30.0), (scene.Name, scene.Start, scene.End));

        vm.UpdateLayer(a.Id, l => l.SceneId = scene.Id);
        vm.DeleteScene(scene.Id);
        Assert.Empty(vm.Project.Scenes);
        // Deleting a scene also clears the SceneId of layers that pointed to it.
        Assert.Null(vm.Project.Layers[0].SceneId);

        for (int i = 0; i < 20; i++) vm.AddScene();
        Assert.Null(vm.ErrorMessage);
        vm.AddScene();
        Assert.Equal(20, vm.Project.Scenes.Count);
        Assert.Contains("20 scenes", vm.ErrorMessage);
    }

    [Fact]
    public void DirtyTrackingSurvivesAnEditMadeDuringASave()
    {
        var vm = Editor(Shape("a"));
        int changed = 0;
        vm.Changed += () => changed++;
        Assert.False(vm.IsDirty);

        // A no-op edit must not bump EditGeneration, set IsDirty or raise Changed.
        vm.NudgeSelection(0.1, 0); // nothing selected: no edit
        Assert.Equal((false, 0, 0), (vm.IsDirty, vm.EditGeneration, changed));

        vm.AddLayer(Shape("b"));
        // The generation is captured as a save would capture it when starting. The Undo plays an
        // edit made while that save is running.
        int saving = vm.EditGeneration;
        vm.Undo();
        Assert.Equal((true, saving + 1, 2), (vm.IsDirty, vm.EditGeneration, changed));
        // A save finishing with the stale generation must not clear the dirty flag. Only the
        // current generation clears it.
        Assert.False(vm.ClearDirtyIfCurrent(saving));
        Assert.True(vm.IsDirty);
        Assert.True(vm.ClearDirtyIfCurrent(vm.EditGeneration));
        Assert.False(vm.IsDirty);
    }

    /// <summary>
    /// With no audio the timeline is 30 s. 15 frames from 12 gives 12.5, so a frame is 1/30 s.
    /// Every result clamps to 0–30, and Tick does not move the playhead when nothing is playing.
    /// </summary>
    [Theory]
    [InlineData(12.0, 0, 0, 12.0)]
    [InlineData(45.0, 0, 0, 30.0)]
    [InlineData(-2.0, 0, 0, 0.0)]
    [InlineData(12.0, 15, 0, 12.5)]
    [InlineData(29.9, 30, 0, 30.0)]
    [InlineData(12.0, 0, 5.5, 17.5)]
    [InlineData(12.0, 0, -20, 0.0)]
    public void SeekStepAndSkipClampToTheDuration(double seek, int frames, double skip, double expected)
    {
        var vm = Editor();
        vm.Seek(seek);
        vm.Step(frames);
        vm.Skip(skip);
        vm.Tick();

        Assert.Equal(expected, vm.PlayheadTime, 9);
    }

    [Fact]
    public void AudioThatCannotPlayIsReportedAndTimingStillFollowsTheTrim()
    {
        string dir = Directory.CreateTempSubdirectory("jaltedex-editor-").FullName;
        try
        {
            string wav = Path.Combine(dir, "tone.wav");
            using (var writer = new WaveFileWriter(wav, WaveFormat.CreateIeeeFloatWaveFormat(8000, 1)))
                writer.WriteSamples(new float[8000 * 10], 0, 8000 * 10);
            var project = new Project { Audio = new AudioTrackRef { Media = new MediaReference { WindowsFilePath = wav }, SourceDuration = 10, TrimEnd = 10 } };

            var vm = new EditorViewModel(project);

            if (OperatingSystem.IsWindows()) return; // a sound device may exist
            Assert.False(vm.Player.IsLoaded);
            Assert.StartsWith("Failed to load audio for playback", vm.ErrorMessage);
            Assert.Contains("winmm", vm.ErrorMessage);
            // With no loaded player, playing is expected to report an error pointing the user to
            // Import Audio.
            vm.TogglePlayPause();
            Assert.Contains("Import Audio", vm.ErrorMessage);

            vm.Seek(9);
            // Trimming to 2–6 leaves a 4 s timeline, so the playhead at 9 clamps to 4, and
            // skipping forward stays at 4.
            vm.SetTrim(2, 6);
            Assert.Equal((2.0, 6.0, 4.0), (project.Audio.TrimStart, project.Audio.TrimEnd, vm.PlayheadTime));
            vm.Skip(10);
            Assert.Equal(4.0, vm.PlayheadTime);
        }
        finally { Directory.Delete(dir, true); }
    }
}
