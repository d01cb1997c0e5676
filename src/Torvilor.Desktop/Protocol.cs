using System.Text.Json;

namespace Torvilor.Desktop;

public static class Protocol
{
    public const string AppVersion = "0.3.0-dev";
    /// <summary>The product every licence, token and activation must name.</summary>
    public const string Product = "torvilor";
    /// <summary>Put ahead of every platform request path.</summary>
    public const string ApiPrefix = "/platform";
    /// <summary>Put ahead of every Revit session's pipe name.</summary>
    public const string PipeNamePrefix = "torvilor-revit-";
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching when reading, so
    /// server JSON binds to these records.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>The states an execution request passes through before its outcome.</summary>
public static class ProtocolNames
{
    public const string Queued = "queued";
    public const string Running = "running";
    public const string Expired = "expired";
    public const string Cancelled = "cancelled";
}

public sealed record DeviceToken(string AccessToken, string TokenType, DateTimeOffset ExpiresAt, Guid ActivationId, string Product, string CompanyName);
public sealed record License(Guid ActivationId, string Product, Guid CompanyId, string CompanyName, DateTimeOffset ExpiresAt);
/// <summary>
/// Code is the machine-readable reason that callers branch on; the message is shown to the user.
/// </summary>
public sealed class TorvilorException(string code, string message) : Exception(message) { public string Code => code; }
