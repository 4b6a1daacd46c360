/*
 * Holds the results of audio analysis and answers level queries at a playback time. The stored
 * data is a quantized spectrum and per-band levels, each keyed by frame index, plus a waveform
 * envelope, beat times and tuning values. Level maps a time to a band frame through GetBandFrame,
 * which buckets time at 30 frames per second and clamps to the stored range. It then scales the
 * chosen band's byte to 0..1.
 */
using System.Collections.Generic;
using System.Linq;
using Jaltedex.Model;
namespace Jaltedex.Core.Audio;

public class AudioAnalysis
{
    public int SampleRate { get; set; } = 44100;
    public double DurationSeconds { get; set; }
    public Dictionary<int, byte[]> QuantizedSpectrum { get; set; } = new();
    public int BinCount { get; set; } = 128;
    public Dictionary<int, byte[]> BandData { get; set; } = new();
    public float Sensitivity { get; set; } = 1.0f;
    public float Smoothing { get; set; } = 0.5f;
    public List<float> WaveformEnvelope { get; set; } = new();
    public List<double> DetectedBeats { get; set; } = new();

    /// <summary>
    /// Returns 0 when no frame is found or the frame holds fewer than four bytes.
    /// </summary>
    public float Level(ReactiveBand band, double audioTime)
    {
        byte[]? frame = GetBandFrame(audioTime);
        if (frame == null || frame.Length < 4)
        {
            return 0f;
        }

        int index = band switch
        {
            ReactiveBand.Bass => 0,
            ReactiveBand.Mid => 1,
            ReactiveBand.Treble => 2,
            ReactiveBand.FullRange => 3,
            _ => 3
        };
        // Index follows the frame layout Bass, Mid, Treble, FullRange; unknown bands fall back to
        // FullRange. Result is in 0..1.
        return frame[index] / 255f;
    }

    private byte[]? GetBandFrame(double audioTime)
    {
        // Thirty buckets per second: 1.25 s gives bucket 37; the cast truncates toward zero.
        int timeBucket = (int)(audioTime * 30);
        if (BandData.TryGetValue(timeBucket, out byte[]? exactFrame))
        {
            return exactFrame;
        }
        // Keys.Max() below needs at least one key, so an empty map returns null here.
        if (BandData.Count == 0)
        {
            return null;
        }
        // Times past the last key use the last bucket and negative times use bucket 0; a gap in
        // the keys inside the range still yields null.
        int clampedBucket = System.Math.Clamp(timeBucket, 0, BandData.Keys.Max());
        return BandData.TryGetValue(clampedBucket, out byte[]? clampedFrame) ? clampedFrame : null;
    }

    public override string ToString() => $"AudioAnalysis(duration={DurationSeconds}s, bars={QuantizedSpectrum.Count}, bins={BinCount})";
}
