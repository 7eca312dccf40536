/*
 * Checks small startup helpers: the failure summary for aggregate exceptions, the file pickers'
 * queued-path handling, save errors for a missing folder, and FrameGate's wait for a presented
 * frame.
 */
using RalriTor.Data;
using Xunit;

namespace RalriTor.Tests;

public class StartupTests
{
    [Fact]
    public void FailureSummaryUnwrapsASingleInnerAndKeepsTheFirstLine()
    {
        Exception caught;
        // The exception is thrown so it carries a stack trace, which the summary turns into the
        // "(at StartupTests." location.
        try { throw new InvalidOperationException("first line\nsecond line"); }
        catch (Exception ex) { caught = ex; }
        var text = FailureSummary.Describe(new AggregateException(caught));
        Assert.StartsWith("InvalidOperationException: first line (at StartupTests.", text);
        Assert.DoesNotContain("second", text);
        // Two failures stay reported as the aggregate.
        Assert.StartsWith("AggregateException", FailureSummary.Describe(new AggregateException(caught, caught)));
    }

    [Fact]
    public void FilePickerHandsAQueuedFileOutOnceAndAMissingOneNotAtAll()
    {
        var file = Path.Combine(TestData.NewFolder("pick"), "kick.wav");
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });

        FilePicker.Queue(file);
        FilePicker.Open(".wav");
        // A queued pick is handed out once; taking it again gives null and clears the last path.
        Assert.Equal(new byte[] { 1, 2, 3 }, FilePicker.TakePicked()!.Value.Bytes);
        Assert.Equal(file, FilePicker.LastPickedFullPath);
        Assert.Null(FilePicker.TakePicked());
        Assert.Null(FilePicker.LastPickedFullPath);

        // A path to a missing file is dropped from the queue when Open runs, and nothing is
        // picked.
        FilePicker.Queue(file + ".missing");
        FilePicker.Open(".wav");
        Assert.False(FilePicker.HasQueued);
        Assert.Null(FilePicker.TakePicked());
    }

    [Fact]
    public void SaveFilePickerReportsAMissingFolder()
    {
        SaveFilePicker.Queue(Path.Combine(TestData.NewFolder("save"), "no-such-folder", "x.wav"));
        var failed = SaveFilePicker.Save("x.wav", new byte[] { 1 });
        Assert.True(failed.Failed);
        Assert.False(string.IsNullOrWhiteSpace(failed.Error));
        // A failed save reports an error message and no path.
        Assert.Null(failed.Path);
    }

    [Fact]
    public async Task FrameGateReleasesAWaitOnTheSecondTick()
    {
        var gate = new FrameGate();
        // A wait taken now completes only on the second Tick, after which nothing is pending.
        var wait = gate.NextPresented();
        gate.Tick();
        Assert.False(wait.IsCompleted);
        gate.Tick();
        await wait.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(0, gate.Pending);
    }
}
