/*
 * Decodes an audio file into float samples through NAudio's AudioFileReader, either all at once or
 * in chunks passed to a callback. The constructor only checks that the file exists. OpenAsync
 * creates the reader on a thread-pool thread and fills SampleRate, Channels, DurationSeconds and
 * TotalSamples; ReadSamples, Seek and CurrentTime then work against that reader.
 * ReadAllSamplesAsync and ReadInChunksAsync call OpenAsync themselves, so each starts from the
 * beginning of the file.
 */
namespace Jaltedex.Core.Audio;

using NAudio.Wave;

public class AudioFileDecoder : System.IDisposable
{
    private IWaveProvider? _waveProvider;
    private AudioFileReader? _audioReader;
    private readonly string _filePath;
    public int SampleRate { get; private set; } = 44100;
    public int Channels { get; private set; } = 2;
    public double DurationSeconds { get; private set; }
    public int TotalSamples { get; private set; }

    public AudioFileDecoder(string filePath)
    {
        if (!System.IO.File.Exists(filePath))
        {
            throw new System.IO.FileNotFoundException($"Audio file not found: {filePath}");
        }
        _filePath = filePath;
    }

    /// <summary>
    /// Any failure while opening, such as an unreadable format, surfaces as
    /// InvalidOperationException with the original as inner exception.
    /// </summary>
    public async System.Threading.Tasks.Task OpenAsync()
    {
        await System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // A reader from an earlier OpenAsync is closed before the file is reopened.
                _audioReader?.Dispose();
                _audioReader = new AudioFileReader(_filePath);
                _waveProvider = _audioReader;
                WaveFormat waveFormat = _waveProvider.WaveFormat;
                SampleRate = waveFormat.SampleRate;
                Channels = waveFormat.Channels;
                // DurationSeconds and TotalSamples change only when the reader reports a nonzero
                // length; TotalSamples counts per-channel frames, e.g. 2.5 s at 44100 Hz gives
                // 110250.
                if (_audioReader.TotalTime != System.TimeSpan.Zero)
                {
                    DurationSeconds = _audioReader.TotalTime.TotalSeconds;
                    TotalSamples = (int)(DurationSeconds * SampleRate);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.InvalidOperationException($"Failed to open audio file: {ex.Message}", ex);
            }
        });
    }

    /// <summary>
    /// Returns the number of floats read, counting each channel separately, and 0 at end of stream.
    /// </summary>
    public int ReadSamples(float[] buffer, int offset, int count)
    {
        if (_waveProvider == null)
        {
            throw new System.InvalidOperationException("Audio file not opened. Call OpenAsync() first.");
        }
        return _audioReader?.Read(buffer, offset, count) ?? 0;
    }

    public void Seek(double timeSeconds)
    {
        if (_audioReader == null)
        {
            throw new System.InvalidOperationException("Audio file not opened");
        }

        _audioReader.CurrentTime = System.TimeSpan.FromSeconds(timeSeconds);
    }

    public double CurrentTime => _audioReader?.CurrentTime.TotalSeconds ?? 0.0;

    public async System.Threading.Tasks.Task<float[]> ReadAllSamplesAsync()
    {
        await OpenAsync();
        // Expected interleaved float count, e.g. 110250 frames × 2 channels = 220500.
        int totalSampleCount = TotalSamples * Channels;
        float[] allSamples = new float[totalSampleCount];
        // The chunk holds one second of interleaved audio.
        float[] chunk = new float[SampleRate * Channels];
        int writePosition = 0;
        while (writePosition < totalSampleCount)
        {
            int read = ReadSamples(chunk, 0, chunk.Length);
            if (read == 0)
            {
                break;
            }
            // Caps the copy so a reader yielding more than the computed length cannot write past
            // the array.
            int toCopy = System.Math.Min(read, totalSampleCount - writePosition);
            System.Array.Copy(chunk, 0, allSamples, writePosition, toCopy);
            writePosition += toCopy;
        }
        // If the stream ends early, the array is trimmed to what was actually read.
        if (writePosition < allSamples.Length)
        {
            System.Array.Resize(ref allSamples, writePosition);
        }

        return allSamples;
    }

    /// <summary>
    /// The same buffer is reused for every chunk, so onChunkRead must finish with its contents
    /// before its task completes, and only the first read-count entries are valid.
    /// </summary>
    public async System.Threading.Tasks.Task ReadInChunksAsync(int chunkSize, System.Func<float[], int, System.Threading.Tasks.Task> onChunkRead)
    {
        await OpenAsync();
        float[] buffer = new float[chunkSize];
        int read;
        while ((read = ReadSamples(buffer, 0, chunkSize)) > 0)
        {
            await onChunkRead(buffer, read);
        }
    }

    /// <summary>
    /// After Dispose, ReadSamples throws as if the file had never been opened.
    /// </summary>
    public void Dispose()
    {
        _audioReader?.Dispose();
        _waveProvider = null;
    }
}
