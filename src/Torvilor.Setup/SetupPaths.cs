using App.Resources;

namespace Torvilor.Setup;

/// <summary>Computes every location Torvilor needs without environment or registry side effects.</summary>
public sealed record SetupPaths(string Root, string Config, string Addins, string State)
{
    /// Returns the standard add-in directory for the only tested Revit release.
    public string DirectoryFor(string year) => year == StringTable.GetString26() ? Addins : Path.Combine(Path.GetDirectoryName(Addins)!, year);

    /// Locates the standard manifest in a supported Revit version's Torvilor directory.
    public string ManifestFor(string year) => Path.Combine(DirectoryFor(year), "Torvilor.addin");

    /// Locates the collision-free manifest owned by the test harness.
    public string DevelopmentManifestFor(string year) => Path.Combine(DirectoryFor(year), "TorvilorDevelopment.addin");

    // Backward-compatible accessors are the supported Revit release.
    public string Manifest => ManifestFor(StringTable.GetString26());
    /// <summary>
    /// These point into the directory for the default release, which is the Addins directory
    /// itself.
    /// </summary>
    public string DevelopmentManifest => DevelopmentManifestFor(StringTable.GetString26());
}
