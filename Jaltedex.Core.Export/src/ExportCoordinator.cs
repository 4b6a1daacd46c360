using System.Text.Json;
using Jaltedex.Core.Audio;
using Jaltedex.Model;
using Jaltedex.Persistence;

namespace Jaltedex.Core.Export;

/// <summary>
/// Prepares exports for the queue: settings, output names, and the checks made before a job is
/// queued.
/// </summary>
public static class ExportCoordinator
{
    /// <summary>Used when a name has nothing left after sanitising, as the export dialog names blank projects.</summary>
    private const string DefaultFileName = "jaltedex-video";

    /// <summary>Characters Windows refuses in file names; control characters are refused too.</summary>
    private static readonly char[] InvalidFileNameChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>A copy with every value the enums don't define (or a non-positive bitrate) back to its default.</summary>
    public static ExportSettings ResolvedSettings(ExportSettings settings)
    {
        var defaults = new ExportSettings();
        return new ExportSettings
        {
            Resolution = Enum.IsDefined(settings.Resolution) ? settings.Resolution : defaults.Resolution,
            Codec = Enum.IsDefined(settings.Codec) ? settings.Codec : defaults.Codec,
            FrameRate = Enum.IsDefined(settings.FrameRate) ? settings.FrameRate : defaults.FrameRate,
            AudioBitrate = settings.AudioBitrate > 0 ? settings.AudioBitrate : defaults.AudioBitrate,
        };
    }

    /// <summary>The name without characters a file name may not hold, trimmed; "jaltedex-video" when nothing is left.</summary>
    public static string SanitizedFileName(string name)
    {
        string kept = new string(name.Where(c => c >= ' ' && Array.IndexOf(InvalidFileNameChars, c) < 0).ToArray()).Trim();
        return kept.Length == 0 ? DefaultFileName : kept;
    }

    /// <summary>directory/name.mp4, or name (2).mp4, name (3).mp4 … when a file already has the name.</summary>
    public static string UniqueOutputPath(string directory, string fileName)
    {
        string path = Path.Combine(directory, fileName + ".mp4");
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(directory, $"{fileName} ({n}).mp4");
        return path;
    }

    /// <summary>
    /// Queues an export of the project and records its settings as the project's last ones. Refuses
    /// with ExportDenialException when there is no renderer (no queue, or the engine failed), no
    /// audio file, or less free space on the output's drive than the estimated file size.
    /// </summary>
    public static ExportJob Submit(
        Project project,
        ExportSettings settings,
        string outputPath,
        ExportQueue? queue,
        string? renderEngineError,
        AudioAnalysis? analysis,
        string? audioPath,
        bool includesPremiumLayers = false,
        IReadOnlyDictionary<string, (int Width, int Height, byte[] Pixels)>? decodedImages = null,
        IReadOnlyList<string>? customFontPaths = null)
    {
        if (queue is null || renderEngineError is not null)
            throw new ExportDenialException(ExportDenialKind.RenderUnavailable,
                $"Rendering is not available{(renderEngineError is null ? "." : $": {renderEngineError}")}");
        if (string.IsNullOrEmpty(audioPath) || !File.Exists(audioPath))
            throw new ExportDenialException(ExportDenialKind.NoAudio, "The project has no audio file to export.");

        var resolved = ResolvedSettings(settings);
        long needed = resolved.EstimatedFileSize(project.AspectRatio, project.Duration);
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(outputPath))!);
        if (drive.AvailableFreeSpace < needed)
            throw new ExportDenialException(ExportDenialKind.NotEnoughDiskSpace,
                $"Not enough free space on {drive.Name}: the video needs about {needed / 1_048_576 + 1} MB.");

        project.LastExportSettings = resolved;
        var job = new ExportJob
        {
            ProjectId = project.Id,
            ProjectName = project.Name,
            Settings = resolved,
            OutputPath = outputPath,
            Project = JsonSerializer.Deserialize<Project>(JsonSerializer.Serialize(project, ProjectStore.JsonOptions), ProjectStore.JsonOptions)!,
            AudioPath = audioPath,
            CustomFontPaths = customFontPaths?.ToList() ?? new(),
            IncludesPremiumLayers = includesPremiumLayers,
        };
        queue.Enqueue(job, analysis, decodedImages);
        return job;
    }
}
