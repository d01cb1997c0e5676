using System.Text.Json;

namespace Torvilor.Desktop;

/// <summary>
/// A running Revit session and the pipe the sidecar connects to for it.
/// </summary>
public sealed record RevitSession(Guid SessionId, int ProcessId, string RevitVersion, string ProtocolVersion)
{
    /// <summary>The pipe the sidecar connects to with this session.</summary>
    public string PipeName => PipeNameFor(SessionId);

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits with no hyphens or braces, so one session
    /// always maps to the same pipe name.
    /// </summary>
    public static string PipeNameFor(Guid sessionId) => Protocol.PipeNamePrefix + sessionId.ToString("N");
}

/// <summary>
/// A request to the Revit process.
/// </summary>
public sealed record RevitRequest(Guid SessionId, string Method, Guid RequestId = default, string? Code = null);

/// <summary>
/// The plugin's answer: data, or an error.
/// </summary>
public sealed record RevitResponse(JsonElement? Data = default, string? Error = null);
