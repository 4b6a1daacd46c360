using System.Text.Json;
using Jaltedex.Core.Audio;
using Jaltedex.Persistence;

namespace Jaltedex.Core.Export;

/// <summary>
/// A folder per job under a root, holding what the job needs to resume: the analysis and decoded
/// images it was submitted with, its finished video segments and its encoded audio.
/// </summary>
public static class ExportCheckpoint
{
    private const string AnalysisFileName = "analysis.json";
    private const string ImagesFileName = "images.bin";

    /// <summary>%AppData%\Jaltedex\ExportCheckpoints, beside the queue's default state file.</summary>
    public static string DefaultRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jaltedex", "ExportCheckpoints");

    /// <summary>Deletes every job folder under the root except those of the given jobs.</summary>
    public static void Prune(IEnumerable<Guid> keepJobIds, string? root = null)
    {
        root ??= DefaultRoot;
        if (!Directory.Exists(root)) return;
        var keep = keepJobIds.Select(id => id.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string folder in Directory.GetDirectories(root))
        {
            if (!keep.Contains(Path.GetFileName(folder))) Directory.Delete(folder, recursive: true);
        }
    }

    internal static string Folder(string root, Guid jobId) => Path.Combine(root, jobId.ToString());

    /// <summary>
    /// Segment files appear under their final name only once finished, so a resumed job can skip
    /// every segment whose file exists.
    /// </summary>
    internal static string SegmentPath(string folder, int index) => Path.Combine(folder, $"segment-{index:D4}.mp4");

    /// <summary>Where a segment is written until it is finished; the extension stays .mp4 for the sink writer.</summary>
    internal static string PartialSegmentPath(string folder, int index) => Path.Combine(folder, $"segment-{index:D4}.partial.mp4");

    internal static void SaveInputs(string folder, AudioAnalysis? analysis,
        IReadOnlyDictionary<string, (int Width, int Height, byte[] Pixels)>? decodedImages)
    {
        Directory.CreateDirectory(folder);
        if (analysis is not null)
            File.WriteAllText(Path.Combine(folder, AnalysisFileName), JsonSerializer.Serialize(analysis, ProjectStore.JsonOptions));
        if (decodedImages is null) return;
        using var writer = new BinaryWriter(File.Create(Path.Combine(folder, ImagesFileName)));
        writer.Write(decodedImages.Count);
        foreach (var (key, (width, height, pixels)) in decodedImages)
        {
            writer.Write(key);
            writer.Write(width);
            writer.Write(height);
            writer.Write(pixels.Length);
            writer.Write(pixels);
        }
    }

    /// <summary>What SaveInputs wrote; a missing file gives no analysis or no images.</summary>
    internal static (AudioAnalysis? Analysis, Dictionary<string, (int Width, int Height, byte[] Pixels)> Images) LoadInputs(string folder)
    {
        string analysisPath = Path.Combine(folder, AnalysisFileName);
        AudioAnalysis? analysis = File.Exists(analysisPath)
            ? JsonSerializer.Deserialize<AudioAnalysis>(File.ReadAllText(analysisPath), ProjectStore.JsonOptions)
            : null;
        var images = new Dictionary<string, (int Width, int Height, byte[] Pixels)>();
        string imagesPath = Path.Combine(folder, ImagesFileName);
        if (!File.Exists(imagesPath)) return (analysis, images);
        using var reader = new BinaryReader(File.OpenRead(imagesPath));
        for (int count = reader.ReadInt32(); count > 0; count--)
        {
            string key = reader.ReadString();
            int width = reader.ReadInt32();
            int height = reader.ReadInt32();
            images[key] = (width, height, reader.ReadBytes(reader.ReadInt32()));
        }
        return (analysis, images);
    }

    /// <summary>Best effort: a folder that can't be deleted now (a file still open) is left for Prune.</summary>
    internal static void Delete(string folder)
    {
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
