/*
 * Builds the main window's inspector pieces for visualizer presets and palette colors, turns enum
 * values into localized labels, and draws the preview. Applying a preset goes through the editor
 * and then redraws; saving one takes a name from a dialog and writes it to the preset store.
 * RenderAndPresent renders the editor's project at the preview time into an offscreen target,
 * copies that into the swap chain's back buffer and presents it, under a lock on the engine. A
 * scaffold project, a generated sine-wave WAV and a flat spectrum analysis give the preview
 * something to draw. On close, the timers and automation server stop, a dirty project with a known
 * path is saved, and resources are disposed.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Rendering;
using Jaltedex.Editor;
using Jaltedex.Model;
using Jaltedex.Automation;
using Jaltedex.Persistence;
using Jaltedex.Services;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using PaletteMode = Jaltedex.Model.Palette.PaletteMode;

namespace Jaltedex.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The flyout is filled once, here, so a preset saved with this section's save button does not
    /// show up in this same flyout.
    /// </summary>
    private StackPanel BuildVisualizerPresetsSection(VisualizerContent content, Guid layerId, TextBlock statusText)
    {
        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(new TextBlock
        {
            Text = Strings.Get("inspector.presets"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0)
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var openPresetsButton = new Button { Content = Strings.Get("inspector.presets"), AllowFocusOnInteraction = false };
        var presetsFlyout = new MenuFlyout();

        void PopulatePresetsFlyout()
        {
            // Without a preset store the flyout stays empty, but the button still opens it.
            if (_presets is null) return;
            // A disabled item serves as a heading for the built-in list.
            MenuFlyoutExtensions.AddMenuItem(presetsFlyout, Strings.Get("inspector.applyBuiltInPreset")).IsEnabled = false;
            // Built-in presets are filtered by the content's visualizer type, so only matching
            // ones are offered.
            foreach (VisualizerPreset preset in _presets.BuiltIn(content.Type))
            {
                var item = new MenuFlyoutItem { Text = preset.Name };
                // Each handler captures its own preset, because a foreach variable is a fresh
                // variable on each pass.
                item.Click += (_, _) =>
                {
                    // Both kinds of preset replace the content with a copy of the preset's, through
                    // the editor so the change can be undone and the preview redraws.
                    _editor?.UpdateLayer(layerId, l => l.Content = VisualizerPresetStore.CloneContent(preset.Content));
                    statusText.Text = Strings.Format("status.appliedPreset", preset.Name);
                    RenderAndPresent();
                };
                presetsFlyout.Items.Add(item);
            }

            // The user group is only shown when there are saved presets. These are listed whatever
            // their visualizer type.
            if (_presets.Custom.Count > 0)
            {
                presetsFlyout.Items.Add(new MenuFlyoutSeparator());
                MenuFlyoutExtensions.AddMenuItem(presetsFlyout, Strings.Get("inspector.userPresets")).IsEnabled = false;
                foreach (VisualizerPreset user in _presets.Custom)
                {
                    var item = new MenuFlyoutItem { Text = user.Name };
                    item.Click += (_, _) =>
                    {
                        _editor?.UpdateLayer(layerId, l => l.Content = VisualizerPresetStore.CloneContent(user.Content));
                        statusText.Text = Strings.Format("status.appliedPreset", user.Name);
                        RenderAndPresent();
                    };
                    presetsFlyout.Items.Add(item);
                }
            }
        }

        PopulatePresetsFlyout();
        openPresetsButton.Flyout = presetsFlyout;
        row.Children.Add(openPresetsButton);

        var saveButton = new Button { Content = Strings.Get("inspector.savePreset"), AllowFocusOnInteraction = false };
        // Saving writes through the preset store directly rather than through the editor, so it is
        // not an undoable edit and does not redraw.
        saveButton.Click += async (_, _) =>
        {
            string? name = await ShowSavePresetNameDialogAsync(this);
            // A cancelled dialog gives null and a blank name gives an empty string, and both skip
            // the save.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            _presets?.Save(content, name);
            statusText.Text = Strings.Format("status.savedPreset", name);
        };
        row.Children.Add(saveButton);
        section.Children.Add(row);
        return section;
    }

    /// <summary>
    /// A ContentDialog in WinUI needs a XamlRoot, so it is taken from the owner's content, which
    /// must already be set.
    /// </summary>
    private static async System.Threading.Tasks.Task<string?> ShowSavePresetNameDialogAsync(Window owner)
    {
        var textBox = new TextBox
        {
            PlaceholderText = Strings.Get("inspector.presetNameHint"),
            Text = "New Preset"
        };
        var dialog = new ContentDialog
        {
            Title = Strings.Get("inspector.savePreset"),
            Content = textBox,
            PrimaryButtonText = Strings.Get("library.apply"),
            CloseButtonText = Strings.Get("library.cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = owner.Content!.XamlRoot
        };
        ContentDialogResult result = await dialog.ShowAsync();
        // The name is trimmed, so "  Glow  " is saved as "Glow", and an all-space entry becomes
        // empty and is treated as cancel by the caller.
        return result == ContentDialogResult.Primary ? textBox.Text.Trim() : null;
    }

    /// <summary>
    /// Each field edits one channel. It reads the other channels from the layer at edit time rather
    /// than from the seed, so an earlier edit to another channel is kept. The seed only sets the
    /// values first shown. Inputs are clamped to 0..1, so 1.4 is stored as 1 and -0.2 as 0. Without
    /// includeAlpha, alpha is never edited and keeps the layer's value.
    /// </summary>
    private void AddPaletteColorRows(
        StackPanel panel,
        string label,
        RGBA seed,
        Guid layerId,
        Func<Layer, RGBA> getColor,
        Action<Layer, RGBA> setColor,
        bool includeAlpha = false)
    {
        var redGreenRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        redGreenRow.Children.Add(BuildNumericField(label + " R", seed.R, layerId, (l, v) =>
        {
            RGBA existing = getColor(l);
            setColor(l, new RGBA((float)Math.Clamp(v, 0, 1), existing.G, existing.B, existing.A));
        }, DefaultNumericFieldWidth));
        redGreenRow.Children.Add(BuildNumericField(label + " G", seed.G, layerId, (l, v) =>
        {
            RGBA existing = getColor(l);
            setColor(l, new RGBA(existing.R, (float)Math.Clamp(v, 0, 1), existing.B, existing.A));
        }, DefaultNumericFieldWidth));
        panel.Children.Add(redGreenRow);

        var blueAlphaRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        blueAlphaRow.Children.Add(BuildNumericField(label + " B", seed.B, layerId, (l, v) =>
        {
            RGBA existing = getColor(l);
            setColor(l, new RGBA(existing.R, existing.G, (float)Math.Clamp(v, 0, 1), existing.A));
        }, DefaultNumericFieldWidth));
        if (includeAlpha)
        {
            blueAlphaRow.Children.Add(BuildNumericField(label + " A", seed.A, layerId, (l, v) =>
            {
                RGBA existing = getColor(l);
                setColor(l, new RGBA(existing.R, existing.G, existing.B, (float)Math.Clamp(v, 0, 1)));
            }, DefaultNumericFieldWidth));
        }
        panel.Children.Add(blueAlphaRow);
    }

    /// <summary>
    /// Enum values with no entry in these switches fall back to the enum name.
    /// </summary>
    private static string PaletteModeLabel(PaletteMode mode)
    {
        return mode switch
        {
            PaletteMode.Solid => Strings.Get("palette.solid"),
            PaletteMode.Gradient2 => Strings.Get("palette.gradient2"),
            PaletteMode.Gradient3 => Strings.Get("palette.gradient3"),
            PaletteMode.AutoFromArtwork => Strings.Get("palette.artwork"),
            _ => mode.ToString()
        };
    }

    private static string ShapeKindLabel(ShapeKind kind) => kind switch
    {
        ShapeKind.Rectangle => Strings.Get("shape.rectangle"),
        ShapeKind.Ellipse => Strings.Get("shape.ellipse"),
        ShapeKind.Line => Strings.Get("shape.line"),
        ShapeKind.Triangle => Strings.Get("shape.triangle"),
        _ => kind.ToString()
    };

    private static string EffectKindLabel(EffectKind kind) => kind switch
    {
        EffectKind.Shake => Strings.Get("effect.shake"),
        EffectKind.PulseZoom => Strings.Get("effect.pulseZoom"),
        EffectKind.Bloom => Strings.Get("effect.bloom"),
        EffectKind.Grain => Strings.Get("effect.grain"),
        EffectKind.VhsGlitch => Strings.Get("effect.vhsGlitch"),
        EffectKind.ChromaticAberration => Strings.Get("effect.chromaticAberration"),
        EffectKind.Vignette => Strings.Get("effect.vignette"),
        EffectKind.Mirror => Strings.Get("effect.mirror"),
        _ => kind.ToString()
    };

    private static string VisualizerTypeLabel(VisualizerType type) => type switch
    {
        VisualizerType.Spectrum => Strings.Get("visualizer.spectrum"),
        VisualizerType.Waveform => Strings.Get("visualizer.waveform"),
        VisualizerType.Circle => Strings.Get("visualizer.circle"),
        VisualizerType.SphericalField => Strings.Get("visualizer.sphericalField"),
        VisualizerType.ProgressBar => Strings.Get("visualizer.progressBar"),
        _ => type.ToString()
    };

    private static string ProgressBarStyleLabel(ProgressBarStyle style) => style switch
    {
        ProgressBarStyle.Bar => Strings.Get("progress.style.bar"),
        ProgressBarStyle.Rounded => Strings.Get("progress.style.rounded"),
        ProgressBarStyle.Dots => Strings.Get("progress.style.dots"),
        _ => style.ToString()
    };

    private static string WaveformStyleLabel(WaveformStyle style) => style switch
    {
        WaveformStyle.Line => Strings.Get("waveform.style.line"),
        WaveformStyle.Mirrored => Strings.Get("waveform.style.mirrored"),
        WaveformStyle.Filled => Strings.Get("waveform.style.filled"),
        _ => style.ToString()
    };

    private static string SpectrumDirectionLabel(SpectrumDirection direction) => direction switch
    {
        SpectrumDirection.Up => Strings.Get("spectrum.direction.up"),
        SpectrumDirection.Down => Strings.Get("spectrum.direction.down"),
        SpectrumDirection.Mirrored => Strings.Get("spectrum.direction.mirrored"),
        SpectrumDirection.Radial => Strings.Get("spectrum.direction.radial"),
        _ => direction.ToString()
    };

    private static string SpectrumBarStyleLabel(SpectrumBarStyle style) => style switch
    {
        SpectrumBarStyle.Solid => Strings.Get("spectrum.style.solid"),
        SpectrumBarStyle.Dots => Strings.Get("spectrum.style.dots"),
        SpectrumBarStyle.Outline => Strings.Get("spectrum.style.outline"),
        _ => style.ToString()
    };

    /// <summary>
    /// Returns without drawing when any piece of the render chain is missing, such as before setup
    /// completes or after disposal.
    /// </summary>
    private void RenderAndPresent()
    {
        if (_engine is null || _compositor is null || _target is null || _swapChain is null || _editor is null)
        {
            return;
        }

        // The export queue's worker renders with the same engine; both take its lock around the
        // immediate context.
        lock (_engine)
        try
        {
            // The frame is drawn into the offscreen target first, then copied, so the back buffer
            // only ever receives a finished frame.
            _compositor.Render(_editor.Project, _analysis, PreviewTimeSeconds, _target);

            using (ID3D11Texture2D backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0))
            {
                // CopyResource needs the back buffer and the target texture to match in size and
                // format.
                _engine.Context.CopyResource(backBuffer, _target.ColorTexture);
                // A sync interval of 1 waits for one vertical blank before the frame is shown.
                SharpGen.Runtime.Result present = _swapChain.Present(1, PresentFlags.None);
                if (present.Failure)
                {
                    // The failure is reported with its code as eight hex digits, and the canvas
                    // info is left unchanged.
                    StatusText.Text = Strings.Format("status.presentFailed", $"{present} (0x{present.Code:X8})");
                    return;
                }

                // Only updated after a successful present, as in "3 layers · 1920×1080 px @
                // 1.50x".
                CanvasInfoText.Text = $"{_editor.Project.Layers.Count} layers · {_target.Width}×{_target.Height} px @ {Canvas.CompositionScaleX:0.00}x";
            }
        }
        catch (Exception ex)
        {
            // Render errors are shown in the status bar instead of being thrown. Leaving the lock
            // releases the engine for the export worker.
            StatusText.Text = Strings.Format("status.renderFailed", $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Gives one full-canvas spectrum layer with 8 solid-green bars. The audio plays the first 2.0
    /// s of the 2.2 s file, with 0.2 s fades in and out.
    /// </summary>
    private static Jaltedex.Model.Project BuildHardcodedProject()
    {
        var project = new Jaltedex.Model.Project
        {
            Id = Guid.NewGuid(),
            Name = "Scaffold",
            AspectRatio = AspectRatio.Landscape16x9
        };
        project.Layers.Add(new Layer
        {
            Id = Guid.NewGuid(),
            Name = "Spectrum 1",
            Transform = new LayerTransform
            {
                Position = NormalizedPoint.Center,
                Size = NormalizedSize.Full,
                Rotation = 0
            },
            Content = new VisualizerContent
            {
                Type = VisualizerType.Spectrum,
                Palette = new Palette
                {
                    Mode = PaletteMode.Solid,
                    Primary = new RGBA(0f, 1f, 0f, 1f)
                },
                Spectrum = new SpectrumParams { BarCount = 8 }
            }
        });
        string audioFilePath = EnsureScaffoldAudioFile();

        project.Audio = new AudioTrackRef
        {
            Media = new MediaReference
            {
                FileName = "scaffold-audio.wav",
                WindowsFilePath = audioFilePath
            },
            SourceDuration = 2.2,
            TrimStart = 0,
            TrimEnd = 2.0,
            FadeIn = 0.2,
            FadeOut = 0.2
        };
        return project;
    }

    /// <summary>
    /// Writes a 16-bit stereo PCM WAV with a 440 Hz tone into a temp subfolder. FileMode.Create
    /// overwrites it on every call.
    /// </summary>
    private static string EnsureScaffoldAudioFile()
    {
        string directory = Path.Combine(Path.GetTempPath(), "JaltedexScaffold");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "scaffold-audio.wav");

        const int sampleRate = 44100;
        const double frequency = 440;
        const double durationSeconds = 2.2;
        // For example, 2.2 × 44100 = 97020 frames, and at 2 channels × 2 bytes that gives dataSize
        // = 388080.
        int frameCount = (int)(durationSeconds * sampleRate);
        int dataSize = frameCount * sizeof(short) * 2;

        using var stream = new FileStream(path, FileMode.Create);
        using var writer = new BinaryWriter(stream);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: 4 bytes for "WAVE", 24 for the fmt
        // chunk and 8 for the data chunk header, which makes 36 plus the samples.
        writer.Write(36 + dataSize);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        // The fmt chunk holds its size (16), format 1 (PCM), 2 channels, the sample rate, a byte
        // rate of 44100 × 4 = 176400, a block align of 4 and 16 bits per sample.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)2);
        writer.Write(sampleRate);
        writer.Write(sampleRate * sizeof(short) * 2);
        writer.Write((short)(sizeof(short) * 2));
        writer.Write((short)16);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);

        for (int frame = 0; frame < frameCount; frame++)
        {
            double t = (double)frame / sampleRate;
            // Half of short.MaxValue gives a peak of about 16383, which leaves headroom. The same
            // sample is written to the left and right channels.
            short sample = (short)(Math.Sin(2 * Math.PI * frequency * t) * short.MaxValue * 0.5);
            writer.Write(sample);
            writer.Write(sample);
        }

        return path;
    }

    /// <summary>
    /// Holds a single spectrum frame at key 0 with all 128 bins at 200, so every bar draws at the
    /// same height.
    /// </summary>
    private static AudioAnalysis BuildHardcodedAnalysis()
    {
        return new AudioAnalysis
        {
            DurationSeconds = 1.0,
            SampleRate = 44100,
            BinCount = 128,
            QuantizedSpectrum = new Dictionary<int, byte[]>
            {
                [0] = CreateLoudBins(128, 200)
            }
        };
    }

    private static byte[] CreateLoudBins(int count, byte magnitude)
    {
        var buffer = new byte[count];
        for (int i = 0; i < count; i++)
        {
            buffer[i] = magnitude;
        }

        return buffer;
    }

    /// <summary>
    /// The timers and the automation server are stopped first, so no tick renders or autosaves
    /// while resources are being torn down.
    /// </summary>
    private void OnClosed(object sender, WindowEventArgs e)
    {
        _transportTimer?.Stop();
        _automationServer?.Stop();
        _autosaveTimer?.Stop();
        // Saving only happens when there are unsaved changes and a file path exists. The save
        // blocks the closing thread until it finishes.
        if (_editor is { IsDirty: true } && _projectStore is not null && _currentProjectFilePath is not null)
        {
            try
            {
                _projectStore.SaveAsync(_editor.Project, _currentProjectFilePath).GetAwaiter().GetResult();
                // The dirty flag is only cleared after the save succeeds. If the save throws, the
                // catch leaves the flag set.
                _editor.ClearDirty();
            }
            catch
            {
                // Ignore autosave failure on close.
            }
        }
        _editor?.Player.Dispose();
        if (_editor is not null)
        {
            // Detaching the handler stops later editor change notifications from reaching this
            // window.
            _editor.Changed -= OnEditorChanged;
        }
        // The export queue goes first, since its worker renders with the same engine. The engine
        // itself is disposed last, after the swap chain, target, fonts and compositor that use it.
        _exportQueue?.Dispose();
        _swapChain?.Dispose();
        _target?.Dispose();
        _fonts?.Dispose();
        _compositor?.Dispose();
        _engine?.Dispose();
    }
}
#pragma warning restore CA1416
