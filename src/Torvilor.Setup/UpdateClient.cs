using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using App.Resources;

namespace Torvilor.Setup;

/// <summary>
/// Fragt den Release-Proxy nach einem neueren Paket, lädt es und prüft es gegen sein Manifest.
/// </summary>
public sealed class UpdateClient
{
    private readonly HttpClient _http;

    private readonly Package _package;

    /// <summary>
    /// Nimmt den HTTP-Client und die eingebaute Paketbeschreibung entgegen. Der Aufrufer besitzt
    /// beide und entscheidet über ihre Lebensdauer.
    /// </summary>
    public UpdateClient(HttpClient http, Package package)
    {
        _http = http;
        _package = package;
    }

    /// <summary>
    /// Prüft, ob der Proxy für das installierte Revit ein neueres Paket kennt.
    /// </summary>
    /// <returns>
    /// Das Manifest zum neueren Paket oder <c>null</c>, wenn die Installation aktuell ist oder das
    /// Manifest nicht zur Paketbeschreibung passt.
    /// </returns>
    /// <exception cref="HttpRequestException">Der Proxy antwortet weder mit 200 noch mit 204.</exception>
    /// <exception cref="InvalidOperationException">
    /// Die Antwort ist größer als erlaubt oder enthält kein Manifest.
    /// </exception>
    public async Task<UpdateManifest?> CheckAsync(CancellationToken ct)
    {
        // Only the first target sets the version and framework in the query. An empty
        // SupportedTargets list throws here.
        var target = _package.SupportedTargets[0];
        var query =
            StringTable.GetString271() + Uri.EscapeDataString(target.RevitVersion) +
            StringTable.GetString272() + Uri.EscapeDataString(target.Framework);
        // Only schema 2 also sends the keys of all supported targets.
        if (_package.SchemaVersion is 2)
        {
            query += StringTable.GetString273() + Uri.EscapeDataString(
                string.Join(StringTable.GetString274(), _package.SupportedTargets.Select(static supported => supported.Key)));
        }
        if (_package.RevitProtocol is not null)
            query += StringTable.GetString275() + Uri.EscapeDataString(_package.RevitProtocol);
        var uri = new Uri(new Uri(_package.Origin), query);

        // ResponseHeadersRead returns after the headers, so the size checks below run before any
        // of the body is buffered.
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);

        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null; // Die Installation ist aktuell.
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new HttpRequestException(StringTable.GetString276());

        // Obergrenze für das Manifest: 64 KiB, vor und beim Puffern.
        if (response.Content.Headers.ContentLength is { } length && length > 65_536)
            throw new InvalidOperationException(StringTable.GetString277());
        // The 64 KiB limit also covers responses without a Content-Length header: buffering fails
        // once the body grows past it, so an oversized body never reaches the parser.
        await response.Content.LoadIntoBufferAsync(65_536, ct);

        var body = await response.Content.ReadAsStringAsync(ct);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(body, Package.Json)
               ?? throw new InvalidOperationException(StringTable.GetString278());
        return manifest.ValidateFor(_package) ? manifest : null;
    }

    /// <summary>
    /// Lädt das Manifestpaket unter einem Dateinamen, der den Prüfsatz trägt, und prüft die
    /// Datei anschließend gegen das Manifest. Liegt die Datei bereits mit dem passenden Prüfsatz
    /// vor, bleibt sie ohne Neuladen; passt der Inhalt nicht zum Manifest, wird geladen.
    /// </summary>
    /// <returns>Der vollständige Pfad der geprüften Datei.</returns>
    public async Task<string> DownloadAsync(UpdateManifest manifest, string directory, CancellationToken ct)
    {
        // The manifest comes from the caller, so it is checked against the package again here. It
        // is not assumed to come from CheckAsync.
        if (!manifest.ValidateFor(_package))
            throw new InvalidOperationException(StringTable.GetString279());

        Directory.CreateDirectory(directory);
        // The checksum is part of the file name, so packages with different content never share a
        // path.
        var path = Path.Combine(directory, manifest.Version + StringTable.GetString280() + manifest.Sha256 + StringTable.GetString281());

        if (File.Exists(path))
        {
            // Only a mismatch, reported as InvalidOperationException, leads to deleting and
            // reloading. I/O errors and cancellation propagate to the caller.
            try
            {
                await VerifyFileAsync(path, manifest, ct);
                return path;
            }
            catch (InvalidOperationException)
            {
                // Eine Datei, die nicht zum Manifest passt, bleibt nicht liegen.
                File.Delete(path);
            }
        }

        // Erst in eine temporäre Datei, erst nach der Prüfung nach `path`; die temporäre Datei wird
        // in jedem Fall wieder gelöscht.
        var temporary = path + StringTable.GetString19() + Guid.NewGuid().ToString(StringTable.GetString20()) + StringTable.GetString282();
        try
        {
            var uri = new Uri(new Uri(_package.Origin), manifest.DownloadPath);
            using (var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw new HttpRequestException(StringTable.GetString283());
                // A missing Content-Length passes here. In that case the byte count in the copy
                // loop and the final length check enforce the size.
                if (response.Content.Headers.ContentLength is { } length && length != manifest.Size)
                    throw new InvalidOperationException(StringTable.GetString284());

                using (var source = await response.Content.ReadAsStreamAsync(ct))
                using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 81_920, useAsync: true))
                {
                    var buffer = new byte[81_920];
                    var read = 0L;
                    while (await source.ReadAsync(buffer, ct) is var n && n > 0)
                    {
                        read += n;
                        // This stops the copy before a single byte past manifest.Size is written.
                        // A body that ends early is caught later by the length check in
                        // VerifyFileAsync.
                        if (read > manifest.Size)
                            throw new InvalidOperationException(StringTable.GetString285());
                        await destination.WriteAsync(buffer.AsMemory(0, n), ct);
                    }
                }
            }

            // The file is checked before it is moved, so `path` only ever receives a file that
            // matched the manifest.
            await VerifyFileAsync(temporary, manifest, ct);
            // Overwrite is needed because another download may have placed a file at `path` after
            // the existence check above.
            File.Move(temporary, path, overwrite: true);
            return path;
        }
        finally
        {
            // After a successful move the temporary file is gone. File.Delete does not throw for a
            // missing file, so this is harmless on the success path.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Prüft eine Datei gegen das Manifest: erst die Länge, dann der Prüfsatz.
    /// </summary>
    public static async Task VerifyFileAsync(string path, UpdateManifest manifest, CancellationToken ct)
    {
        using var file = File.OpenRead(path);
        // The cheap length comparison runs first, so a file of the wrong size is never hashed.
        if (file.Length != manifest.Size)
            throw new InvalidOperationException(StringTable.GetString286());

        var hash = await SHA256.HashDataAsync(file, ct);
        // The comparison ignores case because Convert.ToHexString produces uppercase hex, and the
        // manifest may use either case.
        if (!Convert.ToHexString(hash).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(StringTable.GetString286());
    }
}

/// <summary>
/// Ergebnis einer Update-Prüfung: Zeitpunkt, Zustand, Meldung und gegebenenfalls die Version.
/// </summary>
public sealed record UpdateStatus(DateTimeOffset CheckedAt, string State, string Message, string? Version = null);
