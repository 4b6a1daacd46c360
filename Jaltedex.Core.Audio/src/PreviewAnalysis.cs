using System;
namespace Jaltedex.Core.Audio;

using Jaltedex.Core.Audio;

/// <summary>
/// Synthetic analysis data for previewing visualizations without a real audio file.
/// </summary>
public static class PreviewAnalysis
{
    private const int BinCount = 128;
    /// <summary>
    /// At 30 buckets per second, 60 frames cover the 2 s duration.
    /// </summary>
    private const int FrameCount = 60;

    /// <summary>
    /// Returns 60 frames of 128-bin spectrum data (low to high frequency bins) plus per-frame band levels.
    /// </summary>
    public static AudioAnalysis Loud()
    {
        AudioAnalysis analysis = new AudioAnalysis { DurationSeconds = 2.0, SampleRate = 44100, BinCount = BinCount };
        for (int f = 0; f < FrameCount; f++)
        {
            byte[] bars = new byte[BinCount];
            for (int i = 0; i < BinCount; i++)
            {
                // Energy falls from 1 at bin 0 toward 0 at the top bin, giving a bass-heavy shape.
                double binEnergy = System.Math.Pow(1.0 - (i / (double)BinCount), 1.6);
                // Jitter ranges from 0.3 to 1.0 and moves with frame index.
                double jitter = 0.35 * System.Math.Sin((i * 0.55) + (f * 0.2)) + 0.65;
                bars[i] = (byte)System.Math.Clamp(255 * binEnergy * jitter, 0, 255);
            }
            analysis.QuantizedSpectrum[f] = bars;
            // Pulse runs 0..1, so Bass spans 160..250 and Treble 110..150.
            double pulse = 0.5 * System.Math.Sin(f * 0.42) + 0.5;
            analysis.BandData[f] = new byte[]
            {
                (byte)System.Math.Clamp((int)(160 + 90 * pulse), 0, 255),
                (byte)System.Math.Clamp((int)(140 + 60 * pulse), 0, 255),
                (byte)System.Math.Clamp((int)(110 + 40 * pulse), 0, 255),
                (byte)System.Math.Clamp((int)(150 + 80 * pulse), 0, 255)
            };
        }
        return analysis;
    }
}
