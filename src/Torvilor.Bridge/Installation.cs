/*
 * Derives a per-origin data directory and keeps one device GUID in it, creating the GUID once
 * under a cross-process file lock.
 */
using System.Security.Cryptography;
using System.Text;
using App.Strings;
namespace Torvilor.Bridge;
public static class Installation
{
    /// <summary>
    /// The last path segment is the lowercase hex SHA-256 of the origin's absolute URI, 64
    /// characters, so each distinct origin gets its own directory.
    /// </summary>
    public static string DirectoryFor(Uri origin)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetCachedString02(), StringTable.GetCachedString03(), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin.AbsoluteUri))).ToLowerInvariant());
    public static Guid LoadOrCreate(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, StringTable.GetCachedString04());
        // The exclusive lock file stays open until the method returns, so concurrent callers see
        // either no identifier file or a finished one.
        using var lockStream = Acquire(path + StringTable.GetCachedString05());
        if (File.Exists(path)) return Guid.Parse(File.ReadAllText(path));
        var value = Guid.NewGuid(); var temporary = path + StringTable.GetCachedString06() + value.ToString(StringTable.GetCachedString07()) + StringTable.GetCachedString08();
        // The temporary file is moved into place without overwrite; if another writer created the
        // file first, that file wins. The value is reread so every caller returns what is on disk.
        try { File.WriteAllText(temporary, value.ToString(StringTable.GetCachedString09())); try { File.Move(temporary, path); } catch (IOException) when (File.Exists(path)) { } return Guid.Parse(File.ReadAllText(path)); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    static FileStream Acquire(string path)
    {
        // Makes 101 attempts with 100 pauses of 20 ms, about two seconds in all; the IOException
        // from the last attempt propagates.
        for (var attempt = 0;; attempt++)
        {
            try { return new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 100) { Thread.Sleep(20); }
        }
    }
}
