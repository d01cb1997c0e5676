/*
 * Writes a set of file changes, replacing each file only while its bytes still match a recorded
 * snapshot, and restores earlier writes when any step fails. Read and Equal compare exact
 * contents, with null standing for an absent file. Apply checks each file, then writes it through
 * a temporary file that is moved over the target. Text and Encode convert between strings and
 * UTF-8 bytes, keeping a leading BOM only when the previous bytes began with one.
 */
using System.Text;

namespace Torvilor.Setup;

/// <summary>Snapshot of one file's bytes before/after changing it.</summary>
public sealed record FileChange(string Path, byte[]? Before, byte[]? After);

/// <summary>
/// Byte-exact file changes with automatic restore.
/// </summary>
public static class FileTransaction
{
    public static byte[]? Read(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;
    public static bool Equal(byte[]? left, byte[]? right) => left is null ? right is null : right is not null && left.AsSpan().SequenceEqual(right);
    /// <summary>
    /// Decoding throws on invalid UTF-8, and the BOM is trimmed because GetString keeps it as a
    /// character.
    /// </summary>
    public static string Text(byte[]? bytes) => bytes is null ? "" : new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');

    public static byte[] Encode(string text, byte[]? previous = null)
    {
        var encoded = Encoding.UTF8.GetBytes(text);
        // For example, previous bytes starting EF BB BF get the BOM prepended, while null or
        // shorter input returns plain UTF-8.
        if (previous is null || previous.Length < 3 || previous[0] != 0xEF || previous[1] != 0xBB || previous[2] != 0xBF) return encoded;
        return [0xEF, 0xBB, 0xBF, .. encoded];
    }

    /// <summary>
    /// Applies every change, refusing (and restoring every earlier change) the moment one file
    /// turns out to have diverged from its snapshot. <c>afterApply</c> runs once all writes
    /// succeed.
    /// </summary>
    public static void Apply(IEnumerable<FileChange> changes, Action<int>? beforeWrite = null, Action? afterApply = null)
    {
        var applied = new List<FileChange>();
        try
        {
            foreach (var change in changes)
            {
                // The callback receives how many changes have already been written, so it gets 0
                // before the first.
                beforeWrite?.Invoke(applied.Count);
                // A null Before means the file must not exist yet.
                if (!Equal(Read(change.Path), change.Before)) throw new IOException("Setup was not applied because a protected file changed before it could be written.");
                Write(change.Path, change.After);
                applied.Add(change);
            }
            afterApply?.Invoke();
        }
        catch
        {
            // Changes are undone newest first, and a file is restored only if it still holds the
            // written bytes. A failed write was never added to the list, so it is not undone.
            foreach (var change in applied.AsEnumerable().Reverse())
                if (Equal(Read(change.Path), change.After)) Write(change.Path, change.Before);
            throw;
        }
    }

    private static void Write(string path, byte[]? bytes)
    {
        if (bytes is null) { File.Delete(path); return; }
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, so the move stays in the same directory. The
        // finally block removes it if the write or the move throws.
        var temporary = path + ".tmp." + Guid.NewGuid().ToString("N") + ".notexe";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
