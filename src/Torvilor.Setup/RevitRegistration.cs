using System.Text.Json.Serialization;

namespace Torvilor.Setup;

/// <summary>
/// Recorded Revit metadata shared by a production manifest and its optional development manifest.
/// </summary>
public sealed record RevitRegistration(
    string RevitVersion,
    string Framework,
    string ManifestPath,
    byte[]? PreviousManifest,
    byte[] InstalledManifest,
    string DevelopmentManifestPath,
    byte[]? PreviousDevelopmentManifest)
{
    /// <summary>Gets the Revit target formed from the recorded version and framework.</summary>
    [JsonIgnore]
    public RevitTarget Target => new(RevitVersion, Framework);
}
