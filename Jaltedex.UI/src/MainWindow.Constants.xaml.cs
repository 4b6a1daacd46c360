/*
 * Declares fixed values for the main window: extension lists for audio, image, video and lyrics
 * imports, and the autosave interval.
 */
using System;

namespace Jaltedex.UI;

public sealed partial class MainWindow
{
    /// <summary>Supported music import extensions.</summary>
    private static readonly string[] AudioImportFileTypeFilter = [".mp3", ".wav", ".wave", ".m4a", ".aac", ".flac"];

    /// <summary>Interval between autosaves.</summary>
    private static readonly TimeSpan AutosaveInterval = TimeSpan.FromSeconds(4);

    /// <summary>Supported image import extensions.</summary>
    private static readonly string[] ImageImportFileTypeFilter =
        [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tiff"];

    /// <summary>
    /// Video extensions accepted for import; each entry keeps its leading dot, like the other
    /// lists.
    /// </summary>
    private static readonly string[] VideoImportFileTypeFilter = [".mp4", ".mov", ".m4v"];
    /// <summary>
    /// Lyrics import extensions, with plain .txt alongside the .lrc and .srt formats.
    /// </summary>
    private static readonly string[] LyricsImportFileTypeFilter = [".lrc", ".srt", ".txt"];
}
