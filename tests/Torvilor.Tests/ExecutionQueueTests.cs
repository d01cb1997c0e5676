/*
 * Tests for ExecutionQueue. Each test submits scripts under request ids, then drives the queue by
 * hand with ExecuteNext, CancelPending and a movable clock, and reads each submission's task or
 * Snapshot. The Done runner echoes the submitted code back in Error, so a test can tell which
 * submission actually ran.
 */
using Torvilor.Desktop;

namespace Torvilor.Tests;

/// <summary>
/// A TimeProvider whose current time is set by the test. It starts at the Unix epoch, and moving
/// Now forward or back shifts what the queue sees as the time of submission and of execution.
/// </summary>
sealed class TestClock : TimeProvider
{
    public DateTimeOffset Now = DateTimeOffset.UnixEpoch;
    public override DateTimeOffset GetUtcNow() => Now;
}

public class ExecutionQueueTests
{
    /// <summary>
    /// A runner for ExecuteNext that completes at once and puts the script text into Error. For
    /// example, the first test finds "return 1;" in Error, which proves the first submission is the
    /// one that ran.
    /// </summary>
    static ExecutionOutcome Done(string code) => new("completed", Error: code);

    [Fact]
    public async Task ARepeatedIdSharesItsRunAndRefusesOtherCode()
    {
        var queue = new ExecutionQueue();
        var id = Guid.NewGuid();
        var first = queue.Submit(id, "return 1;");
        // Resubmitting the same id with the same code must return the very same task instance, not
        // a second run.
        Assert.Same(first, queue.Submit(id, "return 1;"));
        // The same id with different code is answered at once with request_conflict, and the
        // queued original stays as it was.
        Assert.Equal("request_conflict", (await queue.Submit(id, "return 2;")).Status);
        Assert.Equal(ProtocolNames.Queued, queue.Snapshot(id).Status);
        queue.ExecuteNext(Done);
        Assert.Equal("return 1;", (await first).Error);
        Assert.False(queue.HasPending);
    }

    [Fact]
    public async Task PendingRequestsAreLimitedToSixteen()
    {
        var queue = new ExecutionQueue();
        for (var i = 0; i < 16; i++) _ = queue.Submit(Guid.NewGuid(), "return 1;");
        // The seventeenth submission completes at once as queue_full, without any ExecuteNext,
        // because sixteen requests are already waiting.
        Assert.Equal("queue_full", (await queue.Submit(Guid.NewGuid(), "return 1;")).Status);
    }

    [Fact]
    public async Task TheDeadlineRunsFromSubmission()
    {
        var clock = new TestClock();
        var queue = new ExecutionQueue(clock);
        var late = queue.Submit(Guid.NewGuid(), "return 1;");
        var inTime = queue.Submit(Guid.NewGuid(), "return 2;");
        // Both requests are stamped at time zero. At 31 seconds the first is refused, and after
        // rewinding to 29 seconds the second still completes. So the test relies on the queue's
        // deadline being measured from submission and falling between 29 and 31 seconds.
        clock.Now += TimeSpan.FromSeconds(31);
        queue.ExecuteNext(Done);
        Assert.Equal("deadline_exceeded", (await late).Status);
        clock.Now -= TimeSpan.FromSeconds(2);
        queue.ExecuteNext(Done);
        Assert.Equal("completed", (await inTime).Status);
    }

    [Fact]
    public async Task EvictedResultsReportExpired()
    {
        // Keeping a single finished result means the second completion evicts the first.
        var queue = new ExecutionQueue(retainedResults: 1);
        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        _ = queue.Submit(first, "return 1;");
        _ = queue.Submit(second, "return 2;");
        queue.ExecuteNext(Done);
        queue.ExecuteNext(Done);
        // A repeated id whose result was evicted answers Expired rather than running again. The
        // still-retained second result is answered from memory without another ExecuteNext.
        Assert.Equal(ProtocolNames.Expired, (await queue.Submit(first, "return 1;")).Status);
        Assert.Equal(ProtocolNames.Expired, queue.Snapshot(first).Status);
        Assert.Equal("return 2;", (await queue.Submit(second, "return 2;")).Error);
    }

    [Fact]
    public async Task CancelPendingEndsEveryWaitingRequest()
    {
        var queue = new ExecutionQueue();
        var waiting = queue.Submit(Guid.NewGuid(), "return 1;");
        queue.CancelPending();
        Assert.Equal(ProtocolNames.Cancelled, (await waiting).Status);
        Assert.False(queue.HasPending);
    }
}
