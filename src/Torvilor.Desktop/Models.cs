/*
 * Records carried back from execution: an outcome holding a status, an optional JSON result, an
 * error and diagnostics, and a reply pairing that outcome with its ids and sessions.
 */
using System.Text.Json;

namespace Torvilor.Desktop;

public sealed record ExecutionOutcome(string Status, JsonElement? Result = null, string? Error = null, IReadOnlyList<CodeDiagnostic>? Diagnostics = null)
{
    public static ExecutionOutcome Failed(string status, string error) => new(status, Error: error);
}

public sealed record CodeDiagnostic(string Id, string Message, int Line, int Column);
public sealed record ExecutionReply(Guid? SessionId, Guid RequestId, ExecutionOutcome Outcome, IReadOnlyList<RevitSession>? Sessions = null);
