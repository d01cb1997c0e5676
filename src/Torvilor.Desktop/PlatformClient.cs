using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torvilor.Desktop;

/// <summary>
/// Talks to the Torvilor platform: activates a code, validates or renews a token.
/// It is never handed a project, a model, or a person's name; there is no
/// method here that could carry one.
/// </summary>
public sealed class PlatformClient
{
    private readonly HttpClient _http;
    private readonly string _appVersion;

    public Uri Origin { get; }

    /// <param name="http">the client every request is sent with</param>
    /// <param name="origin">scheme and host only, over HTTPS or HTTP to a loopback address</param>
    /// <param name="appVersion">what version of the app this is</param>
    public PlatformClient(HttpClient http, string origin, string? appVersion = null)
    {
        // The origin must be bare scheme and host: plain HTTP is accepted only for a loopback
        // address, and any user info, path other than "/", query or fragment is refused so every
        // request path is built from the host alone.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
            || uri.UserInfo.Length > 0 || uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new TorvilorException("api_url", "That is not the address you sign in at.");

        Origin = uri;
        _http = http;
        _appVersion = appVersion ?? "0.1.0";
    }

    /// <summary>
    /// Activates this installation with a code and its redemption key.
    /// </summary>
    public Task<DeviceToken> ActivateAsync(Guid installationId, string name, string code, string redemptionKey, CancellationToken ct)
    {
        var body = new
        {
            product = Protocol.Product,
            installation_id = installationId,
            name,
            platform = Environment.OSVersion.Platform.ToString(),
            app_version = _appVersion,
            code,
            redemption_key = redemptionKey,
        };

        return Send<DeviceToken>("/api/v1/activate", body, token: null, ct);
    }

    /// <summary>Asks whether a signed token is still good.</summary>
    public async Task<License> ValidateAsync(string token, CancellationToken ct)
    {
        var license = await Send<License>("/api/v1/licences/validate", new { }, token, ct);
        Checked(license);
        return license;
    }

    /// <summary>
    /// Exchanges a token for a fresh one.
    /// </summary>
    public async Task<License> RenewAsync(string token, CancellationToken ct)
    {
        var license = await Send<License>("/api/v1/licences/renew", new { }, token, ct);
        Checked(license);
        return license;
    }

    /// <summary>
    /// Refuses a licence that is not for this product or lacks an activation or a company.
    /// </summary>
    private static void Checked(License license)
    {
        // A reply for another product, or with an all-empty activation or company id, is refused
        // even when the request itself succeeded.
        if (license.Product != Protocol.Product || license.ActivationId == Guid.Empty || license.CompanyId == Guid.Empty)
            throw new TorvilorException("invalid", "The issuer did not answer about a Torvilor device token.");
    }

    private async Task<T> Send<T>(string path, object? body, string? token, CancellationToken ct)
    {
        // A null body means GET; every caller here passes an object, so activate, validate and
        // renew all go out as POST, with an empty JSON object when there is nothing to send.
        var method = body is null ? HttpMethod.Get : HttpMethod.Post;
        using var request = new HttpRequestMessage(method, new Uri(Origin, $"{Protocol.ApiPrefix}{path}"));
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Protocol.Json);
        if (token is not null)
        {
            // The token's shape is checked before it is put in a header, so a malformed token
            // fails here and is never sent.
            CheckToken(token);
            request.Headers.Authorization = new("Bearer", token);
        }

        try
        {
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                // Any failure status falls back to "unavailable" unless the reply names one of the
                // listed error codes; an unknown or non-string code is never passed through.
                var error = "unavailable";
                try
                {
                    var content = await response.Content.ReadFromJsonAsync<JsonElement>(Protocol.Json, ct);
                    if (content.TryGetProperty("error", out var value) && value.ValueKind == JsonValueKind.String)
                    {
                        var code = value.GetString();
                        if (code is "unavailable" or "conflict" or "invalid" or "missing" or "revoked" or "entitlement_changed"
                            or "wrong_product" or "wrong_way" or "device_seats_full" or "machine_mismatch"
                            or "already_paired_too_many_machines" or "workstation_seats_full" or "invalid_session")
                            error = code;
                    }
                }
                catch (JsonException) { }

                throw new TorvilorException(error, $"The platform answered with {error} ({(int)response.StatusCode}).");
            }

            // A reply body of JSON null reads as null and is refused as unreadable.
            return await response.Content.ReadFromJsonAsync<T>(Protocol.Json, ct) ?? throw new TorvilorException("invalid", "The platform answered with nothing we can read.");
        }
        catch (HttpRequestException) { throw new TorvilorException("unavailable", "Could not reach the platform."); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TorvilorException("unavailable", "The request timed out."); }
        catch (JsonException) { throw new TorvilorException("invalid", "The platform answered with something we cannot read."); }
    }

    /// <summary>
    /// A fresh per-install key: 32 random bytes as 64 lowercase hex characters.
    /// </summary>
    public static string CreateActivationKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Checks that a device token has the expected shape before it is sent.
    /// </summary>
    public static void CheckToken(string token)
    {
        // At least 32 characters, all letters, digits, underscore or hyphen; anything else,
        // including an empty string, is refused.
        if (!Regex.IsMatch(token, @"^[A-Za-z0-9_\-]{32,}$"))
            throw new TorvilorException("invalid", "That does not look like a device token.");
    }
}
