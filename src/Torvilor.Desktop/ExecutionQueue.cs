/*
 * Tracks code-execution requests by id, runs them one at a time through a caller-supplied
 * delegate, and hands each result back through a task. Submit validates a request, records it with
 * a SHA-256 hash of its code and queues it. ExecuteNext takes the oldest pending request, runs it
 * and completes its task. CancelPending fails every request still waiting. One lock guards all
 * shared collections. Only the most recent completed results are kept in full; older ones are
 * reduced to an expired state.
 */
using System.Security.Cryptography;
using System.Text;

namespace Torvilor.Desktop;

public sealed class ExecutionQueue
{
    private readonly object gate = new();
    private readonly TimeProvider clock;
    private readonly Dictionary<Guid, Request> requests = new();
    private readonly Queue<Guid> pending = new();
    private readonly Queue<Guid> completed = new();
    /// <summary>
    /// Every accepted id stays in requests, expired ones included, so maxRequests bounds the total
    /// number ever accepted.
    /// </summary>
    private int retainedResults, maxRequests;

    public ExecutionQueue(TimeProvider? clock = null, int retainedResults = 64, int maxRequests = 10_000) { this.retainedResults = retainedResults; this.maxRequests = maxRequests; this.clock = clock ?? TimeProvider.System; }
    public bool HasPending { get { lock (gate) return pending.Count > 0; } }

    public Task<ExecutionOutcome> Submit(Guid requestId, string code)
    {
        RevitProtocol.ValidateCode(code);
        if (requestId == Guid.Empty) throw new TorvilorException("missing_request_id", "request_id must not be empty");
        // The hash lets a repeated id be checked against its original code after the code itself
        // has been dropped.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));
        lock (gate)
        {
            // Resubmitting an id with the same code returns the same task, even if it has already
            // finished. Different code yields request_conflict, and an evicted id yields the
            // expired status.
            if (requests.TryGetValue(requestId, out var existing))
                return existing.Hash != hash
                    ? Task.FromResult(ExecutionOutcome.Failed("request_conflict", "request_id was reused with different code"))
                    : existing.Completion?.Task ?? Task.FromResult(ExecutionOutcome.Failed(ProtocolNames.Expired, "request_id is no longer retained"));
            if (requests.Count >= maxRequests) return Task.FromResult(ExecutionOutcome.Failed("queue_full", "retained request limit exceeded"));
            if (pending.Count >= 16) return Task.FromResult(ExecutionOutcome.Failed("queue_full", "makefile already has 16 queued requests"));
            var request = new Request(hash, code, clock.GetUtcNow()); requests.Add(requestId, request); pending.Enqueue(requestId); return request.Completion!.Task;
        }
    }

    public ExecutionOutcome Snapshot(Guid requestId)
    {
        // An unknown id throws KeyNotFoundException from the indexer. A finished request returns
        // its stored outcome, and any other request returns a bare outcome carrying its current
        // state.
        lock (gate) { var request = requests[requestId]; return request.Completion?.Task.IsCompletedSuccessfully == true ? request.Completion.Task.Result : new(request.State); }
    }

    public void ExecuteNext(Func<string, ExecutionOutcome> execute)
    {
        Guid requestId;
        Request? request;
        lock (gate)
        {
            // Only the dequeue and the state change happen under the lock, so a long execution
            // does not block Submit or Snapshot.
            if (!pending.TryDequeue(out requestId)) return;
            request = requests[requestId];
            request.State = ProtocolNames.Running;
        }
        ExecutionOutcome outcome;
        // The deadline counts from submission: a request submitted at t=0 and dequeued at t=31s
        // fails without running.
        if (clock.GetUtcNow() - request.Created > TimeSpan.FromSeconds(30))
            outcome = ExecutionOutcome.Failed("deadline_exceeded", "request deadline elapsed before execution began");
        else
            try { outcome = execute(request.Code!); } catch (Exception error) { outcome = ExecutionOutcome.Failed("unhandled_execution_error", error.Message[..Math.Min(error.Message.Length, 4000)]); }
        lock (gate)
        {
            // The code is released once the request finishes; only the hash is kept, for conflict
            // checks.
            request.Code = null; request.State = outcome.Status; request.Completion!.TrySetResult(outcome); completed.Enqueue(requestId);
            // With retainedResults at 64, the 65th completion evicts the oldest one. Its task is
            // released and its state becomes expired.
            while (completed.Count > retainedResults) { var stale = requests[completed.Dequeue()]; stale.Completion = null; stale.State = ProtocolNames.Expired; }
        }
    }

    public void CancelPending()
    {
        lock (gate) while (pending.TryDequeue(out var requestId)) { var request = requests[requestId]; request.Code = null; request.State = ProtocolNames.Cancelled; request.Completion!.TrySetResult(ExecutionOutcome.Failed(ProtocolNames.Cancelled, "the add-in connection closed before execution started")); }
    }

    private sealed class Request(string hash, string? code, DateTimeOffset created)
    {
        public string Hash { get; } = hash;
        public string? Code { get; set; } = code;
        public DateTimeOffset Created { get; } = created;
        public string State { get; set; } = ProtocolNames.Queued;
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting code from running inline inside the lock
        /// where TrySetResult is called.
        /// </summary>
        public TaskCompletionSource<ExecutionOutcome>? Completion { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
