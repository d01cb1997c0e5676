using System.Text.Json;

namespace Torvilor.Desktop;

public static class Protocol
{
    public const string AppVersion = "0.3.0-dev";
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching when reading, so
    /// server JSON binds to these records.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

public sealed record DeviceToken(string AccessToken, string TokenType, DateTimeOffset ExpiresAt, Guid ActivationId, string Product, string CompanyName);
public sealed record License(Guid ActivationId, string Product, Guid CompanyId, string CompanyName, DateTimeOffset ExpiresAt);
/// <summary>
/// Code is the machine-readable reason that callers branch on; the message is shown to the user.
/// </summary>
public sealed class TorvilorException(string code, string message) : Exception(message) { public string Code => code; }
