/*
 * Checks the model types by their public behaviour: a JSON round trip of a project holding each
 * content kind, keyframe easing, layer and audio fades, export pixel sizes, palette sampling,
 * lyric timing, hex colours, scene membership and rect hit-testing. Most expected values are
 * worked numbers, traced in the comments below.
 */
using System.Text.Json;
using Jaltedex.Model;

namespace Jaltedex.Tests.Model;

public class ModelTests
{
    /// <summary>
    /// The layer's name comes from its content kind; the layer's own Kind follows its content, as
    /// the check on back.Layers shows.
    /// </summary>
    private static Layer LayerOf(LayerContent content) => new() { Name = content.Kind.ToString(), Content = content };

    [Fact]
    public void ProjectWithEveryContentKindRoundTripsThroughJson()
    {
        var project = new Project { Name = "Round trip", AspectRatio = AspectRatio.Portrait9x16 };
        project.Audio = new AudioTrackRef { Media = new MediaReference { LastKnownPath = "/a.wav", FileName = "a.wav" }, SourceDuration = 12, TrimEnd = 10 };
        project.Layers.Add(LayerOf(new VisualizerContent()));
        project.Layers.Add(LayerOf(new TextContent { Text = "Hello" }));
        project.Layers.Add(LayerOf(new LyricsContent { Lines = { new LyricLine { Text = "la", Start = 1, End = 2 } } }));
        project.Layers.Add(LayerOf(new ImageContent { CropOrigin = new NormalizedPoint(0.1, 0.2), Motion = StillMotion.Sway }));
        project.Layers.Add(LayerOf(new VideoContent { PlaybackRate = 2 }));
        project.Layers.Add(LayerOf(new ShapeContent { ShapeKind = ShapeKind.Ellipse }));
        project.Layers.Add(LayerOf(new StickerContent { CatalogId = "star" }));
        project.Layers.Add(LayerOf(new EffectContent { EffectKind = EffectKind.Grain }));
        project.Layers[0].Keyframes.Position.Set(new NormalizedPoint(0.2, 0.3), 1, Easing.EaseIn);
        project.Layers[0].Keyframes.Opacity.Set(0.5, 2);
        project.Scenes.Add(new SceneItem { Name = "Intro", Start = 0, End = 5 });

        var json = JsonSerializer.Serialize(project);
        var back = JsonSerializer.Deserialize<Project>(json)!;

        // Serializing the deserialized project again must give the same text, so nothing is lost
        // or changed by the round trip.
        Assert.Equal(json, JsonSerializer.Serialize(back));
        Assert.Equal(
            new[] { LayerKind.Visualizer, LayerKind.Text, LayerKind.Lyrics, LayerKind.Image, LayerKind.Video, LayerKind.Shape, LayerKind.Sticker, LayerKind.Effect },
            back.Layers.Select(l => l.Kind));
        Assert.Equal(new NormalizedPoint(0.2, 0.3), back.Layers[0].Keyframes.Position.Keyframes[0].Value);
        // Content type is written as a "contentKind" discriminator with a lowercase value.
        Assert.Contains("\"contentKind\":\"sticker\"", json);
        // Bounds is computed from Position and Size (see the last test) and is not written to
        // JSON.
        Assert.DoesNotContain("bounds", json, StringComparison.OrdinalIgnoreCase);
    }

    [Theory]
    [InlineData(Easing.Linear, 0.25)]
    [InlineData(Easing.EaseIn, 0.0625)]
    [InlineData(Easing.EaseOut, 0.4375)]
    [InlineData(Easing.EaseInOut, 0.125)]
    [InlineData(Easing.Hold, 0.0)]
    public void KeyframesInterpolateWithTheirEasing(Easing easing, double progress)
    {
        var keys = new KeyframeTrackSet();
        keys.Position.Set(new NormalizedPoint(0, 0), 0, easing);
        keys.Position.Set(new NormalizedPoint(1, 1), 4);
        keys.Opacity.Set(0, 0, easing);
        keys.Opacity.Set(1, 4);
        var baseTransform = new LayerTransform { Rotation = 30 };

        var resolved = keys.ResolvedTransform(1, baseTransform);

        Assert.Equal(progress, resolved.Position.X, 6);
        // The base opacity of 0.9 plays no part: with keys present, the resolved opacity equals
        // the track progress.
        Assert.Equal(progress, keys.ResolvedOpacity(1, 0.9), 6);
        // Properties without a track keep their base-transform values.
        Assert.Equal(30, resolved.Rotation);
        Assert.Equal(NormalizedSize.Full, resolved.Size);
        // After the last key at t=4, the track holds its final value of 1.
        Assert.Equal(1, keys.ResolvedTransform(10, baseTransform).Position.Y);
    }

    [Fact]
    public void LayerOpacityCombinesKeyframesAndTimeRangeFade()
    {
        // Start 2, End 6, Fade 1 gives these values: 0 before the start, 0.5 at 2.5 (halfway
        // through the fade-in), 1 at 4, and 0.5 at 5.5 (halfway through the fade-out, which starts
        // at 5).
        var layer = new Layer { TimeRange = new LayerTimeRange { Start = 2, End = 6, Fade = 1 } };
        Assert.Equal(0, layer.ResolvedOpacity(1));
        Assert.Equal(0.5, layer.ResolvedOpacity(2.5), 6);
        Assert.Equal(1, layer.ResolvedOpacity(4));
        Assert.Equal(0.5, layer.ResolvedOpacity(5.5), 6);
        Assert.False(layer.IsVisibleAt(7));
        Assert.Equal((2.0, 4.0), layer.TimeRange.Resolved(4));

        // A keyframed opacity of 3 still resolves to 1, so the combined opacity is capped at 1.
        layer.Keyframes.Opacity.Set(3, 0);
        Assert.Equal(1, layer.ResolvedOpacity(4));
    }

    [Fact]
    public void AudioTrimAndFades()
    {
        // Trimming 5..15 gives 10 seconds. SourceTime adds TrimStart (1 → 6) and clamps negatives
        // to 5. Fade-in: 0.5/2 = 0.25. Fade-out starts at 10 − 3 = 7, so 8.5 gives (10 − 8.5)/3 =
        // 0.5. Past the end, at 11, the gain is 0.
        var audio = new AudioTrackRef { TrimStart = 5, TrimEnd = 15, FadeIn = 2, FadeOut = 3 };
        Assert.Equal(10, audio.TrimmedDuration);
        Assert.Equal(6, audio.SourceTime(1));
        Assert.Equal(5, audio.SourceTime(-1));
        Assert.Equal(0.25, audio.FadeGain(0.5), 6);
        Assert.Equal(1, audio.FadeGain(5));
        Assert.Equal(0.5, audio.FadeGain(8.5), 6);
        Assert.Equal(0, audio.FadeGain(11));
        // Project duration follows the trimmed audio, and is 30 when there is no audio.
        Assert.Equal(10, new Project { Audio = audio }.Duration);
        Assert.Equal(30, new Project().Duration);
    }

    [Theory]
    [InlineData(AspectRatio.Landscape16x9, ExportResolution.P1080, 1920, 1080)]
    [InlineData(AspectRatio.Portrait9x16, ExportResolution.P720, 720, 1280)]
    [InlineData(AspectRatio.Square1x1, ExportResolution.P2160, 2160, 2160)]
    [InlineData(AspectRatio.Landscape16x9, ExportResolution.P1440, 2560, 1440)]
    public void ExportPixelSizeFollowsAspect(AspectRatio aspect, ExportResolution resolution, int width, int height)
    {
        var settings = new ExportSettings { Resolution = resolution };
        Assert.Equal((width, height), settings.PixelSize(aspect));
    }

    [Fact]
    public void PaletteColorAtFollowsMode()
    {
        // Gradient3 runs black → white → red. At 0.5 it is exactly white; at 0.25 it is halfway
        // from black to white, so R is 0.5. Position 2 lies past the end and clamps to red.
        var palette = new Palette { Mode = Palette.PaletteMode.Gradient3, Primary = RGBA.Black, Secondary = RGBA.White, Tertiary = new RGBA(1, 0, 0) };
        Assert.Equal(RGBA.White, palette.ColorAt(0.5f));
        Assert.Equal(new RGBA(1, 0, 0), palette.ColorAt(2f));
        Assert.Equal(0.5f, palette.ColorAt(0.25f).R, 3);

        palette.Mode = Palette.PaletteMode.Solid;
        // Solid ignores the position and returns Primary.
        Assert.Equal(RGBA.Black, palette.ColorAt(0.9f));
        palette.Mode = Palette.PaletteMode.Gradient2;
        Assert.Equal(0.5f, palette.ColorAt(0.5f).G, 3);
    }

    [Fact]
    public void LyricsActiveLineAndProgress()
    {
        var lyrics = new LyricsContent
        {
            Lines = { new LyricLine { Start = 1, End = 3 }, new LyricLine { Start = 4 }, new LyricLine { Start = 10 } },
        };
        Assert.Null(lyrics.ActiveLineIndex(0.5));
        Assert.Equal(0, lyrics.ActiveLineIndex(2));
        Assert.Null(lyrics.ActiveLineIndex(3.5));
        Assert.Equal(1, lyrics.ActiveLineIndex(9.9));
        Assert.Equal(2, lyrics.ActiveLineIndex(500));
        Assert.Equal(0.5, lyrics.ProgressOfLine(0, 2), 6);
        Assert.Equal(0.5, lyrics.ProgressOfLine(1, 7), 6);
        Assert.Equal(0.5, lyrics.ProgressOfLine(2, 12), 6);
        Assert.Equal(0, lyrics.ProgressOfLine(5, 2));
    }

    [Theory]
    [InlineData("#FF8000", 1f, 128 / 255f, 0f, 1f, "#FF8000")]
    [InlineData("00ff0080", 0f, 1f, 0f, 128 / 255f, "#00FF00")]
    [InlineData("#FFF", 0f, 0f, 0f, 1f, "#000000")]
    [InlineData("zzzzzz", 0f, 0f, 0f, 1f, "#000000")]
    public void RgbaHexParsesAndFormats(string hex, float r, float g, float b, float a, string back)
    {
        var color = RGBA.FromHex(hex);
        Assert.Equal(new RGBA(r, g, b, a), color);
        Assert.Equal(back, color.ToHex());
    }

    [Fact]
    public void ScenesContainTheirStartButNotTheirEnd()
    {
        // A scene covers [Start, End): its start is included and its end is not.
        var scene = new SceneItem { Start = 2, End = 5 };
        Assert.True(scene.Contains(2));
        Assert.False(scene.Contains(5));
        Assert.False(scene.Contains(1.9));

        var project = new Project { Scenes = { scene } };
        var inScene = new Layer { SceneId = scene.Id };
        var everywhere = new Layer();
        project.Layers.AddRange(new[] { inScene, everywhere });
        // A layer with a SceneId is visible only while its scene contains the time; a layer
        // without one is always visible.
        Assert.Equal(new[] { inScene, everywhere }, project.VisibleLayers(3));
        Assert.Equal(new[] { everywhere }, project.VisibleLayers(6));
    }

    [Fact]
    public void RectContainsGrowsByInsetOfLargerEdge()
    {
        // The rect's right edge is 0.25 + 0.5 = 0.75, so 0.76 lies outside with inset 0 but inside
        // once the 0.05 inset enlarges the rect.
        var rect = new NormalizedRect(0.25, 0.25, 0.5, 0.25);
        Assert.True(rect.Contains(new NormalizedPoint(0.3, 0.3), 0));
        Assert.False(rect.Contains(new NormalizedPoint(0.76, 0.3), 0));
        Assert.True(rect.Contains(new NormalizedPoint(0.76, 0.3), 0.05));
        // Bounds treats Position as the centre: left = 0.5 − 0.25 = 0.25 and top = 0.375 − 0.125 =
        // 0.25, which rebuilds the rect above.
        Assert.Equal(rect, new LayerTransform { Position = new NormalizedPoint(0.5, 0.375), Size = new NormalizedSize(0.5, 0.25) }.Bounds);
    }
}
