using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Torvilor.Setup
{
    /// <summary>
    /// Builds exact transaction outputs for one selected setup version: the Revit manifests to write or restore and
    /// the backup state that records their original bytes.
    /// </summary>
    public sealed class Registration
    {
        private SetupPaths Paths;
        public const string AddinId = "46939a4b-6c36-4ae2-9415-3513eae05430";
        public Registration(SetupPaths paths) { Paths = paths; }

        /// <summary>Gets the recorded setup state, or null when no backup exists.</summary>
        public SetupState CurrentState() => Read(FileTransaction.Read(Paths.State));

        /// <summary>Plans an installation of the package's manifests for the given Revit targets.</summary>
        public IReadOnlyList<FileChange> PlanInstall(Package package, string versionDirectory, IReadOnlyList<RevitTarget>? installed = null)
        {
            package.Validate();
            byte[] oldState = FileTransaction.Read(Paths.State);
            SetupState? existing = Read(oldState);
            // Downgrades are refused because an older package could misread or drop registrations
            // recorded by a newer one; an equal version is allowed.
            if (existing is not null && Version.Parse(package.Version) < Version.Parse(existing.Version))
            {
                throw new InvalidOperationException("torvilor-bak.json was written by a newer setup version.");
            }
            installed ??= package.SupportedTargets;
            // Versions must be unique because each one maps to a single manifest path and a single
            // state entry.
            if (installed.Count == 0 || installed.Select(target => target.RevitVersion).Distinct().Count() != installed.Count)
            {
                throw new InvalidOperationException("The installed Revit target list is empty or contains duplicate metadata.");
            }
            // Recorded targets come first so that, for a version present in both lists, GroupBy
            // keeps the newly installed metadata, and the result is ordered by version string.
            var retainedTargets = (existing?.Entries.Select(entry => entry.Target) ?? [])
                .Concat(installed)
                .GroupBy(target => target.RevitVersion)
                .Select(group => group.Last())
                .OrderBy(target => target.RevitVersion)
                .ToArray();
            // This also covers targets kept from the backup, so a package that stops supporting a
            // recorded version cannot reinstall over it.
            if (retainedTargets.Any(target => !package.SupportedTargets.Contains(target)))
            {
                throw new InvalidOperationException("The requested Revit target is not supported by this setup package.");
            }
            if (!IsWithin(Path.Combine(versionDirectory, "lib", "Torvilor.Revit.Extensibility.dll"), Paths.Root)) throw new InvalidOperationException("Version path escaped setup root.");
            var changes = new List<FileChange>();
            var registrations = new List<RevitRegistration>();
            foreach (var target in retainedTargets)
            {
                RevitRegistration? previous = existing?.Entries.SingleOrDefault(entry => entry.RevitVersion == target.RevitVersion);
                string manifest = Paths.ManifestFor(target.RevitVersion), dev = Paths.DevelopmentManifestFor(target.RevitVersion);
                byte[]? beforeManifest = FileTransaction.Read(manifest), beforeDev = FileTransaction.Read(dev);
                ValidateCurrent(target.RevitVersion, previous, beforeManifest, beforeDev);
                string assembly = Path.Combine(package.AddinDirectory(versionDirectory, target), "Torvilor.Extensibility.dll");
                if (!IsWithin(assembly, Paths.Root)) throw new InvalidOperationException("Assembly path escaped Autodesk Revit Addins.");
                // Encode once so the written bytes and the recorded installed manifest are identical.
                var installedManifest = FileTransaction.Encode(new XDocument(new XElement("RevitAddIn", new XElement("AddIn", new XAttribute("Type", "Command"), new XElement("Text", "Torvilor"), new XElement("Assembly", assembly), new XElement("AddInId", Registration.AddinId), new XElement("FullClassName", "Torvilor.Extensibility.Command"), new XElement("VendorId", false), new XElement("VendorDescription", "Torvilor"), new XElement("Description", "Torvilor")))).ToString());
                // On reinstall the original pre-Torvilor bytes are carried forward from the
                // earlier record; otherwise the current files become the backup, so uninstall
                // always restores what existed before the first install.
                registrations.Add(new(target.RevitVersion, target.Framework, manifest, previous is null ? beforeManifest : previous.PreviousManifest, installedManifest, dev, previous is null ? beforeDev : previous.PreviousDevelopmentManifest));
                changes.Add(new(manifest, beforeManifest, installedManifest));
                // An existing development manifest has already been checked to contain only the
                // Torvilor add-in, so it is deleted while its bytes are kept in the backup.
                if (beforeDev is not null) changes.Add(new(dev, beforeDev, null));
            }
            SetupState state = new(Paths.Root, Paths.Config, package.Version, registrations.ToArray());
            changes.Add(new(Paths.State, oldState, JsonSerializer.SerializeToUtf8Bytes(state, Package.Json)));
            // Unchanged files are dropped, so a repeated install with identical output plans only
            // the state file if its serialized bytes differ.
            return changes.Where(change => !FileTransaction.Equal(change.Before, change.After)).ToArray();
        }

        /// <summary>Plans reversal only when every recorded manifest still belongs to this installation.</summary>
        public IReadOnlyList<FileChange> PlanUninstall()
        {
            byte[] oldState = FileTransaction.Read(Paths.State);
            SetupState? state = Read(oldState);
            if (state is null) return Array.Empty<FileChange>();
            var changes = new List<FileChange>();
            foreach (RevitRegistration entry in state.Entries)
            {
                byte[]? current = FileTransaction.Read(entry.ManifestPath);
                // A development manifest present at uninstall time was created after installation,
                // since install deletes it, so it blocks reversal just like an edited manifest.
                if (!FileTransaction.Equal(current, entry.InstalledManifest) || File.Exists(entry.DevelopmentManifestPath))
                    throw new InvalidOperationException("Revit " + entry.RevitVersion + " is not exclusively controlled by this installation.");
                changes.Add(new(entry.ManifestPath, current, entry.PreviousManifest));
                // Before is null because the check above proved the file is absent; a null
                // PreviousDevelopmentManifest leaves it absent.
                changes.Add(new(entry.DevelopmentManifestPath, null, entry.PreviousDevelopmentManifest));
            }
            changes.Add(new(Paths.State, oldState, null));
            return changes;
        }

        /// <summary>Returns true only when every recorded entry still has its exact installed manifest bytes.</summary>
        public bool IsConfigured()
        {
            SetupState? state = Read(FileTransaction.Read(Paths.State));
            // Development manifests are not checked here, so this can report true while
            // PlanUninstall would still refuse.
            return state is not null && state.Entries.All(entry => FileTransaction.Equal(FileTransaction.Read(entry.ManifestPath), entry.InstalledManifest));
        }

        private SetupState? Read(byte[]? bytes)
        {
            if (bytes is null) return null;
            var state = JsonSerializer.Deserialize<SetupState>(bytes, Package.Json) ?? throw new InvalidOperationException("Invalid backup state.");
            // A state file is rejected unless it names this root and config, holds one to three
            // distinct supported versions, and points each entry at the paths this instance would
            // compute.
            if (!Same(state.Root, Paths.Root) || !Same(state.ConfigPath, Paths.Config) || state.Entries.Count is < 1 or > 3 || state.Entries.Select(entry => entry.RevitVersion).Distinct().Count() != state.Entries.Count || state.Entries.Any(entry => !SupportedPathsBelongToState(entry)))
                throw new InvalidOperationException("Backup state belongs to a different setup root or has an invalid Revit scope.");
            return state;
        }

        private void ValidateCurrent(string year, RevitRegistration? previous, byte[]? currentManifest, byte[]? currentDevelopment)
        {
            // A recorded version must still hold the exact bytes this setup wrote; any edit means
            // the backup no longer describes the file.
            if (previous is not null && !FileTransaction.Equal(currentManifest, previous.InstalledManifest))
                throw new InvalidOperationException("Revit " + year + " changed outside this setup.");
            // Without a record, any file at the production path came from elsewhere, and
            // overwriting it would lose bytes that were never backed up.
            if (previous is null && currentManifest is not null)
                throw new InvalidOperationException("Revit " + year + " already contains a Torvilor add-in.");
            if (currentDevelopment is not null && !IsOurManifest(FileTransaction.Text(currentDevelopment)))
                throw new InvalidOperationException("The Torvilor development manifest path contains foreign content.");
            string directory = Paths.DirectoryFor(year);
            if (!Directory.Exists(directory)) return;
            foreach (string path in Directory.EnumerateFiles(directory, "*.addin"))
            {
                // The two Torvilor paths were already checked above, so only other manifests are
                // scanned for a duplicate add-in ID.
                if (Same(path, Paths.ManifestFor(year)) || Same(path, Paths.DevelopmentManifestFor(year))) continue;
                // An unreadable unrelated manifest cannot prove Torvilor ownership; do not invalidate the whole selection.
                try { if (XDocument.Load(path).Descendants("AddInId").Any(element => string.Equals(element.Value, Registration.AddinId, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Revit " + year + " already contains a Torvilor add-in."); }
                catch (XmlException) { }
            }
        }

        private static bool IsOurManifest(string manifest)
        {
            // Only a manifest whose root holds exactly one AddIn carrying the Torvilor ID counts;
            // malformed XML counts as foreign.
            try { var root = XDocument.Parse(manifest).Root; var addIns = root?.Elements("AddIn").ToArray(); return addIns is not null && addIns.Length == 1 && string.Equals(addIns[0].Element("AddInId")?.Value, Registration.AddinId, StringComparison.OrdinalIgnoreCase); }
            catch (XmlException) { return false; }
        }
        private static bool Same(string left, string right) => string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The separator is appended so a sibling such as "Root2" does not match "Root", and the
        /// root itself is not within itself.
        /// </summary>
        public static bool IsWithin(string path, string root) => Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        private bool SupportedPathsBelongToState(RevitRegistration entry) =>
            entry.Target.IsSupported && Same(entry.ManifestPath, Paths.ManifestFor(entry.RevitVersion)) &&
            Same(entry.DevelopmentManifestPath, Paths.DevelopmentManifestFor(entry.RevitVersion));
    }
}
