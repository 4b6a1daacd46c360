/*
 * Tests the audio decoder on float WAV files written into a temporary directory, and the streaming
 * analyzer's per-frame output. xUnit builds a new instance for each test, so each test gets its
 * own directory, and Dispose deletes it recursively. The analyzer tests always call ProcessChunk,
 * then FinalizeAnalysis, then GetAnalysis.
 */
using Jaltedex.Core.Audio;
using Jaltedex.Model;
using NAudio.Wave;

namespace Jaltedex.Tests.Audio;

public class AudioAnalysisTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jaltedex-audio-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string WriteWav(int sampleRate, int channels, float[] interleaved)
    {
        // A GUID file name keeps several WAVs written by one test from colliding.
        var path = Path.Combine(_dir, Guid.NewGuid() + ".wav");
        // The writer is disposed when the method returns, so NAudio has finished the file before
        // the caller opens the path.
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels));
        writer.WriteSamples(interleaved, 0, interleaved.Length);
        return path;
    }

    /// <summary>
    /// Integer division i / channels turns an interleaved index into a frame index, so every
    /// channel of a frame holds the same sine value at amplitude 0.5.
    /// </summary>
    private static float[] Tone(double hz, int sampleRate, int frames, int channels) =>
        Enumerable.Range(0, frames * channels).Select(i => 0.5f * (float)Math.Sin(2 * Math.PI * hz * (i / channels) / sampleRate)).ToArray();

    [Fact]
    public async Task DecoderReadsWavFormatSamplesAndSeeks()
    {
        // 22050 * 2 * 3 / 2 = 66150 interleaved values, which is 33075 stereo frames, or 1.5 s at
        // 22050 Hz. The values ramp from 0 to 0.999 and repeat.
        var samples = Enumerable.Range(0, 22050 * 2 * 3 / 2).Select(i => (i % 1000) / 1000f).ToArray();
        using var decoder = new AudioFileDecoder(WriteWav(22050, 2, samples));

        var all = await decoder.ReadAllSamplesAsync();

        Assert.Equal((22050, 2, 33075), (decoder.SampleRate, decoder.Channels, decoder.TotalSamples));
        Assert.Equal(1.5, decoder.DurationSeconds, 6);
        Assert.Equal(samples, all);
        // One second is frame 22050, so the next read should start at interleaved index 22050 * 2
        // = 44100.
        decoder.Seek(1.0);
        var chunk = new float[4];
        Assert.Equal(4, decoder.ReadSamples(chunk, 0, 4));
        Assert.Equal(samples.Skip(22050 * 2).Take(4), chunk);
        Assert.Equal(1.0, decoder.CurrentTime, 3);
    }

    [Fact]
    public async Task DecoderRejectsMissingFileAndReadsBeforeOpen()
    {
        // A missing path fails in the constructor. A file that exists but is not audio only fails
        // when it is read or opened.
        Assert.Throws<FileNotFoundException>(() => new AudioFileDecoder(Path.Combine(_dir, "none.wav")));
        var notWav = Path.Combine(_dir, "bad.wav");
        File.WriteAllText(notWav, "not audio");
        using var decoder = new AudioFileDecoder(notWav);
        Assert.Throws<InvalidOperationException>(() => decoder.ReadSamples(new float[4], 0, 4));
        await Assert.ThrowsAsync<InvalidOperationException>(decoder.OpenAsync);
    }

    [Fact]
    public async Task LowToneAnalyzedFromWavRaisesBassWellAboveTreble()
    {
        // As the program joins it: decode the whole file, analyze at 30 frames per second.
        using var decoder = new AudioFileDecoder(WriteWav(44100, 2, Tone(80, 44100, 88200, 2)));
        var samples = await decoder.ReadAllSamplesAsync();
        var analyzer = new StreamingAudioAnalyzer(decoder.SampleRate, decoder.Channels, framesPerSecond: 30);
        analyzer.ProcessChunk(samples, samples.Length);
        analyzer.FinalizeAnalysis();
        var analysis = analyzer.GetAnalysis(decoder.DurationSeconds);

        // 88200 frames at 44100 Hz last 2 s, which gives 2 * 30 = 60 analysis frames.
        Assert.Equal(60, analysis.BandData.Count);
        Assert.True(analysis.Level(ReactiveBand.Bass, 1.0) > 0.5f);
        Assert.True(analysis.Level(ReactiveBand.Bass, 1.0) > analysis.Level(ReactiveBand.Treble, 1.0) + 0.4f);
        Assert.True(analysis.Level(ReactiveBand.FullRange, 1.0) > 0f);
        // Times past the end reuse the last frame.
        Assert.Equal(analysis.Level(ReactiveBand.Bass, 59 / 30.0), analysis.Level(ReactiveBand.Bass, 10.0));
    }

    [Theory]
    [InlineData(1.0, 30, 30)]
    [InlineData(1.0, 60, 60)]
    [InlineData(1.01, 30, 31)] // the partial window at the end is flushed as one more frame
    [InlineData(1.0, 20, 20)] // a window longer than the 2048-sample FFT
    public void FrameCountFollowsDurationTimesFramesPerSecond(double seconds, int fps, int frames)
    {
        // At 30 fps a window is 44100 / 30 = 1470 samples. 1.01 s rounds to 44541 samples: 30 full
        // windows plus 441 left over, which makes the 31st frame.
        var samples = Tone(440, 44100, (int)Math.Round(seconds * 44100), 1);
        var analyzer = new StreamingAudioAnalyzer(44100, 1, fps);
        analyzer.ProcessChunk(samples, samples.Length);
        analyzer.FinalizeAnalysis();

        var analysis = analyzer.GetAnalysis(seconds);

        Assert.Equal(frames, analysis.BandData.Count);
        Assert.Equal(frames, analysis.QuantizedSpectrum.Count);
        Assert.Equal(frames, analysis.WaveformEnvelope.Count);
    }

    [Fact]
    public void SilenceGivesZeroLevels()
    {
        // Framerate is left at the constructor default. The input is one second of stereo zeros.
        var analyzer = new StreamingAudioAnalyzer(44100, 2);
        analyzer.ProcessChunk(new float[44100 * 2], 44100 * 2);
        analyzer.FinalizeAnalysis();

        var analysis = analyzer.GetAnalysis(1.0);

        Assert.All(Enum.GetValues<ReactiveBand>(), band => Assert.Equal(0f, analysis.Level(band, 0.5)));
        Assert.All(analysis.WaveformEnvelope, rms => Assert.Equal(0f, rms));
    }
}
