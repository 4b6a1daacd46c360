using NAudio.Wave;

namespace Jaltedex.Services;

/// <summary>
/// Synthesizes the built-in demo tracks on demand: a plain triad loop with a
/// short exponential-decay kick on each beat, rendered to a cached PCM WAV
/// in the given cache directory.
/// </summary>
public class DemoAudioGenerator {
    public sealed class Tone {
        public string Id { get; }
        public string Title { get; }
        public double DurationSeconds { get; }
        public double RootFrequencyHz { get; }
        public double Bpm { get; }

        public Tone(string id, string title, double durationSeconds, double rootFrequencyHz, double bpm) {
            Id = id;
            Title = title;
            DurationSeconds = durationSeconds;
            RootFrequencyHz = rootFrequencyHz;
            Bpm = bpm;
        }
    }

    public static readonly IReadOnlyList<Tone> Tones = [
        new Tone("demo-tone-lofi", "Lo-fi Demo Tone", 45, 110.00, 76),
        new Tone("demo-tone-edm", "EDM Demo Tone", 45, 146.83, 128),
        new Tone("demo-tone-ambient", "Ambient Demo Tone", 60, 98.00, 60)
    ];

    /// <summary>Semitone offsets above the root for each bar of the chord progression.</summary>
    private static readonly int[][] ChordSemitones = [
        [0, 3, 7],
        [8, 12, 15],
        [3, 7, 10],
        [10, 14, 17]
    ];

    private const int SampleRate = 44100;
    private const int Channels = 2;

    private readonly string _cacheDirectory;
    private readonly object _lock = new();

    public DemoAudioGenerator(string cacheDirectory) {
        _cacheDirectory = cacheDirectory ?? throw new ArgumentNullException(nameof(cacheDirectory));
        Directory.CreateDirectory(_cacheDirectory);
    }

    public static Tone? Find(string id) {
        foreach (var tone in Tones)
            if (tone.Id == id) return tone;
        return null;
    }

    /// <summary>Ensures the tone's WAV exists on disk, rendering it if needed, and returns its path.</summary>
    public string? LocalPath(string id) {
        var tone = Find(id);
        if (tone == null) return null;
        // The lock keeps two callers from rendering the same file at once; a second caller finds
        // the finished file.
        lock (_lock) {
            var path = Path.Combine(_cacheDirectory, id + ".wav");
            // The file's presence alone marks the cache as valid; a failed write deletes its
            // partial file below.
            if (File.Exists(path)) return path;
            try {
                Render(tone, path);
                return path;
            } catch (IOException) {
                // Best-effort cache write; null means the track is not available.
                try { File.Delete(path); } catch (IOException) { }
                return null;
            }
        }
    }

    private static void Render(Tone tone, string outputPath) {
        var format = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);
        using var writer = new WaveFileWriter(outputPath, format);

        var beatSeconds = 60.0 / tone.Bpm;
        var barSeconds = beatSeconds * 4;
        // For example, 45 s at 44100 Hz gives 1,984,500 frames, each written as one identical
        // sample per channel.
        var totalFrames = (int)(tone.DurationSeconds * SampleRate);
        var frame = new float[Channels];

        for (var i = 0; i < totalFrames; i++) {
            var t = i / (double)SampleRate;

            // Triad: the active chord changes once per bar.
            var barIndex = (int)(t / barSeconds) % ChordSemitones.Length;
            double mix = 0;
            foreach (var semitone in ChordSemitones[barIndex]) {
                var freq = tone.RootFrequencyHz * Math.Pow(2, semitone / 12.0);
                mix += Math.Sin(2 * Math.PI * freq * t) * 0.16;
                mix += Math.Sin(2 * Math.PI * freq * 2 * t) * 0.05;
            }

            // Kick on every beat, with a decaying sine body.
            var beatT = t % beatSeconds;
            // Decay rate 18 per second brings the kick to about 1/e within 56 ms.
            var kickDecay = Math.Exp(-beatT * 18.0);
            mix += Math.Sin(2 * Math.PI * 52.0 * beatT) * kickDecay * 0.55;

            // Off-beat hat-ish noise for a little extra character.
            var hatT = (t + beatSeconds / 2) % beatSeconds;
            var hatDecay = Math.Exp(-hatT * 90.0);
            mix += (Math.Sin(t * 91_000) * 0.5 + Math.Sin(t * 71_337) * 0.5) * hatDecay * 0.12;

            // Short fade-in/out so the loop doesn't click.
            double envelope = 1.0;
            if (t < 1.0) envelope = t;
            var remaining = tone.DurationSeconds - t;
            // Linear 1 s ramps at both ends; the smaller of the two envelopes applies, so tones
            // shorter than 2 s never reach full level.
            if (remaining < 1.0) envelope = Math.Min(envelope, Math.Max(0, remaining));

            // Clamped to ±1 because the summed voices and the kick can go beyond the float PCM
            // range.
            var sample = (float)Math.Clamp(mix * envelope, -1.0, 1.0);
            for (var ch = 0; ch < Channels; ch++) frame[ch] = sample;
            writer.WriteSamples(frame, 0, frame.Length);
        }
    }
}
