/*
 * Brings user-chosen files into the editor document. Images and videos become new layers, an image
 * can replace the one in an existing layer, lyric files fill a lyrics layer's lines, a dropped
 * audio file is imported, and a project file can be opened by path. Each picker path follows the
 * same order: check the required services, build a FileOpenPicker, bind it to this window's
 * handle, await the pick, and return quietly on cancel. Image files are decoded and registered
 * under their path before the model is touched. Changes go through `_editor.AddLayer` or
 * `UpdateLayer`, and failures are reported in `StatusText`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Jaltedex.Automation;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Export;
using Jaltedex.Core.Rendering;
using Jaltedex.Editor;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using static Vortice.Direct3D11.D3D11;

namespace Jaltedex.UI;

/// <summary>
/// The top-level window. It routes between the onboarding, Home and editor
/// surfaces and hosts the image, video, lyrics, audio-drop and project-open
/// paths.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// OnFileDrop accepts drops only on Editor, and a successful project open navigates to Editor.
    /// </summary>
    private enum AppRoute { Onboarding, Home, Editor }

    /// <summary>
    /// Picks an image file and adds it as an image layer. The file is
    /// DECODED HERE, before <c>AddLayer</c>, so a corrupt or truncated
    /// file never enters the document — it is ignored and the app reports
    /// why.
    /// </summary>
    private async Task ImportImageAsync()
    {
        // Both the editor and the compositor must exist before the picker opens; otherwise the
        // method returns without feedback.
        if (_editor is null || _compositor is null) return;
        var picker = new FileOpenPicker();
        foreach (var type in ImageImportFileTypeFilter)
            picker.FileTypeFilter.Add(type);
        // A picker in a desktop WinUI window must be tied to the window handle before it is shown,
        // or showing it fails.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        // A null file means the user cancelled, so nothing changes.
        if (file is null) return;

        var absolute = file.Path;
        // The path is both the decode source and the registration key, and it is stored as
        // WindowsFilePath below, so the layer refers to the same key that was registered.
        // ConfigureAwait(true) resumes on the UI thread so StatusText and `_editor` can be used
        // afterwards.
        var (ok, error) = await DecodeAndRegisterImageAsync(
            file.Path, absolute).ConfigureAwait(true);
        if (!ok)
        {
            StatusText.Text = Strings.Format("status.imageUnreadable", error);
            return;
        }

        // The new layer is centred, sized to half the canvas on each axis, and uses Fit. Its name
        // drops the extension, so "cover.png" becomes "cover".
        var added = _editor.AddLayer(new Layer
        {
            Name = Path.GetFileNameWithoutExtension(file.Name),
            Transform = new LayerTransform
            {
                Position = NormalizedPoint.Center,
                Size = new NormalizedSize(0.50, 0.50),
                Rotation = 0,
            },
            Content = new ImageContent
            {
                Media = new MediaReference
                {
                    FileName = file.Name,
                    WindowsFilePath = absolute,
                },
                FitMode = MediaFitMode.Fit,
            },
        });
        // A false result means the model refused the layer; its ErrorMessage is shown if one is
        // set, and analytics are recorded only on success.
        if (!added)
        {
            var modelError = _editor.ErrorMessage;
            if (modelError is not null) StatusText.Text = modelError;
        }
        else _analytics?.Record(new AnalyticsEvent.LayerAdded("image"));
    }

    /// <summary>
    /// Picks a lyric file (.txt, .lrc, .srt) and loads it into the given
    /// lyrics layer as timed lines. Format dispatch is by extension only.
    /// </summary>
    private async Task ImportLyricsAsync(Guid layerId)
    {
        if (_editor is null) return;

        var picker = new FileOpenPicker();
        foreach (var type in LyricsImportFileTypeFilter)
            picker.FileTypeFilter.Add(type);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        // The extension is normalised before dispatch, so "Song.LRC" becomes "lrc".
        var ext = Path.GetExtension(file.Path).TrimStart('.').ToLowerInvariant();
        // Any other extension is reported back to the user and the import stops.
        if (ext is not ("lrc" or "srt" or "txt"))
        {
            StatusText.Text = Strings.Format("error.lyrics.format", ext);
            return;
        }

        try
        {
            // One UpdateLayer for the whole import.
            List<LyricLine> parsedLines = ext switch
            {
                "srt" => await LrcSrtImporter.ImportSrtAsync(file.Path).ConfigureAwait(true),
                "lrc" => await LrcSrtImporter.ImportLrcAsync(file.Path).ConfigureAwait(true),
                _ => LrcSrtImporter.ParsePlainText(
                    await File.ReadAllTextAsync(file.Path).ConfigureAwait(true)),
            };
            // An empty result leaves the layer's existing lines untouched.
            if (parsedLines.Count == 0)
            {
                StatusText.Text = Strings.Get("error.lyrics.noLines");
                return;
            }

            // The parsed list replaces the layer's lines in one update.
            _editor.UpdateLayer(layerId, layer =>
            {
                // If the layer does not hold lyrics content, the callback makes no change.
                if (layer.Content is not LyricsContent lyrics) return;
                lyrics.Lines = parsedLines;
            });
            StatusText.Text = Strings.Format("lyrics.imported", parsedLines.Count);
        }
        catch (Exception)
        {
            StatusText.Text = Strings.Format("error.lyrics.unreadable", file.Name);
        }
    }

    /// <summary>
    /// Picks a video file and adds it as a full-frame video layer.
    /// </summary>
    private async Task ImportVideoAsync()
    {
        // Unlike the image paths, no compositor is needed, because the video is not decoded before
        // it is added.
        if (_editor is null)
            return;

        var picker = new FileOpenPicker();
        foreach (var type in VideoImportFileTypeFilter)
            picker.FileTypeFilter.Add(type);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file is null)
            return;

        // A video layer fills the whole canvas with FillCanvas, and the picked path is stored as
        // is.
        var added = _editor.AddLayer(new Layer
        {
            Name = Path.GetFileNameWithoutExtension(file.Name),
            Transform = new LayerTransform
            {
                Position = NormalizedPoint.Center,
                Size = NormalizedSize.Full,
                Rotation = 0,
            },
            Content = new VideoContent
            {
                Media = new MediaReference
                {
                    FileName = file.Name,
                    WindowsFilePath = file.Path,
                },
                FitMode = MediaFitMode.FillCanvas,
            },
        });
        if (!added)
        {
            var modelError = _editor.ErrorMessage;
            if (modelError is not null) StatusText.Text = modelError;
        }
        else _analytics?.Record(new AnalyticsEvent.LayerAdded("video"));
    }

    /// <summary>
    /// Drag-drop audio import: the first supported audio file among the
    /// dropped items is imported while the editor is showing and no other
    /// import is running.
    /// </summary>
    private async void OnFileDrop(object sender, DragEventArgs e)
    {
        // The `_importInProgress` flag keeps a second drop from starting while an audio import is
        // still running.
        if (_route != AppRoute.Editor || _editor is null || _importInProgress)
            return;
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            return;

        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            // Folders and other non-file items are skipped, and the first file path that passes
            // IsSupportedAudioPath wins. If a folder and "song.mp3" are dropped and MP3 is
            // supported, "song.mp3" is imported.
            var path = items
                .OfType<StorageFile>()
                .Select(f => f.Path)
                .FirstOrDefault(IsSupportedAudioPath);
            if (path is null)
                return;

            // The flag and button are set before the await, and the finally block restores both
            // even if the import throws. The exception then reaches the outer catch.
            _importInProgress = true;
            ImportAudioButton.IsEnabled = false;
            try
            {
                await ImportAudioAsync(path);
            }
            finally
            {
                _importInProgress = false;
                ImportAudioButton.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            // This is an async void handler, so every failure is caught here and shown in the
            // status bar rather than leaving the handler unobserved.
            StatusText.Text = Strings.Format("status.importFailed", ex.Message);
        }
    }

    private async Task OpenProjectAtPathAsync(string path)
    {
        if (_projectStore is null) return;
        try
        {
            // The window navigates to the editor only after the project loads. On any failure the
            // route stays as it was, and the message goes to the status bar and, if it exists, the
            // Home screen.
            var project = await _projectStore.OpenAsync(path);
            await LoadProjectAsync(project, path);
            Navigate(AppRoute.Editor);
            StatusText.Text = Strings.Format("status.opened", project.Name);
        }
        catch (Exception error)
        {
            var message = Strings.Format("status.openFailed", error.Message);
            StatusText.Text = message;
            _homeScreen?.ShowError(message);
        }
    }

    /// <summary>
    /// Picks an image file and swaps it into an existing image layer. The
    /// file is decoded before the layer is touched.
    /// </summary>
    private async Task ReplaceLayerImageAsync(Guid layerId)
    {
        if (_editor is null || _compositor is null) return;
        var picker = new FileOpenPicker();
        foreach (var type in ImageImportFileTypeFilter)
            picker.FileTypeFilter.Add(type);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        var key = file.Path;
        // The file path is again the registration key, and the same value is written into the
        // layer's media reference below.
        var (ok, error) = await DecodeAndRegisterImageAsync(file.Path, key);
        if (!ok)
        {
            StatusText.Text = Strings.Format("status.imageUnreadable", error);
            return;
        }

        // Only Media is replaced; the layer's transform and FitMode stay as they were. A layer
        // without image content is left unchanged.
        _editor.UpdateLayer(layerId, layer =>
        {
            if (layer.Content is not ImageContent image) return;
            image.Media = new MediaReference
            {
                FileName = file.Name,
                WindowsFilePath = key,
            };
        });
    }

    private static async Task<string?> PromptProjectNameAsync(Window owner)
    {
        // The preset-name string serves as both the placeholder and the dialog title.
        var input = new TextBox { PlaceholderText = Strings.Get("inspector.presetName") };
        var dialog = new ContentDialog
        {
            Title = Strings.Get("inspector.presetName"),
            Content = input,
            PrimaryButtonText = Strings.Get("action.save"),
            CloseButtonText = Strings.Get("action.cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = owner.Content.XamlRoot,
            MinWidth = 360,
        };
        // Returns the typed text on Save, which may be an empty string, and null when the dialog
        // is cancelled or closed.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? input.Text : null;
    }
}
