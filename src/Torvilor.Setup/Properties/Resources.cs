/*
 * Returns the setup's messages for Revit discovery and release manifest checks as fixed English
 * text from static properties.
 */
namespace Torvilor.Setup.Properties;

/// <summary>Messages of Revit discovery and release manifest checks.</summary>
internal static class Resources
{
    internal static string Discovery_MixedRevitAssemblies => "The Revit API assemblies in this folder belong to different Revit versions.";
    internal static string Discovery_UnsupportedTarget => "This Revit runs a .NET version Torvilor does not support.";
    /// <summary>
    /// {0} and {1} are composite-format slots, so this text and
    /// Discovery_TargetUnsupportedByPackage each need string.Format with two arguments.
    /// </summary>
    internal static string Discovery_CandidateFailed => "Revit {0} could not be checked: {1}";
    internal static string Discovery_NoSupportedRevit => "No supported Revit was found on this computer.";
    internal static string Discovery_TargetUnsupportedByPackage => "This package does not support Revit {0} on {1}.";
    internal static string Manifest_InvalidTargets => "The release does not cover the installed Revit targets.";
    internal static string Manifest_InvalidProtocol => "The release speaks another Revit protocol.";
    internal static string Manifest_RejectedIdentity => "The release does not belong to this product, platform, origin or channel.";
}
