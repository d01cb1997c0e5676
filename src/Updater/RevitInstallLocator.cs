/*
 * For each supported year, gathers candidate Revit folders from the registry and from Program
 * Files, then passes the whole list to RevitDiscovery.Find to produce the installations. The
 * registry search covers Revit's keys and their subkeys and the uninstall list. Duplicates are not
 * removed here.
 */
using Microsoft.Win32;
using Torvilor.Setup;

namespace Updater;

internal static class RevitInstallLocator
{
    public static IReadOnlyList<RevitInstallation> FindInstallations()
    {
        var candidates = new List<RevitCandidate>();
        // Both hives in both views give four roots, so one installation can be added several
        // times.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                using (var root = RegistryKey.OpenBaseKey(hive, view))
                {
                    foreach (string year in RevitDiscovery.SupportedYears)
                    {
                        using (var installation = root.OpenSubKey($"SOFTWARE\\Autodesk\\Revit\\Autodesk Revit {year}"))
                        {
                            if (installation is null) continue;
                            AddRegistryValues(installation, year, candidates);
                            foreach (string child in installation.GetSubKeyNames())
                                using (var nested = installation.OpenSubKey(child))
                                    if (nested is not null) AddRegistryValues(nested, year, candidates);
                        }
                    }
                    using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    // A missing Uninstall key gives an empty loop, so uninstall! is reached only
                    // when the key exists.
                    foreach (string child in uninstall?.GetSubKeyNames() ?? [])
                        using (var entry = uninstall!.OpenSubKey(child))
                        {
                            string? display = entry?.GetValue("DisplayName") as string;
                            if (display is null) continue;
                            // A display name counts when it equals "Autodesk Revit " plus the
                            // year, or continues after a space, so a name running straight on from
                            // the year does not count.
                            foreach (string year in RevitDiscovery.SupportedYears)
                                if (display == "Autodesk Revit " + year || display.StartsWith("Autodesk Revit " + year + " ", StringComparison.Ordinal))
                                    AddRegistryValues(entry!, year, candidates);
                        }
                }
        // The default folder is added for every year whether or not it exists, and Find receives
        // it like any registry path.
        foreach (string year in RevitDiscovery.SupportedYears)
            candidates.Add(new RevitCandidate(year, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Revit " + year)));
        return RevitDiscovery.Find(candidates);
    }
    static void AddRegistryValues(RegistryKey key, string year, List<RevitCandidate> candidates)
    {
        // Both value names are tried. Each one holding a fully qualified path string adds a
        // candidate, and relative or non-string values are skipped.
        foreach (string name in new[] { "Install_Location", "InstallDir" })
        {
            string? path = key.GetValue(name) as string;
            if (path is not null && Path.IsPathFullyQualified(path)) candidates.Add(new RevitCandidate(year, path));
        }
    }
}
