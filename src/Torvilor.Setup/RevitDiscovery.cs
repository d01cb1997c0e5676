using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Torvilor.Setup;

/// <summary>
/// Finds supported Revit installations on disk. The year and framework of each are proven
/// from the installation itself, and one without proof is not a target.
/// </summary>
public static class RevitDiscovery
{
    /// <summary>The Revit years discovery looks for.</summary>
    public static readonly string[] SupportedYears = [.. RevitRuntime.Versions];

    /// <summary>
    /// Resolves every installed Revit from an enumeration of candidate installation
    /// directories, in the order of <see cref="SupportedYears"/>. Where a year is named more
    /// than once — the same install seen from two roots — the first resolution is kept.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// A candidate carries RevitAPI.dll but cannot be resolved to a supported Revit, the
    /// companion assemblies do not match it, or it declares no framework anything
    /// installed here can load.
    /// </exception>
    public static IReadOnlyList<RevitInstallation> Find(IEnumerable<RevitCandidate> candidates)
    {
        // Years are added in the order of SupportedYears, so the result lists at most one
        // installation per year in that order.
        var installed = new List<RevitInstallation>();

        foreach (var year in SupportedYears)
        {
            string? failure = null;

            // Distinct drops candidates that are equal as records, so one install named twice is
            // only resolved once.
            foreach (var candidate in candidates.Where(c => c.RevitVersion == year).Distinct())
            {
                // A directory without RevitAPI.dll is skipped without recording a failure, so it
                // cannot abort discovery.
                if (!File.Exists(Path.Combine(candidate.Directory, RevitRuntime.ApiAssembly)))
                {
                    continue;
                }

                try
                {
                    // Both companion assemblies must carry the year's major version, e.g. year
                    // "2025" requires major 25; a missing version reads as -1 and never matches.
                    foreach (var assembly in new[] { MiravikAsset.FileName, RevitRuntime.UiAssembly })
                    {
                        if ((AssemblyName.GetAssemblyName(Path.Combine(candidate.Directory, assembly)).Version?.Major
                             ?? -1) != int.Parse(year) - 2000)
                        {
                            throw new InvalidOperationException(
                                Properties.Resources.Discovery_MixedRevitAssemblies);
                        }
                    }

                    // The framework is read from the install itself rather than assumed from the
                    // year.
                    var target = new RevitTarget(year, RevitRuntime.Read(candidate.Directory));
                    if (!target.IsSupported)
                    {
                        throw new InvalidOperationException(
                            Properties.Resources.Discovery_UnsupportedTarget);
                    }
                    installed.Add(new RevitInstallation(target, candidate.Directory));
                    // A later candidate that resolves clears any failure left by an earlier
                    // candidate of the same year.
                    failure = null;
                    break;
                }
                catch (Exception ex) when (ex is IOException or BadImageFormatException
                                               or InvalidOperationException or JsonException)
                {
                    // Only the last failure is kept; it is reported only if no candidate for the
                    // year resolves.
                    failure = string.Format(
                        Properties.Resources.Discovery_CandidateFailed, year, ex.Message);
                }
            }

            // One unresolvable candidate with no good alternative aborts discovery for every year,
            // not just its own.
            if (failure is not null)
            {
                throw new InvalidOperationException(failure);
            }
        }

        return installed;
    }

    /// <summary>
    /// Requires at least one installation, and every installation to be a target the
    /// package declares.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// No installation was found, or the package does not declare an installation's target.
    /// </exception>
    public static void RequireSupported(
        Package package,
        IReadOnlyList<RevitInstallation> installed)
    {
        // An empty list is an error here, even though Find returns an empty list without throwing.
        if (installed.Count == 0)
        {
            throw new InvalidOperationException(Properties.Resources.Discovery_NoSupportedRevit);
        }

        foreach (var installation in installed)
        {
            if (!package.SupportedTargets.Contains(installation.Target))
            {
                throw new InvalidOperationException(string.Format(
                    Properties.Resources.Discovery_TargetUnsupportedByPackage,
                    installation.Target.RevitVersion, installation.Target.Framework));
            }
        }
    }
}
