using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Torvilor.Desktop;

/// <summary>
/// The MCP server's side of a Revit session: finds the open sessions in the session directory and
/// sends one request per pipe connection.
/// </summary>
public sealed class RevitConnection(string sessionDirectory)
{
    public const string ExecuteMethod = "execute";

    public static string DefaultSessionDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Torvilor", "sessions");

    /// <summary>The sessions whose Revit still runs and speaks this protocol version.</summary>
    public IReadOnlyList<RevitSession> OpenSessions()
    {
        var sessions = new List<RevitSession>();
        if (!Directory.Exists(sessionDirectory)) return sessions;
        foreach (var file in Directory.EnumerateFiles(sessionDirectory, "*.json"))
        {
            try
            {
                var session = JsonSerializer.Deserialize<RevitSession>(File.ReadAllText(file), Protocol.Json);
                if (session?.ProtocolVersion == RevitProtocol.Version && IsRunning(session.ProcessId)) sessions.Add(session);
            }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return sessions;
    }

    static bool IsRunning(int processId)
    {
        try { using var process = Process.GetProcessById(processId); return !process.HasExited; }
        catch (ArgumentException) { return false; }
    }

    public async Task<ExecutionReply> ExecuteAsync(string code, Guid requestId, Guid? sessionId, CancellationToken ct)
    {
        RevitProtocol.ValidateCode(code);
        var sessions = OpenSessions();
        RevitSession session;
        if (sessionId is { } wanted)
            session = sessions.FirstOrDefault(s => s.SessionId == wanted) ?? throw new TorvilorException("revit_session_not_found", "That Revit session is not open.");
        else if (sessions.Count == 1)
            session = sessions[0];
        else if (sessions.Count == 0)
            throw new TorvilorException("revit_not_running", "No Revit session is open: start Revit and run the Torvilor command.");
        else
            return new ExecutionReply(null, requestId, ExecutionOutcome.Failed("session_required", "Several Revit sessions are open: call again with one sessionId."), sessions);

        using var pipe = new NamedPipeClientStream(".", session.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(5000, ct); }
        catch (Exception error) when (error is TimeoutException or IOException) { throw new TorvilorException("revit_unavailable", "The Revit session did not answer."); }
        await WriteLineAsync(pipe, new RevitRequest(session.SessionId, ExecuteMethod, requestId, code), ct);
        RevitResponse? response;
        // The answer holds a result of at most MaxResultBytes, or diagnostics, inside its envelope.
        try { response = JsonSerializer.Deserialize<RevitResponse>(await ReadLineAsync(pipe, RevitProtocol.MaxResultBytes * 2, ct) ?? throw new IOException(), Protocol.Json); }
        catch (IOException)
        {
            // The request went out, so it may have run: the caller repeats with the same requestId.
            return new ExecutionReply(session.SessionId, requestId, ExecutionOutcome.Failed("delivery_unknown", "The Revit session closed the connection after the request was sent."));
        }
        if (response?.Error is { } refused) throw new TorvilorException(refused, "Revit refused the request: " + refused);
        var outcome = response?.Data?.Deserialize<ExecutionOutcome>(Protocol.Json) ?? throw new TorvilorException("protocol_error", "Revit sent no outcome.");
        return new ExecutionReply(session.SessionId, requestId, outcome);
    }

    internal static async Task WriteLineAsync<T>(Stream stream, T value, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Protocol.Json) + "\n");
        await stream.WriteAsync(bytes, 0, bytes.Length, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>One line of at most <paramref name="limit"/> bytes; null at the end of the stream.</summary>
    internal static async Task<string?> ReadLineAsync(Stream stream, int limit, CancellationToken ct)
    {
        var line = new MemoryStream();
        var buffer = new byte[1];
        while (await stream.ReadAsync(buffer, 0, 1, ct) == 1)
        {
            if (buffer[0] == (byte)'\n') return Encoding.UTF8.GetString(line.ToArray());
            if (line.Length >= limit) throw new IOException("The line is too long.");
            line.WriteByte(buffer[0]);
        }
        return line.Length == 0 ? null : throw new IOException("The connection closed mid-line.");
    }
}

/// <summary>
/// The add-in's side of a Revit session: records itself in the session directory and answers one
/// request per pipe connection through the execution queue, which Revit drains while idle.
/// </summary>
public sealed class RevitSessionServer : IDisposable
{
    private readonly ExecutionQueue queue;
    private readonly string recordPath;
    private readonly TimeSpan wait;
    private readonly CancellationTokenSource stopping = new();

    public RevitSession Session { get; }

    public RevitSessionServer(ExecutionQueue queue, string sessionDirectory, string revitVersion, TimeSpan? wait = null)
    {
        this.queue = queue;
        this.wait = wait ?? TimeSpan.FromSeconds(20);
        Session = new RevitSession(Guid.NewGuid(), Environment.ProcessId, revitVersion, RevitProtocol.Version);
        Directory.CreateDirectory(sessionDirectory);
        recordPath = Path.Combine(sessionDirectory, Session.SessionId.ToString("N") + ".json");
        File.WriteAllText(recordPath, JsonSerializer.Serialize(Session, Protocol.Json));
        _ = Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
        NamedPipeServerStream Listen() => new(Session.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var pipe = Listen();
        while (true)
        {
            try { await pipe.WaitForConnectionAsync(stopping.Token); }
            catch (OperationCanceledException) { pipe.Dispose(); return; }
            // The next instance listens before this one is served and closed, so a caller that
            // connects right after an answer never meets a pipe name with no instance behind it.
            var next = Listen();
            _ = ServeAsync(pipe);
            pipe = next;
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                // A request carries at most MaxCodeLength characters, each at most 6 bytes once escaped.
                var request = JsonSerializer.Deserialize<RevitRequest>(await RevitConnection.ReadLineAsync(pipe, RevitProtocol.MaxCodeLength * 8, stopping.Token) ?? "null", Protocol.Json);
                await RevitConnection.WriteLineAsync(pipe, await AnswerAsync(request), stopping.Token);
            }
            catch (Exception error) when (error is IOException or JsonException or OperationCanceledException) { }
        }
    }

    private async Task<RevitResponse> AnswerAsync(RevitRequest? request)
    {
        try
        {
            if (request is null || request.SessionId != Session.SessionId || request.Method != RevitConnection.ExecuteMethod) throw new TorvilorException("revit_invalid_command", "Request invalide.");
            var execution = queue.Submit(request.RequestId, request.Code ?? "");
            // A request still queued or running after the wait answers its state, and the caller
            // repeats with the same requestId.
            var outcome = await Task.WhenAny(execution, Task.Delay(wait, stopping.Token)) == execution ? await execution : queue.Snapshot(request.RequestId);
            return new RevitResponse(JsonSerializer.SerializeToElement(outcome, Protocol.Json));
        }
        catch (TorvilorException error) { return new RevitResponse(Error: error.Code); }
    }

    public void Dispose()
    {
        stopping.Cancel();
        queue.CancelPending();
        File.Delete(recordPath);
    }
}
