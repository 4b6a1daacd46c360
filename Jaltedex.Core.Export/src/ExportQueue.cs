using System.Text.Json;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Rendering;
using Jaltedex.Persistence;
using Jaltedex.Services;

namespace Jaltedex.Core.Export;

/// <summary>
/// Runs export jobs one at a time on a worker thread, in order of submission, and keeps them in a
/// state file written at every status change, so jobs a closed program left queued or running run
/// again at the next start.
///
/// Threads: the job list is guarded by one lock; readers get copies (Jobs), and Changed may fire on
/// the worker's thread. The worker shares the window's RenderEngine, whose Direct3D 11 immediate
/// context must not be used from two threads at once: the worker holds lock (engine) for each frame
/// it renders and reads back, so every other user of the engine (the preview) must hold
/// lock (engine) while it uses the context.
/// </summary>
public sealed class ExportQueue : IDisposable
{
    private readonly RenderEngine _engine;
    private readonly string _stateFilePath;
    private readonly string _checkpointRoot;
    private readonly IAnalyticsRecording? _analytics;
    private readonly object _gate = new();
    private readonly List<ExportJob> _jobs = new();
    private Thread? _worker;
    private CancellationTokenSource? _runningCancel;
    private Guid? _runningId;
    private volatile bool _disposed;

    /// <summary>Raised after any change to the jobs; may fire on the worker's thread.</summary>
    public event Action? Changed;

    /// <summary>
    /// A null path means %AppData%\Jaltedex\export-queue.json, as AppState does. Checkpoints go in
    /// an ExportCheckpoints folder beside the state file, so by default in ExportCheckpoint.DefaultRoot.
    /// </summary>
    public ExportQueue(RenderEngine engine, string? stateFilePath = null, IAnalyticsRecording? analytics = null)
    {
        _engine = engine;
        _stateFilePath = stateFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jaltedex", "export-queue.json");
        _checkpointRoot = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_stateFilePath))!, "ExportCheckpoints");
        _analytics = analytics;
    }

    /// <summary>Copies of the jobs, in order of submission.</summary>
    public IReadOnlyList<ExportJob> Jobs
    {
        get { lock (_gate) return _jobs.Select(j => j.Snapshot()).ToList(); }
    }

    /// <summary>Queued and running jobs.</summary>
    public int PendingCount
    {
        get { lock (_gate) return _jobs.Count(j => !j.Status.IsTerminal()); }
    }

    /// <summary>
    /// Loads the state file and starts the worker. Jobs that were queued or running when the
    /// program closed run again, going on from their checkpoint, ahead of any submitted since.
    /// The worker starts here, not in the constructor, so nothing runs (or overwrites the state
    /// file) before the earlier jobs are back.
    /// </summary>
    public void ResumeInterruptedJobs()
    {
        List<ExportJob> loaded;
        try
        {
            loaded = File.Exists(_stateFilePath)
                ? JsonSerializer.Deserialize<List<ExportJob>>(File.ReadAllText(_stateFilePath), ProjectStore.JsonOptions) ?? new()
                : new();
        }
        catch
        {
            // An unreadable state file is treated as empty, as AppState does.
            loaded = new();
        }
        lock (_gate)
        {
            foreach (var job in loaded.Where(j => j.Status == ExportJobStatus.Running))
                job.Status = ExportJobStatus.Queued;
            _jobs.InsertRange(0, loaded);
            SaveStateLocked();
            if (_worker is null && !_disposed)
            {
                _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "Export queue" };
                _worker.Start();
            }
            Monitor.PulseAll(_gate);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// A queued job is cancelled at once; a running one stops at its next frame and ends Cancelled.
    /// Either way its checkpoint (and a running job's partial output) is deleted.
    /// </summary>
    public void Cancel(Guid id)
    {
        lock (_gate)
        {
            var job = _jobs.Find(j => j.Id == id);
            if (job is null) return;
            if (job.Status == ExportJobStatus.Running && _runningId == id)
            {
                _runningCancel!.Cancel();
                return;
            }
            if (job.Status != ExportJobStatus.Queued) return;
            job.Status = ExportJobStatus.Cancelled;
            job.FinishedAt = DateTime.UtcNow;
            SaveStateLocked();
        }
        ExportCheckpoint.Delete(ExportCheckpoint.Folder(_checkpointRoot, id));
        Changed?.Invoke();
    }

    public void Remove(Guid id)
    {
        lock (_gate)
        {
            _jobs.RemoveAll(j => j.Id == id);
            SaveStateLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>Removes every completed, failed and cancelled job.</summary>
    public void ClearFinished()
    {
        lock (_gate)
        {
            _jobs.RemoveAll(j => j.Status.IsTerminal());
            SaveStateLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Stops the worker and waits for it to leave the engine. A job it interrupts stays Running in
    /// the state file and resumes at the next start.
    /// </summary>
    public void Dispose()
    {
        Thread? worker;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _runningCancel?.Cancel();
            worker = _worker;
            Monitor.PulseAll(_gate);
        }
        worker?.Join();
    }

    /// <summary>Stores the job's analysis and images in its checkpoint folder and queues it.</summary>
    internal void Enqueue(ExportJob job, AudioAnalysis? analysis,
        IReadOnlyDictionary<string, (int Width, int Height, byte[] Pixels)>? decodedImages)
    {
        ExportCheckpoint.SaveInputs(ExportCheckpoint.Folder(_checkpointRoot, job.Id), analysis, decodedImages);
        lock (_gate)
        {
            _jobs.Add(job.Snapshot());
            SaveStateLocked();
            Monitor.PulseAll(_gate);
        }
        Changed?.Invoke();
    }

    private void WorkerLoop()
    {
        while (true)
        {
            ExportJob? job = null;
            CancellationTokenSource cancel;
            lock (_gate)
            {
                while (!_disposed && (job = _jobs.Find(j => j.Status == ExportJobStatus.Queued)) is null)
                    Monitor.Wait(_gate);
                if (_disposed) return;
                job!.Status = ExportJobStatus.Running;
                job.EstimatedSecondsRemaining = null;
                _runningCancel = cancel = new CancellationTokenSource();
                _runningId = job.Id;
                SaveStateLocked();
            }
            Changed?.Invoke();
            Run(job, cancel.Token);
            lock (_gate)
            {
                _runningCancel = null;
                _runningId = null;
            }
            cancel.Dispose();
        }
    }

    private void Run(ExportJob job, CancellationToken token)
    {
        string folder = ExportCheckpoint.Folder(_checkpointRoot, job.Id);
        string resolution = job.Settings.Resolution.ToString();
        var started = DateTime.UtcNow;
        _analytics?.Record(new AnalyticsEvent.ExportStarted(resolution, (int)job.Settings.FrameRate, job.Settings.Codec.ToString()));
        int shownPercent = -1;
        try
        {
            ExportPipeline.Run(_engine, job, folder, token, (fraction, secondsRemaining) =>
            {
                bool changed;
                lock (_gate)
                {
                    job.Fraction = fraction;
                    job.EstimatedSecondsRemaining = secondsRemaining;
                    // Changed fires once per whole percent, not once per frame.
                    changed = (int)(fraction * 100) != shownPercent;
                    shownPercent = (int)(fraction * 100);
                }
                if (changed) Changed?.Invoke();
            });
            _analytics?.Record(new AnalyticsEvent.ExportFinished(resolution, (DateTime.UtcNow - started).TotalSeconds));
            Finish(job, ExportJobStatus.Completed, null);
        }
        catch (Exception) when (_disposed)
        {
            // Interrupted by Dispose: the job stays Running in the state file and resumes next start.
        }
        catch (ExportException ex) when (ex.Kind == ExportErrorKind.Cancelled)
        {
            Finish(job, ExportJobStatus.Cancelled, null);
            try { File.Delete(job.OutputPath); }
            catch (IOException) { /* a partial file that can't go now stays; the job is cancelled regardless */ }
        }
        catch (Exception ex)
        {
            _analytics?.Record(new AnalyticsEvent.ExportFailed(ex is ExportException export ? export.Kind.ToString() : ex.GetType().Name));
            Finish(job, ExportJobStatus.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Ends the job; its checkpoint goes first, since a finished job never resumes, so a job seen
    /// finished has none.
    /// </summary>
    private void Finish(ExportJob job, ExportJobStatus status, string? errorMessage)
    {
        ExportCheckpoint.Delete(ExportCheckpoint.Folder(_checkpointRoot, job.Id));
        lock (_gate)
        {
            job.Status = status;
            job.ErrorMessage = errorMessage;
            job.FinishedAt = DateTime.UtcNow;
            job.EstimatedSecondsRemaining = null;
            if (status == ExportJobStatus.Completed) job.Fraction = 1;
            SaveStateLocked();
        }
        Changed?.Invoke();
    }

    private void SaveStateLocked()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_stateFilePath))!);
            File.WriteAllText(_stateFilePath, JsonSerializer.Serialize(_jobs, ProjectStore.JsonOptions));
        }
        catch
        {
            // As with AppState, a state file that can't be written leaves the queue working from memory.
        }
    }
}
