/*
 * Drives ExportQueue end to end, using a real one-second WAV, a state JSON path and an analytics
 * log inside a per-test temp folder. Jobs enter through ExportCoordinator.Submit. That call either
 * throws ExportDenialException or adds a queued job with a checkpoint folder. A queue's worker
 * runs only after ResumeInterruptedJobs, so tests that skip that call see their jobs stay queued.
 * NewQueue records every queue it builds, and Dispose disposes each one before it deletes the
 * folder.
 */
using System.Runtime.CompilerServices;
using Jaltedex.Core.Export;
using Jaltedex.Core.Rendering;
using Jaltedex.Model;
using Jaltedex.Services;
using NAudio.Wave;

namespace Jaltedex.Tests.Export;

public sealed class ExportQueueTests : IDisposable
{
    /// <summary>
    /// The Guid makes the root unique for each test instance, so tests never share a state file, an
    /// analytics log or checkpoints.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jaltedex-export-" + Guid.NewGuid().ToString("N"));
    private readonly string _statePath;
    private readonly string _analyticsPath;
    private readonly string _audioPath;
    private readonly List<ExportQueue> _queues = new();

    // This machine has no Direct3D: new RenderEngine() throws DllNotFoundException (d3d11.dll), so
    // the queue gets an engine whose device never came up, and a job fails at its first Direct3D call.
    private static readonly RenderEngine Engine = (RenderEngine)RuntimeHelpers.GetUninitializedObject(typeof(RenderEngine));

    public ExportQueueTests()
    {
        Directory.CreateDirectory(_root);
        _statePath = Path.Combine(_root, "export-queue.json");
        _analyticsPath = Path.Combine(_root, "analytics.jsonl");
        _audioPath = Path.Combine(_root, "song.wav");
        // 44100 frames of 16-bit stereo take 4 bytes each, so 44100 * 4 bytes is one second of
        // silence. The using disposes the writer when the constructor ends, so the WAV is complete
        // before any test reads it.
        using var writer = new WaveFileWriter(_audioPath, new WaveFormat(44100, 16, 2));
        writer.Write(new byte[44100 * 4], 0, 44100 * 4);
    }

    public void Dispose()
    {
        foreach (var queue in _queues) queue.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// This is where the tests expect each job's checkpoint: ExportCheckpoints/&lt;job id&gt; under
    /// the test root, beside the state file.
    /// </summary>
    private string CheckpointFolder(Guid jobId) => Path.Combine(_root, "ExportCheckpoints", jobId.ToString());

    private ExportQueue NewQueue()
    {
        var queue = new ExportQueue(Engine, _statePath, new LocalAnalyticsRecorder(_analyticsPath));
        _queues.Add(queue);
        return queue;
    }

    /// <summary>
    /// With SourceDuration 1, the default TrimEnd of 1 exports the whole one-second file; a larger
    /// value lengthens the export.
    /// </summary>
    private Project NewProject(double seconds = 1) => new()
    {
        Name = "Song",
        Audio = new AudioTrackRef { Media = new MediaReference { WindowsFilePath = _audioPath }, SourceDuration = 1, TrimEnd = seconds },
    };

    /// <summary>
    /// An empty audioPath means "use the test WAV", which leaves null free to mean "no audio".
    /// Every job targets the same out.mp4 under the root.
    /// </summary>
    private ExportJob Submit(ExportQueue? queue, Project? project = null, string? audioPath = "", string? engineError = null) =>
        ExportCoordinator.Submit(project ?? NewProject(), new ExportSettings(), Path.Combine(_root, "out.mp4"), queue,
            engineError, null, audioPath == "" ? _audioPath : audioPath);

    [Fact]
    public void SubmittedJobRunsToFailedWithTheRenderersError()
    {
        var queue = NewQueue();
        int changes = 0;
        queue.Changed += () => Interlocked.Increment(ref changes);
        queue.ResumeInterruptedJobs();
        var project = NewProject();

        var job = Submit(queue, project);

        // Polls for up to 30 seconds while the background worker runs the job; the uninitialized
        // engine makes it fail.
        Assert.True(SpinWait.SpinUntil(() => queue.Jobs.Single().Status.IsTerminal(), TimeSpan.FromSeconds(30)));
        var done = queue.Jobs.Single();
        Assert.Equal((job.Id, ExportJobStatus.Failed), (done.Id, done.Status));
        Assert.False(string.IsNullOrEmpty(done.ErrorMessage));
        Assert.NotNull(done.FinishedAt);
        Assert.True(changes >= 3); // queued, running, failed
        Assert.Contains(File.ReadLines(_analyticsPath), line => line.Contains("\"export_failed\""));
        // Assert.Same checks that Submit stores the very settings instance on the project, not a
        // copy.
        Assert.Same(project.LastExportSettings, job.Settings);
        // The checkpoint folder is removed even when the job ends in failure.
        Assert.False(Directory.Exists(CheckpointFolder(job.Id)));
        Assert.Equal(0, queue.PendingCount);
    }

    [Theory]
    [InlineData("no queue", ExportDenialKind.RenderUnavailable, "render_unavailable")]
    [InlineData("engine error", ExportDenialKind.RenderUnavailable, "render_unavailable")]
    [InlineData("no audio", ExportDenialKind.NoAudio, "no_audio")]
    [InlineData("missing audio", ExportDenialKind.NoAudio, "no_audio")]
    [InlineData("huge", ExportDenialKind.NotEnoughDiskSpace, "not_enough_disk_space")]
    public void SubmitRefusesWithItsKindAndCode(string situation, ExportDenialKind kind, string code)
    {
        var queue = NewQueue();
        // About 10^17 bytes at 1080p: more than any disk holds.
        var project = NewProject(situation == "huge" ? 1e11 : 1);

        // Each situation triggers one refusal. The default arm is "huge": a normal submit of the
        // 1e11-second project, so only the disk-space check can refuse it.
        var denial = Assert.Throws<ExportDenialException>(() => situation switch
        {
            "no queue" => Submit(null, project),
            "engine error" => Submit(queue, project, engineError: "no device"),
            "no audio" => Submit(queue, project, audioPath: null),
            "missing audio" => Submit(queue, project, audioPath: Path.Combine(_root, "gone.wav")),
            _ => Submit(queue, project),
        });

        Assert.Equal((kind, code), (denial.Kind, denial.Code));
        // A refused submit adds no job and leaves LastExportSettings unset.
        Assert.Empty(queue.Jobs);
        Assert.Null(project.LastExportSettings);
    }

    [Fact]
    public void CancelEndsAQueuedJobAtOnceAndDeletesItsCheckpoint()
    {
        var queue = NewQueue(); // not resumed: its worker isn't running, so the job stays queued
        var job = Submit(queue);
        // Submit creates the checkpoint folder as soon as the job is queued.
        Assert.True(Directory.Exists(CheckpointFolder(job.Id)));

        // A queued job is cancelled on the spot, with no worker involved, so the assertions below
        // need no waiting.
        queue.Cancel(job.Id);

        var cancelled = queue.Jobs.Single();
        Assert.Equal(ExportJobStatus.Cancelled, cancelled.Status);
        Assert.NotNull(cancelled.FinishedAt);
        Assert.False(Directory.Exists(CheckpointFolder(job.Id)));
        Assert.Equal(0, queue.PendingCount);
    }

    [Fact]
    public void RemoveAndClearFinishedDropJobsAndRaiseChanged()
    {
        var queue = NewQueue();
        // None of these queues is resumed, so all three jobs stay queued until cancelled.
        var (a, b, c) = (Submit(queue), Submit(queue), Submit(queue));
        queue.Cancel(a.Id);
        queue.Cancel(b.Id);
        int changes = 0;
        // The handler is attached after the cancels, so it counts only Remove and ClearFinished:
        // one event each, 2 in all. ClearFinished drops b (cancelled) and keeps c, which is still
        // queued.
        queue.Changed += () => changes++;

        queue.Remove(a.Id);
        Assert.Equal(new[] { b.Id, c.Id }, queue.Jobs.Select(j => j.Id));

        queue.ClearFinished();
        Assert.Equal(c.Id, queue.Jobs.Single().Id);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void AnUnfinishedJobOfADisposedQueueIsListedAgainByTheNextOne()
    {
        var first = NewQueue();
        var job = Submit(first);
        // Dispose leaves the queued job in the state file at _statePath.
        first.Dispose();

        var next = NewQueue();
        // The next queue lists nothing until ResumeInterruptedJobs reads the state file.
        Assert.Empty(next.Jobs);
        next.ResumeInterruptedJobs();

        Assert.Equal(job.Id, next.Jobs.Single().Id);
    }

    [Fact]
    public void PruneKeepsOnlyTheNamedJobsFolders()
    {
        string root = Path.Combine(_root, "Checkpoints");
        var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        // Each folder holds one segment file, so Prune has to delete folders that are not empty.
        foreach (var id in ids) File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, id.ToString())).FullName, "segment-0000.mp4"), "");

        // Only ids[1] is listed as kept; the other two folders under root must go.
        ExportCheckpoint.Prune(new[] { ids[1] }, root);

        Assert.Equal(new[] { ids[1].ToString() }, Directory.GetDirectories(root).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(ExportJobStatus.Queued, false)]
    [InlineData(ExportJobStatus.Running, false)]
    [InlineData(ExportJobStatus.Completed, true)]
    [InlineData(ExportJobStatus.Failed, true)]
    [InlineData(ExportJobStatus.Cancelled, true)]
    public void IsTerminalHoldsForFinishedStatuses(ExportJobStatus status, bool terminal) =>
        Assert.Equal(terminal, status.IsTerminal());
}
