/*
 * Manages the files setup writes into a dedicated local marketplace, together with an ownership
 * record that lists each file with its SHA-256 hash. PlanInstall and PlanRemove build lists of
 * FileChange with before and after contents for FileTransaction to apply. Both start with
 * CheckOwnedFiles, which refuses to proceed when a recorded file no longer matches its hash or an
 * unrecorded file appears. ReadState validates the record against the current SetupPaths, and
 * SetStatus rewrites only its status and message. Directory walks go through EnumerateFiles, which
 * rejects links.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Resources;

namespace Torvilor.Setup;

public static class PluginPayload
{
    public const string Name = "torvilor";
    public const string Marketplace = "torvilor-revit";
    /// <summary>
    /// The plugin identifier has the form "name@marketplace", here "torvilor@torvilor-revit".
    /// </summary>
    public const string Id = $"{Name}@{Marketplace}";

    /// Returns the durable local Claude marketplace owned by every Torvilor installation.
    public static string SourceRoot(SetupPaths paths) => Path.Combine(paths.Root, "claude");

    /// Stores installer ownership separately from Claude marketplace files.
    public static string StatePath(SetupPaths paths) => Path.Combine(Path.GetDirectoryName(paths.State)!, "plugin.json");

    /// <summary>
    /// The host home is the directory holding the config file; the commands run there and the
    /// ownership record stores it.
    /// </summary>
    public static string HostHome(SetupPaths paths) => Path.GetDirectoryName(paths.Config)!;

    /// Converts a build package identifier into Claude's three-part semantic version.
    public static string PluginVersion(string version) =>
        string.Join('.', version.Split('.').Take(3)) + "+build." + version.Split('.')[3];

    /// <summary>
    /// Returns null only when the record file is absent; a record that is present but empty or
    /// inconsistent throws instead.
    /// </summary>
    public static PluginState? ReadState(SetupPaths paths)
    {
        var bytes = FileTransaction.Read(StatePath(paths));
        if (bytes is null) return null;
        var state = JsonSerializer.Deserialize<PluginState>(bytes, Package.Json)
            ?? throw new InvalidOperationException("The Claude plugin ownership record is empty.");
        // The record must point at this installation's marketplace and host home, list 1 to 100
        // files with no two paths equal ignoring case, and keep every path inside SourceRoot.
        if (!SamePath(state.Root, SourceRoot(paths)) ||
            !SamePath(state.HostHome, HostHome(paths)) ||
            state.Files is not { Length: > 0 and <= 100 } ||
            state.Files.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != state.Files.Length ||
            state.Files.Any(file => !Registration.IsWithin(file.Path, SourceRoot(paths))))
            throw new InvalidOperationException("The Claude plugin ownership record is invalid.");
        return state;
    }

    /// Refuses edits to files owned by us or unknown files in the dedicated Torvilor marketplace.
    public static void CheckOwnedFiles(SetupPaths paths)
    {
        var state = ReadState(paths);
        if (state is null)
        {
            // Without a record, an existing marketplace folder is tolerated only when it holds no
            // files, and a missing folder is fine.
            if (Directory.Exists(SourceRoot(paths)) && EnumerateFiles(SourceRoot(paths)).Any())
                throw new InvalidOperationException("The dedicated Torvilor Claude marketplace already exists outside installer ownership tracking.");
            return;
        }
        foreach (var file in state.Files)
        {
            var bytes = FileTransaction.Read(file.Path);
            // Hashes are compared as uppercase hex strings, the same form PlanInstall stores; a
            // deleted file counts as changed.
            if (bytes is null || Convert.ToHexString(SHA256.HashData(bytes)) != file.Sha256)
                throw new InvalidOperationException("A Torvilor Claude plugin file was changed by another process.");
        }
        var tracked = state.Files.Select(file => Path.GetFullPath(file.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both sides go through GetFullPath, so relative spellings of the same file still match.
        var unknown = EnumerateFiles(SourceRoot(paths)).Any(path => !tracked.Contains(Path.GetFullPath(path)));
        if (unknown) throw new InvalidOperationException("The dedicated Torvilor Claude marketplace contains an unknown file.");
    }

    /// Ensures the immutable extension payload contains its fixed marketplace metadata and bounded files.
    public static void VerifyTemplate(string directory)
    {
        var files = EnumerateFiles(directory).ToArray();
        // The bound allows 3 to 98 bundled files. Together with the added .mcp.json and
        // marketplace file, this keeps the owned total within the 100 that ReadState accepts.
        if (files.Length is < 3 or > 98) throw new InvalidOperationException("The bundled Torvilor Claude plugin has an invalid file count.");
        // The manifest must name the plugin and carry the expected skills entry and one more fixed
        // value, and a skills folder must exist.
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(directory, ".claude-plugin", "plugin.json")))!;
        if (manifest["name"]?.GetValue<string>() != Name ||
            manifest["skills"]?.GetValue<string>() != StringTable.GetString122() ||
            manifest[StringTable.GetString123()]?.GetValue<string>() != StringTable.GetString124() ||
            !Directory.Exists(Path.Combine(directory, "skills")))
            throw new InvalidOperationException("The bundled Torvilor Claude plugin identity is invalid.");
        // Each bundled file may be at most 2,097,152 bytes.
        if (files.Any(path => new FileInfo(path).Length > 2 * 1024 * 1024))
            throw new InvalidOperationException("The bundled Torvilor Claude plugin contains an oversized file.");
    }

    /// <summary>
    /// Yields files depth-first in case-insensitive name order, so plans come out in a stable
    /// order. As an iterator it does nothing until enumerated, so the missing-folder and link
    /// exceptions surface at the first Any or ToArray rather than at the call.
    /// </summary>
    private static IEnumerable<string> EnumerateFiles(string directory)
    {
        if (!Directory.Exists(directory)) throw new InvalidOperationException($"The Torvilor Claude plugin directory is missing: {directory}.");
        // A link at any level, including the starting folder, throws, so the walk never follows a
        // junction or symbolic link out of the tree.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("The dedicated Torvilor Claude marketplace may not contain a link.");
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.OrdinalIgnoreCase))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("The dedicated Torvilor Claude marketplace may not contain a link.");
            if ((attributes & FileAttributes.Directory) != 0)
                foreach (var nested in EnumerateFiles(entry)) yield return nested;
            else yield return entry;
        }
    }

    /// Verifies and publishes the local marketplace but deliberately leaves Claude's plugin undecided.
    public static IReadOnlyList<FileChange> PlanInstall(SetupPaths paths, Package package, string versionDirectory)
    {
        // Ownership is checked before anything is read, so an install never overwrites a changed
        // or foreign file.
        CheckOwnedFiles(paths);
        var template = Path.Combine(versionDirectory, StringTable.GetString84());
        VerifyTemplate(template);
        // Payload files are placed under plugins and then the plugin name, beneath SourceRoot.
        var source = Path.Combine(SourceRoot(paths), "plugins", Name);
        var all = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Template files are mapped to the same relative paths under plugins/torvilor. The
        // dictionary ignores case, so paths differing only by case collapse to one entry.
        foreach (var file in EnumerateFiles(template)) all[Path.Combine(source, Path.GetRelativePath(template, file))] = File.ReadAllBytes(file);

        // VerifyTemplate already parsed this manifest, so the lookup finds its entry; only the
        // version field is replaced.
        var pluginJson = Path.Combine(source, ".claude-plugin", "plugin.json");
        var manifest = JsonNode.Parse(all[pluginJson])!;
        manifest["version"] = PluginVersion(package.Version);
        all[pluginJson] = JsonSerializer.SerializeToUtf8Bytes(manifest, Package.Json);
        var runnerRoot = Path.GetFullPath(Path.Combine(versionDirectory, StringTable.GetString127(), StringTable.GetString128()));
        // The runner must lie inside the installation root, because the generated server entry
        // launches it by this absolute path.
        if (!Registration.IsWithin(runnerRoot, paths.Root)) throw new InvalidOperationException("The Claude helper source path is invalid.");
        all[Path.Combine(source, ".mcp.json")] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            mcpServers = new Dictionary<string, object>
            {
                [Name] = new
                {
                    command = runnerRoot,
                    env = new Dictionary<string, string>
                    {
                        ["TORVILOR_CATALOG_ORIGIN"] = package.Origin
                    }
                }
            }
        }, Package.Json);
        // A marketplace listing that names the plugin is generated under SourceRoot, beside the
        // payload.
        all[Path.Combine(SourceRoot(paths), StringTable.GetString132(), "plugins", StringTable.GetString133())] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            name = Marketplace,
            owner = new { name = "Torvilor" },
            plugins = new[] { new { name = Name, source = new { source = StringTable.GetString72(), path = StringTable.GetString135() }, author = new { name = StringTable.GetString136(), email = StringTable.GetString137() }, description = StringTable.GetString138() } }
        }, Package.Json);

        var state = ReadState(paths);
        // Each planned file records its current contents as Before, null when absent, so the
        // transaction knows what it replaces.
        var changes = all.Select(item => new FileChange(item.Key, FileTransaction.Read(item.Key), item.Value)).ToList();
        // Files in the old record that the new payload no longer contains are planned for
        // deletion.
        foreach (var old in state?.Files ?? System.Array.Empty<PluginFile>())
        {
            if (!all.ContainsKey(old.Path)) changes.Add(new FileChange(old.Path, FileTransaction.Read(old.Path), null));
        }
        var sameVersion = state?.Version == package.Version;
        var next = new PluginState(SourceRoot(paths), HostHome(paths), package.Version, all.Select(item => new PluginFile(item.Key, Convert.ToHexString(SHA256.HashData(item.Value)))).ToArray(), sameVersion ? state!.Status : "unknown", sameVersion ? state!.Message : "Claude plugin state has not been verified.");
        // The record change is appended after all file changes, and its hashes cover exactly the
        // bytes planned above.
        changes.Add(new FileChange(StatePath(paths), FileTransaction.Read(StatePath(paths)), JsonSerializer.SerializeToUtf8Bytes(next, Package.Json)));
        // Changes whose before and after contents are equal are dropped, so an unchanged reinstall
        // can yield an empty plan.
        return changes.Where(change => !FileTransaction.Equal(change.Before, change.After)).ToArray();
    }

    /// Updates installer Claude state beside its version while expecting the same version record to still exist.
    public static void SetStatus(SetupPaths paths, string status, string message)
    {
        // The raw bytes are read before validation and passed as the record's expected previous
        // contents.
        var before = FileTransaction.Read(StatePath(paths));
        var state = ReadState(paths) ?? throw new InvalidOperationException("The Claude plugin is not installed.");
        // An unchanged status and message cause no write.
        if (state.Status == status && state.Message == message) return;
        var next = state with { Status = status, Message = message };
        FileTransaction.Apply([new FileChange(StatePath(paths), before, JsonSerializer.SerializeToUtf8Bytes(next, Package.Json))]);
    }

    /// Removes the exact files that a previous Torvilor installation wrote.
    public static IReadOnlyList<FileChange> PlanRemove(SetupPaths paths)
    {
        // Removal also refuses when an owned file was changed or an unknown file was added.
        CheckOwnedFiles(paths);
        var state = ReadState(paths);
        // With no record nothing is owned, so the plan is empty.
        if (state is null) return System.Array.Empty<FileChange>();
        var changes = state.Files.Select(file => new FileChange(file.Path, FileTransaction.Read(file.Path), null)).ToList();
        // The record is deleted last in the plan, after every file it lists.
        changes.Add(new FileChange(StatePath(paths), FileTransaction.Read(StatePath(paths)), null));
        return changes.ToArray();
    }

    /// <summary>
    /// Example: a path with the \\?\ prefix and a trailing separator equals the same path in
    /// different case written without either.
    /// </summary>
    public static bool SamePath(string a, string b) => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only the \\?\ prefix is stripped; GetFullPath resolves relative segments against the current
    /// directory.
    /// </summary>
    private static string Normalize(string value) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(value.StartsWith(@"\\?\", StringComparison.Ordinal) ? value[4..] : value));
}
