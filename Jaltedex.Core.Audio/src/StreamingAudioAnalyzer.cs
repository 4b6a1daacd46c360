using MathNet.Numerics.IntegralTransforms;
using Jaltedex.Model;

namespace Jaltedex.Core.Audio;

public class StreamingAudioAnalyzer
{
    /// <summary>
    /// FFT size for each analysis window.
    /// </summary>
    private const int FFT_SIZE = 2048;

    /// <summary>
    /// Target FPS for reactive bars.
    /// </summary>
    private const int DEFAULT_FPS = 30;

    /// <summary>
    /// Number of quantized frequency bins stored per bar (0–255 range).
    /// </summary>
    private const int BIN_COUNT = 128;

    /// <summary>
    /// Fixed noise-floor reference. The effective "silence" threshold after windowing.
    /// Signals below this level read as 0.
    /// </summary>
    private const float NoiseFloorDb = -62f;

    /// <summary>
    /// Fixed full-scale reference. Raising this toward 0 darkens subtle detail but reduces clipping.
    /// </summary>
    private const float CeilingDb = -6f;

    /// <summary>
    /// Difference between the two fixed references that maps to [0, 1].
    /// </summary>
    private const float DbRange = CeilingDb - NoiseFloorDb;

    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly int _fps;

    /// <summary>
    /// Samples per analysis window (sampleRate / targetFPS).
    /// </summary>
    private int _samplesPerBar;

    /// <summary>
    /// Current bar/window index being analyzed.
    /// </summary>
    private int _currentBar;

    private readonly (int First, int Last) _bassBins;
    private readonly (int First, int Last) _midBins;
    private readonly (int First, int Last) _trebleBins;
    private readonly (int First, int Last)[] _loudnessBinRanges;

    /// <summary>
    /// Buffer for accumulating samples until bar is complete.
    /// </summary>
    private List<float> _windowBuffer = new();

    /// <summary>
    /// Quantized frequency spectrum data for each bar.
    /// Dictionary<barIndex, byte[binCount]>.
    /// </summary>
    private Dictionary<int, byte[]> _quantizedSpectrum = new();

    /// <summary>
    /// Four scalar bands per bar (lows, mids, highs, loudness), packed contiguously as
    /// <c>[lows, mids, highs, loudness]</c>.
    /// </summary>
    private Dictionary<int, byte[]> _bandData = new();

    /// <summary>
    /// RMS envelope per bar (for loudness reactivity).
    /// Each call to <see cref="AnalyzeBar"/> appends one RMS value; final index matches bar index.
    /// </summary>
    private List<float> _waveformEnvelope = new();

    public StreamingAudioAnalyzer(int sampleRate, int channels = 2, int framesPerSecond = DEFAULT_FPS)
    {
        _sampleRate      = sampleRate;
        _channels        = channels;
        _fps             = framesPerSecond;
        _samplesPerBar = sampleRate / framesPerSecond;

        double binHz = sampleRate / (double)FFT_SIZE;
        double nyquist = sampleRate / 2.0;
        _bassBins = BinRange(20.0, 250.0, binHz, FFT_SIZE / 2);
        _midBins = BinRange(250.0, 4000.0, binHz, FFT_SIZE / 2);
        _trebleBins = BinRange(4000.0, 16000.0, binHz, FFT_SIZE / 2);
        _loudnessBinRanges = LogSpacedBinRanges(BIN_COUNT, 20.0, Math.Min(16000.0, nyquist), binHz, FFT_SIZE / 2);
    }

    /// <summary>
    /// Process one chunk of PCM samples (interleaved Float32). <paramref name="sampleCount"/> counts interleaved floats (frames × channels).
    /// </summary>
    public void ProcessChunk(float[] samples, int sampleCount)
    {
        if (samples == null || sampleCount == 0) return;

        var workingSamples = _channels == 1
            ? samples.Take(sampleCount).ToArray()
            : MixToMono(samples, sampleCount, _channels);

        int workingOffset = 0;
        while (workingOffset < workingSamples.Length)
        {
            int samplesToTake = Math.Min(_samplesPerBar - _windowBuffer.Count, workingSamples.Length - workingOffset);

            for (int i = 0; i < samplesToTake; i++)
            {
                _windowBuffer.Add(workingSamples[workingOffset + i]);
            }

            workingOffset += samplesToTake;

            if (_windowBuffer.Count >= _samplesPerBar)
            {
                AnalyzeBar();
                _windowBuffer.Clear();
                _currentBar++;
            }
        }
    }

    /// <summary>
    /// Flush any partial window left after the last PCM chunk (end of track).
    /// </summary>
    public void FinalizeAnalysis()
    {
        if (_windowBuffer.Count <= 0) return;

        AnalyzeBar();
        _windowBuffer.Clear();
    }

    /// <summary>
    /// Package the finished envelope and quantized spectrum into the <see cref="AudioAnalysis"/> DTO.
    /// </summary>
    public AudioAnalysis GetAnalysis(double durationSeconds)
    {
        return new AudioAnalysis
        {
            DurationSeconds = durationSeconds,
            SampleRate = _sampleRate,
            QuantizedSpectrum = _quantizedSpectrum,
            BandData = _bandData,
            BinCount = BIN_COUNT,
            WaveformEnvelope = _waveformEnvelope,
            Sensitivity = 1.0f,
            Smoothing = 0.5f,
        };
    }

    /// <summary>
    /// Analyze current window buffer: compute RMS (waveform envelope) and FFT spectrum.
    /// Stores results indexed by <see cref="_currentBar"/>.
    /// </summary>
    private void AnalyzeBar()
    {
        if (_windowBuffer.Count == 0) return;

        // RMS of the window
        var rmsSum = _windowBuffer.Sum(x => x * x);
        var rms = (float)Math.Sqrt(rmsSum / _windowBuffer.Count);
        _waveformEnvelope.Add(rms);

        // FFT processing
        // A window longer than the FFT (high rates, low fps) is analyzed over its first FFT_SIZE samples.
        var complexBuffer = new MathNet.Numerics.Complex32[FFT_SIZE];
        int fftSamples = Math.Min(_windowBuffer.Count, FFT_SIZE);
        for (int i = 0; i < fftSamples; i++)
        {
            complexBuffer[i] = new(_windowBuffer[i], 0f);
        }

        ApplyHannWindow(complexBuffer, fftSamples);
        Fourier.Forward(complexBuffer);

        var magnitudes = ExtractMagnitudes(complexBuffer);
        var logSpectrum = DownsampleLogarithmic(magnitudes);
        var quantized = QuantizeSpectrum(logSpectrum);

        _quantizedSpectrum[_currentBar] = quantized;

        var frame = ComputeBandFrame(magnitudes);
        _bandData[_currentBar] = frame;
    }

    /// <summary>
    /// Extract magnitude from FFT complex output (only positive frequencies).
    /// </summary>
    private static float[] ExtractMagnitudes(MathNet.Numerics.Complex32[] fftOutput)
    {
        int nyquistBin = fftOutput.Length / 2;
        var magnitudes = new float[nyquistBin];

        for (int i = 0; i < nyquistBin; i++)
        {
            magnitudes[i] = fftOutput[i].Magnitude;
        }

        return magnitudes;
    }

    /// <summary>
    /// Downsample magnitudes using logarithmic frequency scaling:
    /// index = pow(magnitudes.size(), i / (128 - 1)).
    /// </summary>
    private static float[] DownsampleLogarithmic(float[] magnitudes)
    {
        int inputSize = magnitudes.Length;
        var output = new float[BIN_COUNT];

        for (int i = 0; i < BIN_COUNT; i++)
        {
            int index = (int)(float)Math.Pow(inputSize, i / (float)(BIN_COUNT - 1));

            index = Math.Min(index, inputSize - 1);
            output[i] = magnitudes[index];
        }

        return output;
    }

    /// <summary>
    /// Four-byte vector per bar (<c>lows</c>, <c>mids</c>, <c>highs</c>, <c>loudness</c>); levels normalized on the fixed dB scale.
    /// </summary>
    private byte[] ComputeBandFrame(float[] magnitudes)
    {
        var lows = AverageNormalizedLevel(magnitudes, _bassBins);
        var mids = AverageNormalizedLevel(magnitudes, _midBins);
        var highs = AverageNormalizedLevel(magnitudes, _trebleBins);
        var loudness = ComputeLoudness(magnitudes);

        return [QuantizeUnit(lows), QuantizeUnit(mids), QuantizeUnit(highs), QuantizeUnit(loudness)];
    }

    private static byte QuantizeUnit(float value)
    {
        return (byte)Math.Clamp(value * 255f, 0f, 255f);
    }

    private static float AverageNormalizedLevel(float[] magnitudes, (int First, int Last) range)
    {
        if (range.First >= range.Last) return 0;

        float sum = 0f;
        for (int bin = range.First; bin < range.Last; bin++)
        {
            sum += NormalizeFixedDb(magnitudes[bin]);
        }

        return sum / (range.Last - range.First);
    }

    private float ComputeLoudness(float[] magnitudes)
    {
        if (_loudnessBinRanges.Length == 0) return 0;

        float loudness = 0f;
        foreach (var range in _loudnessBinRanges)
        {
            float peak = 0f;
            for (int bin = range.First; bin < range.Last; bin++)
            {
                if (magnitudes[bin] > peak) peak = magnitudes[bin];
            }

            loudness += NormalizeFixedDb(peak);
        }

        return loudness / _loudnessBinRanges.Length;
    }

    private static float NormalizeFixedDb(float magnitude)
    {
        float db = 20f * (float)Math.Log10(Math.Max(magnitude, 1e-9f));
        return Math.Clamp((db - NoiseFloorDb) / DbRange, 0f, 1f);
    }

    private static (int First, int Last) BinRange(double lowerHz, double upperHz, double binHz, int halfN)
    {
        int first = Math.Max(1, (int)(lowerHz / binHz));
        int last = Math.Min(halfN, Math.Max(first + 1, (int)Math.Round(upperHz / binHz)));
        return (first, last);
    }

    private static (int First, int Last)[] LogSpacedBinRanges(
        int barCount,
        double minFrequency,
        double maxFrequency,
        double binHz,
        int halfN)
    {
        if (barCount <= 0 || minFrequency <= 0 || maxFrequency <= minFrequency || binHz <= 0)
        {
            return [];
        }

        var logMin = Math.Log(minFrequency);
        var logMax = Math.Log(maxFrequency);
        var ranges = new (int First, int Last)[barCount];

        for (int i = 0; i < barCount; i++)
        {
            var lowerRatio = i / (double)barCount;
            var upperRatio = (i + 1) / (double)barCount;

            var lowerHz = Math.Exp(logMin + lowerRatio * (logMax - logMin));
            var upperHz = Math.Exp(logMin + upperRatio * (logMax - logMin));
            var first = Math.Max(1, (int)(lowerHz / binHz));
            var last = Math.Min(halfN, Math.Max(first + 1, (int)Math.Round(upperHz / binHz)));
            ranges[i] = (first, last);
        }

        return ranges;
    }

    /// <summary>
    /// Quantize floating-point spectrum to a byte (0–255) per bin via logarithmic intensity mapping.
    /// </summary>
    private byte[] QuantizeSpectrum(float[] spectrum)
    {
        // Normalize to max = 1.0
        var maxVal = spectrum.Max();
        if (maxVal == 0) maxVal = 1;

        var output = new byte[BIN_COUNT];
        for (int i = 0; i < BIN_COUNT; i++)
        {
            var normalized = spectrum[i] / maxVal;

            // Logarithmic intensity mapping (breaks up dense clusters)
            var logIntensity = (float)Math.Log10(1f + 9f * normalized);
            output[i] = (byte)(logIntensity * 255f);
        }

        return output;
    }

    private void ApplyHannWindow(MathNet.Numerics.Complex32[] buffer, int sampleCount)
    {
        for (int i = 0; i < sampleCount; i++)
        {
            var multiplier = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (sampleCount - 1)));
            buffer[i] = new(
                buffer[i].Real * multiplier,
                buffer[i].Imaginary * multiplier
            );
        }
    }

    private float[] MixToMono(float[] interleaved, int sampleCount, int channels)
    {
        var mono = new float[sampleCount / channels];
        for (int i = 0; i < mono.Length; i++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++)
            {
                sum += interleaved[i * channels + c];
            }

            mono[i] = sum / channels;
        }

        return mono;
    }
}
