/*
 * Keeps one token per origin directory, encrypted with Windows DPAPI for the current user together
 * with origin-derived entropy, and creates an activation key the first time one is asked for.
 * Writes go to a uniquely named temporary file, which then replaces the stored file.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Torvilor.Desktop;
using App.Strings;

namespace Torvilor.Bridge;

[SupportedOSPlatform("windows")]
public sealed class WindowsCredentialStore : ICredentialStore, IActivationKeyStore
{
    string directory;
    Uri origin;
    readonly string path;
    readonly byte[] entropy;
    public WindowsCredentialStore(string directory, Uri origin)
    {
        this.directory = directory;
        this.origin = origin;
        path = Path.Combine(this.directory, StringTable.GetCachedString00());
        // Entropy is the SHA-256 of a fixed prefix plus the origin URI, so a blob written for one
        // origin does not unprotect with another origin's entropy.
        entropy = SHA256.HashData(Encoding.UTF8.GetBytes(StringTable.GetCachedString01() + this.origin.AbsoluteUri));
    }
    public async Task<string> GetOrCreateActivationKeyAsync(CancellationToken ct)
    {
        if (await ReadAsync(ct) is string current) return current;
        var created = PlatformClient.CreateActivationKey();
        await WriteAsync(created, ct);
        return created;
    }
    public async Task<string?> ReadAsync(CancellationToken ct)
    {
        // A missing file means no token has been stored yet.
        if (!File.Exists(path)) return null;
        try
        {
            // Unprotect fails for another user, different entropy or damaged bytes, and that
            // failure becomes a TorvilorException. The decrypted buffer is zeroed after decoding.
            byte[] protectedBytes = await File.ReadAllBytesAsync(path, ct), raw = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
            try { return Encoding.UTF8.GetString(raw); }
            finally { CryptographicOperations.ZeroMemory(raw); }
        }
        catch (CryptographicException) { throw new TorvilorException(StringTable.GetCachedString32(), StringTable.GetCachedString35()); }
    }
    public async Task WriteAsync(string token, CancellationToken ct)
    {
        // The token goes through PlatformClient.CheckToken before the directory or any file is
        // touched.
        PlatformClient.CheckToken(token);
        Directory.CreateDirectory(directory);
        var raw = Encoding.UTF8.GetBytes(token);
        byte[] protectedBytes;
        // The plaintext bytes are zeroed whether Protect succeeds or throws.
        try { protectedBytes = ProtectedData.Protect(raw, entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(raw); }
        var temporary = path + StringTable.GetCachedString06() + Guid.NewGuid().ToString(StringTable.GetCachedString07()) + StringTable.GetCachedString08();
        try
        {
            await File.WriteAllBytesAsync(temporary, protectedBytes, ct);
            // Overwriting replaces any earlier token; the finally block removes the temporary file
            // if the write or the move failed.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
