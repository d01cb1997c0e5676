using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Torvilor.Setup;

/// <summary>
/// A published release, described before anything is downloaded from it. Every field is
/// checked against the installed package before the release is trusted.
/// </summary>
/// <param name="Targets">
/// Every supported Revit and .NET foundation in the release. When absent, the manifest's
/// single <paramref name="RevitVersion"/> and <paramref name="Framework"/> stand for it.
/// </param>
public sealed record UpdateManifest(
    int SchemaVersion,
    string Product,
    string Platform,
    string Version,
    string Origin,
    bool Development,
    string RevitVersion,
    string Framework,
    string DownloadPath,
    string Sha256,
    long Size,
    string? RevitProtocol = null,
    RevitTarget[]? Targets = null)
{
    /// <summary>
    /// The largest archive a manifest may describe.
    /// </summary>
    public const long MaximumSize = 512L * 1024 * 1024;

    /// <summary>
    /// Validates the manifest against what is already installed and returns whether the
    /// offered version is newer than that version. Every identity is checked before
    /// anything is downloaded or executed.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The release is not a supported origin, foundation, revision, architecture, protocol
    /// or size, or does not belong to the installed Revit, runtime or package channel.
    /// </exception>
    public bool ValidateFor(Package package)
    {
        package.Validate();
        // Without a Targets array, the single RevitVersion and Framework form a one-element list.
        var targets = Targets ?? [new RevitTarget(RevitVersion, Framework)];
        // The list must hold one to five distinct supported targets and cover every target the
        // package declares; extra targets are allowed.
        if (targets.Length is < 1 or > 5
            || targets.Any(t => t is null || !t.IsSupported)
            || targets.Distinct().Count() != targets.Length
            || package.SupportedTargets.Any(target => !targets.Contains(target)))
        {
            throw new InvalidOperationException(Properties.Resources.Manifest_InvalidTargets);
        }
        // A protocol is compared only when the package declares one; otherwise the manifest's
        // protocol is ignored.
        if (package.RevitProtocol != null && RevitProtocol != package.RevitProtocol)
        {
            throw new InvalidOperationException(Properties.Resources.Manifest_InvalidProtocol);
        }
        // The primary RevitVersion and Framework must also appear among the targets, so an
        // explicit Targets array cannot leave them out.
        if (SchemaVersion != 1
            || Product != MiravikAsset.Product
            || Platform != MiravikAsset.Platform
            || !targets.Contains(new RevitTarget(RevitVersion, Framework))
            || Development != package.Development
            || !Uri.TryCreate(Origin, UriKind.Absolute, out var origin)
            || origin != new Uri(package.Origin)
            || !Regex.IsMatch(Version ?? "", PackagingProperties.VersionPattern)
            || !System.Version.TryParse(Version, out var offered)
            || !Regex.IsMatch(DownloadPath ?? "", @"\Ap/[0-9a-f]{12}/(payload/[0-9a-f]{12}/)?Torvilor-Setup\.exe\z")
            || !Regex.IsMatch(Sha256 ?? "", "^[0-9a-f]{64}$")
            || Size is <= 0 or > MaximumSize)
        {
            throw new InvalidOperationException(Properties.Resources.Manifest_RejectedIdentity);
        }
        // An equal or older version validates but returns false, so a valid manifest does not by
        // itself mean an update.
        return offered > System.Version.Parse(package.Version);
    }

    /// <summary>
    /// Whether <paramref name="other"/> is the same published release — every field equal,
    /// irrespective of the order its supported targets were serialized in.
    /// </summary>
    public bool SameReleaseAs(UpdateManifest? other)
    {
        if (other is null)
        {
            return false;
        }
        // Targets are cleared before the record comparison because arrays compare by reference,
        // which would make equal manifests unequal.
        var rest = this with { Targets = null };
        var otherRest = other with { Targets = null };
        // A null Targets and an empty array count as the same, and both sides are sorted by Key so
        // the serialized order does not matter.
        return rest == otherRest
            && (Targets ?? []).OrderBy(t => t.Key)
                .SequenceEqual((other.Targets ?? []).OrderBy(t => t.Key));
    }
}
