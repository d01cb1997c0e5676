/*
 * Reads assembly metadata without loading the assemblies, to check that a package's payload and
 * its installed releases agree on one Revit runtime protocol, and to decide whether a newer
 * version may be installed while the product runs. ReadProtocol extracts a string constant from
 * Torvilor.Core.dll. VerifyPayload applies it to the shared runtime directory and to each target's
 * add-in directory, and VerifyAddin checks an add-in's Revit API references and target framework.
 * CanInstallWhileRunning compares the target package with the current release and every other
 * release directory, throwing on conflicts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Linq;

namespace Torvilor.Setup;

public static class UpgradePolicy
{
    /// <summary>
    /// Returns the default value of the Protocol field on the RevitRuntimeProtocol type, taking the
    /// first string constant found. A missing type, a missing field or a non-string constant all
    /// end in InvalidOperationException.
    /// </summary>
    public static string ReadProtocol(string assembly)
    {
        using var file = File.OpenRead(assembly);
        using var pe = new PEReader(file);
        var metadata = pe.GetMetadataReader();
        foreach (var typeHandle in metadata.TypeDefinitions)
        {
            var type = metadata.GetTypeDefinition(typeHandle);
            if (metadata.GetString(type.Namespace) != "Autodesk.Revit.Attributes" || metadata.GetString(type.Name) != "RevitRuntimeProtocol")
            {
                continue;
            }
            foreach (var fieldHandle in type.GetFields())
            {
                var field = metadata.GetFieldDefinition(fieldHandle);
                if (metadata.GetString(field.Name) != "Protocol" || field.GetDefaultValue().IsNil) { continue; }
                var constant = metadata.GetConstant(field.GetDefaultValue());
                if (constant.TypeCode != ConstantTypeCode.String)
                { 
                    continue; 
                }
                // Metadata stores string constants as UTF-16 blobs, which is why Encoding.Unicode
                // is used here.
                return Encoding.Unicode.GetString(metadata.GetBlobBytes(constant.Value));
            }
        }
        throw new InvalidOperationException("Revit runtime protocol was not found.");
    }
    /// <summary>
    /// Throws instead of returning false. Every library directory must yield exactly the declared
    /// protocol, so a single stale Torvilor.Core.dll fails the whole payload.
    /// </summary>
    public static void VerifyPayload(Package package, string directory)
    {
        if (package.RevitProtocol is null) { throw new InvalidOperationException("A Revit-compatible package must identify its common runtime protocol."); }
        foreach (var library in PayloadLibraries(package, directory))
        {
            if (ReadProtocol(Path.Combine(library, "Torvilor.Core.dll")) != package.RevitProtocol) { throw new InvalidOperationException("Payload compatibility layers disagree about Revit's protocol."); }
        }
        if (package.SchemaVersion == 2) { foreach (var target in package.SupportedTargets) { VerifyAddin(Path.Combine(package.AddinDirectory(directory, target), "Torvilor.Extensibility.dll"), target); } }
    }
    private static IEnumerable<string> PayloadLibraries(Package package, string directory)
    {
        // The shared runtime directory is checked first, then one add-in directory per supported
        // target; each must hold its own copy of Torvilor.Core.dll.
        return package.SupportedTargets.Select(t => package.AddinDirectory(directory, t)).Prepend(Path.Combine(directory, "runtime"));
    }
    public static void VerifyAddin(string path, RevitTarget target)
    {
        using var file = File.OpenRead(path); using var pe = new PEReader(file); var metadata = pe.GetMetadataReader();
        // For example, "2025" gives 25, and that must equal the major version of both the RevitAPI
        // and RevitAPIUI references. int.Parse throws on a non-numeric version.
        var revitMajor = int.Parse(target.RevitVersion) - 2000;
        foreach (var expected in new[] { "RevitAPI", "RevitAPIUI" })
        { if (!metadata.AssemblyReferences.Select(metadata.GetAssemblyReference).Any(r => metadata.GetString(r.Name) == expected && r.Version.Major == revitMajor)) { throw new InvalidOperationException("Revit " + target.RevitVersion + " add-in does not depend on the matching Revit API."); } }
        // A net10.0-windows add-in declares .NET 10; every other supported framework declares .NET 8.
        var framework = target.Framework == "net10.0-windows" ? ".NETCoreApp,Version=v10.0" : ".NETCoreApp,Version=v8.0";
        // The attribute blob must begin with prolog 1, followed by the framework moniker as its
        // first argument. The method returns at the first match, and named arguments are never
        // read.
        foreach (var attribute in metadata.GetAssemblyDefinition().GetCustomAttributes())
        { var value = metadata.GetCustomAttribute(attribute); if (value.Constructor.Kind != HandleKind.MemberReference) { continue; } var c = metadata.GetMemberReference((MemberReferenceHandle)value.Constructor); if (c.Parent.Kind != HandleKind.TypeReference) { continue; } var t = metadata.GetTypeReference((TypeReferenceHandle)c.Parent); if (metadata.GetString(t.Namespace) != "System.Runtime.Versioning" || metadata.GetString(t.Name) != "TargetFrameworkAttribute") { continue; } var reader = metadata.GetBlobReader(value.Value); if (reader.ReadUInt16() == 1 && reader.ReadSerializedString() == framework) { return; } }
        throw new InvalidOperationException("Revit " + target.RevitVersion + " add-in does not identify its target framework as its runtime.");
    }
    /// <summary>
    /// Returns true only when the target is strictly newer than the installed version and every
    /// check passes. With preflight set, the target's release directory must also be absent or
    /// empty.
    /// </summary>
    public static bool CanInstallWhileRunning(Package target, SetupState? current, string root, bool preflight)
    {
        target.Validate();
        // Equal versions return false, for example 1.2.0 over 1.2.0. A malformed version string
        // makes Version.Parse throw.
        if (current is null || Version.Parse(target.Version) <= Version.Parse(current.Version)) { return false; }
        var previousPackage = Package.Load(Path.Combine(root, "releases", current.Version, "torvilor.torvilor-package.json"));
        if (previousPackage.UpdateSignerThumbprints is { Length: > 0 } && target.AllowUnsignedUpdates)
        {
          throw new InvalidOperationException("Trusted releases cannot opt out of signed natural-code updates."); }
        // Origins are compared as Uri values, so differences that Uri normalises are ignored. The
        // target may add supported targets but must keep every target the previous release had.
        if (new Uri(previousPackage.Origin) != new Uri(target.Origin) || previousPackage.Development != target.Development || previousPackage.SupportedTargets.Any(t => !target.SupportedTargets.Contains(t))) { throw new InvalidOperationException("A cross-origin or unsupported target update requires an explicit complete reinstall or rollback."); }
        if (target.RevitProtocol is null) { throw new InvalidOperationException("Every Revit-compatible package must declare a protocol."); }
        foreach (var release in Directory.EnumerateDirectories(Path.Combine(root, "releases")))
        {
            if (Path.GetFileName(release) == target.Version) { continue; }
            // Any directory whose name is not a version, such as "tmp", aborts the whole check.
            if (!Version.TryParse(Path.GetFileName(release), out _)) { throw new InvalidOperationException("Release directories must be strict release versions."); }
            var historical = Package.Load(Path.Combine(release, "torvilor.torvilor-package.json"));
            if (historical.SupportedTargets.Any(t => !target.SupportedTargets.Contains(t))) { throw new InvalidOperationException("Ordinary releases must not advertise unsigned developer targets."); }
            foreach (var library in PayloadLibraries(historical, release))
            {
                var protocol = ReadProtocol(Path.Combine(library, "Torvilor.Core.dll"));
                // A historical manifest that declares no protocol skips only the second
                // comparison. Its binaries must still match the target's protocol.
                if (protocol != target.RevitProtocol || historical.RevitProtocol is not null && historical.RevitProtocol != protocol) { throw new InvalidOperationException("A supported release has an incompatible Revit protocol."); }
            }
        }
        var layout = Path.Combine(root, "releases", target.Version);
        // Outside preflight, this returns true whatever the release directory holds.
        return !preflight || !Directory.Exists(layout) || !Directory.EnumerateFileSystemEntries(layout).Any();
    }
}
