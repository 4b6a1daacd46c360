using Jaltedex.Model;
using NAudio.Wave;

namespace Jaltedex.Core.Audio;

/// <summary>
/// The audio side of the video preview. It honours the track's trim mapping and fade.
///
/// It's a second stream, purposely separate from <see cref="AudioFileDecoder"/>. The decoder keeps things in the source-time domain
/// for render and export; the player keeps things in the *output*-time domain. Playback goes through <see cref="WaveOutEvent"/>.
///
/// Playback time is driven by the device clock so the audio continues even when UI rendering is stalled. <see cref="Tick"/> reads
/// that clock and applies <see cref="Volume"/> and the fade to the device volume.
/// </summary>
public class AudioPlayer : System.IDisposable
{
    private AudioFileReader? _reader;
    private WaveOutEvent? _waveOut;
    private AudioTrackRef? _track;
    private double _segmentStartTime;
    private bool _disposed;
    private bool _wasPlayingLastTick;

    public float Volume { get; set; } = 1.0f;
    public bool IsLoaded => _reader != null && _waveOut != null;
    public bool IsPlaying => _waveOut?.PlaybackState == PlaybackState.Playing;
    /// <summary>Current time in output-time seconds.</summary>
    public double CurrentTime { get; private set; }
    public double Duration => _track?.TrimmedDuration ?? 0;

    /// <summary>
    /// Loads the source file for the given track. The track's fade is applied to the device volume in <see cref="Tick"/>.
    /// </summary>
    public void Load(string filePath, AudioTrackRef track)
    {
        Unload();
        try
        {
            _reader = new AudioFileReader(filePath);
            // Device latency is in milliseconds.
            _waveOut = new WaveOutEvent { DesiredLatency = 100 };
            _waveOut.Init(_reader);
            _track = track;
            _segmentStartTime = 0;
            CurrentTime = 0;
        }
        catch (System.Exception ex)
        {
            // Releases whatever was half-created before rethrowing.
            Unload();
            throw new System.InvalidOperationException($"Failed to load audio for playback: {ex.Message}", ex);
        }
    }

    /// <summary>Unloads the player and releases the device.</summary>
    public void Unload()
    {
        _waveOut?.Stop();
        _waveOut?.Dispose();
        _waveOut = null;
        _reader?.Dispose();
        _reader = null;
        _track = null;
        CurrentTime = 0;
        _wasPlayingLastTick = false;
    }

    public void Play()
    {
        if (!IsLoaded)
        {
            return;
        }
        // Playing from the end plays nothing, so rewind.
        if (CurrentTime >= Duration - 0.001)
        {
            Seek(0);
        }
        _waveOut!.Play();
    }

    public void Pause()
    {
        _waveOut?.Pause();
        _wasPlayingLastTick = false;
    }

    /// <summary>Seeks to the given output-time position.</summary>
    public void Seek(double videoTime)
    {
        if (!IsLoaded || _track == null)
        {
            return;
        }
        // Clamps to 0..Duration, so Seek(-1) rewinds and Seek past the end lands on the end.
        double t = System.Math.Max(0, System.Math.Min(videoTime, Duration));
        bool wasPlaying = IsPlaying;
        // Stopping resets the device position counter, which Tick adds to _segmentStartTime.
        _waveOut!.Stop();
        // The reader runs in source time, so the output time is mapped through the track's trim.
        _reader!.CurrentTime = System.TimeSpan.FromSeconds(_track.SourceTime(t));
        _segmentStartTime = t;
        CurrentTime = t;
        if (wasPlaying)
        {
            _waveOut.Play();
        }
        else
        {
            // Seeking while paused: reset the playing-last flag so the next Tick doesn't pin the position to the end.
            _wasPlayingLastTick = false;
        }
    }

    public void Tick()
    {
        if (_waveOut == null)
        {
            return;
        }

        if (!IsPlaying)
        {
            // Stopped playing at the end: pin the position to the end.
            if (_wasPlayingLastTick && _waveOut.PlaybackState == PlaybackState.Stopped)
            {
                CurrentTime = Duration;
            }
            _wasPlayingLastTick = false;
            return;
        }

        // Time from the device clock (seconds played since playback last started).
        double playedSeconds = ((double)_waveOut.GetPosition()) / _waveOut.OutputWaveFormat.AverageBytesPerSecond;
        CurrentTime = System.Math.Max(0, System.Math.Min(_segmentStartTime + playedSeconds, Duration));

                // The fade multiplies the user volume; the device accepts only 0..1, hence the
                // clamp.
                double vol = Volume * (_track?.FadeGain(CurrentTime) ?? 1.0);
        _waveOut.Volume = (float)System.Math.Clamp(vol, 0.0, 1.0);

        if (CurrentTime >= Duration - 0.001)
        {
            CurrentTime = Duration;
            // Pausing rather than stopping keeps Play able to detect the end and rewind.
            _waveOut.Pause();
        }
        // Lets the next non-playing Tick tell a natural stop at the end from a user pause.
        _wasPlayingLastTick = true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Unload();
    }
}
