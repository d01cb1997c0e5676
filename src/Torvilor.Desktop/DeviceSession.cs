/*
 * Checks the size of Revit execution code, keeps a device token in memory, and runs a device
 * licence session against the platform client. Activation first normalizes the code and the name.
 * If a stored token still validates, it is reused; otherwise a device token is requested with the
 * store's activation key, then the token and its licence are checked. Validation reads the stored
 * token and checks its licence, renewing it when expiry is within seven days. The two semaphores
 * are separate, so activation can call validation while holding its own lock.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Torvilor.Desktop;

public static class RevitProtocol
{
    public const string Version = "2026-09-09-execute-v1";
    public const int MaxCodeLength = 100_000;
    public const int MaxResultBytes = 262_144;

    public static void ValidateCode(string code)
    {
        // Rejects null, empty or whitespace-only code, and any code longer than 100,000
        // characters.
        if (string.IsNullOrWhiteSpace(code) || code.Length > MaxCodeLength) throw new TorvilorException("revit_invalid_command", "Request invalide.");
    }
}

public sealed class MemoryCredentialStore : ICredentialStore, IActivationKeyStore
{
    /// <summary>
    /// Created once per instance, so every call returns the same key for this store's lifetime.
    /// </summary>
    private readonly string activationKey = PlatformClient.CreateActivationKey();
    /// <summary>
    /// Holds only the last written token, in process memory.
    /// </summary>
    private string? value;
    public Task<string> GetOrCreateActivationKeyAsync(CancellationToken cancellationToken) => Task.FromResult(activationKey);
    public Task<string?> ReadAsync(CancellationToken cancellationToken) => Task.FromResult(value);
    public Task WriteAsync(string value, CancellationToken cancellationToken) { this.value = value; return Task.CompletedTask; }
}

public sealed class DeviceSession(PlatformClient api, ICredentialStore store, Guid installationId, TimeProvider? clock = null)
{
    private static readonly TimeSpan RenewalThreshold = TimeSpan.FromDays(7);
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private readonly SemaphoreSlim clientGuard = new(1, 1);
    private readonly SemaphoreSlim storeGuard = new(1, 1);

    public static string NormalizeActivationCode(string code)
    {
        // Checking length first keeps oversized input out of the regex work below.
        if (code.Length > 64) throw new TorvilorException("invalid_activation", "Code d'activation invalide");
        // Uppercases and then drops every character outside A–Z, 0–9 and hyphen, so
        // "xr-abcd-efgh-2345 " becomes "XR-ABCD-EFGH-2345".
        string result = Regex.Replace(code.ToUpperInvariant(), "[^A-Z0-9-]", "");
        // Requires "XR" followed by three hyphenated groups of four characters, where I, O, 0 and
        // 1 are never allowed.
        if (!Regex.IsMatch(result, @"^XR(?:-[A-HJ-NP-Z2-9]{4}){3}$")) throw new TorvilorException("invalid_activation", "Code d'activation invalide");
        return result;
    }

    public async Task<License> ActivateAsync(string code, string name, CancellationToken ct)
    {
        code = NormalizeActivationCode(code);
        name = name.Trim();
        if (name.Length < 2 || name.Length > 80) throw new TorvilorException("invalid_input", "Nom invalide");
        await clientGuard.WaitAsync(ct);
        try
        {
            string? stored = await store.ReadAsync(ct);
            // Only an invalid_session failure falls through to a fresh activation; any other error
            // propagates to the caller.
            if (stored is not null) try { return await ValidateAsync(ct); } catch (TorvilorException exception) when (exception.Code == "invalid_session") { }
            if (store is not IActivationKeyStore keyStore) throw new TorvilorException("secure_storage_required", "Enregistrement sécurisé indisponible");
            string key = await keyStore.GetOrCreateActivationKeyAsync(ct);
            DeviceToken token = await api.ActivateAsync(installationId, name, code, key, ct);
            PlatformClient.CheckToken(token.AccessToken);
            // The token must name this product, be of type "device" and not already be expired.
            if (token.Product != Protocol.Product || token.TokenType != "device" || token.ExpiresAt <= clock.GetUtcNow()) throw new TorvilorException("protocol_error", "Réponse serveur invalide");
            License license = await api.ValidateAsync(token.AccessToken, ct);
            if (license.ActivationId != token.ActivationId || license.ExpiresAt <= clock.GetUtcNow()) throw new TorvilorException("protocol_error", "Session licence invalide");
            // The token is stored only after its licence checks pass, so a failed activation
            // leaves the store unchanged.
            await store.WriteAsync(token.AccessToken, ct);
            return license;
        }
        finally { clientGuard.Release(); }
    }

    /// <summary>
    /// An empty store surfaces as missing_license rather than a null token.
    /// </summary>
    private async Task<string> TokenAsync(CancellationToken ct) => await store.ReadAsync(ct) ?? throw new TorvilorException("missing_license", "Licence absente");
    public async Task<License> ValidateAsync(CancellationToken ct)
    {
        await storeGuard.WaitAsync(ct);
        try
        {
            string token = await TokenAsync(ct);
            License stored = await api.ValidateAsync(token, ct);
            DateTimeOffset now = clock.GetUtcNow();
            if (stored.ExpiresAt <= now) throw new TorvilorException("protocol_error", "Licence expirée");
            // A licence with 10 days left is returned as is; one with 3 days left goes on to
            // renewal.
            if (stored.ExpiresAt - now > RenewalThreshold) return stored;
            License renewed = await api.RenewAsync(token, ct);
            // A renewal must keep the same activation and company and push expiry strictly later.
            if (renewed.ActivationId != stored.ActivationId || renewed.CompanyId != stored.CompanyId || renewed.ExpiresAt <= stored.ExpiresAt || renewed.ExpiresAt <= clock.GetUtcNow()) throw new TorvilorException("protocol_error", "Session licence invalide");
            return renewed;
        }
        finally { storeGuard.Release(); }
    }
}
