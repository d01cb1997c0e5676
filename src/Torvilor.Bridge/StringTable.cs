/*
 * Each of the MCP server's fixed strings comes from its own static method, so callers fetch text
 * by method instead of repeating literals. Most methods return literals. Three read constants from
 * Torvilor.Desktop: the app version and the queued and running state names. That is what the using
 * directive is for, and it keeps those three in step with the protocol code.
 */
using Torvilor.Desktop;

namespace App.Strings;

/// <summary>The MCP server's strings: file names, arguments, variables, messages and result states.</summary>
public static class StringTable
{
    public static string GetCachedString00() => "device-token.bin";
    public static string GetCachedString01() => "Torvilor device token|";
    public static string GetCachedString02() => "Torvilor";
    public static string GetCachedString03() => "platform";
    public static string GetCachedString04() => "installation-id";
    public static string GetCachedString05() => ".lock";
    public static string GetCachedString06() => ".tmp.";
    /// <summary>
    /// Read as Guid format strings, "N" gives 32 bare hex digits and "D" gives the hyphenated form.
    /// </summary>
    public static string GetCachedString07() => "N";
    public static string GetCachedString08() => ".partial";
    public static string GetCachedString09() => "D";
    /// <summary>
    /// The help text in GetCachedString11 writes out --help and --trusted-insecure-preview as its
    /// own literals, and it and GetCachedString16 also spell TORVILOR_CATALOG_ORIGIN, so renaming a
    /// flag or the variable means editing those texts too.
    /// </summary>
    public static string GetCachedString10() => "--help";
    public static string GetCachedString11() => "Torvilor.Mcp: the Torvilor MCP server over stdio. TORVILOR_CATALOG_ORIGIN names the licence platform.\n  --trusted-insecure-preview  keep the licence in memory only (loopback origin only)\n  --help                      show this text";
    /// <summary>
    /// From here, each error code is followed by the method that returns its message: 12 with 13,
    /// 15 with 16, 18 with 19, 20 with 21, and 32 with 35.
    /// </summary>
    public static string GetCachedString12() => "invalid_arguments";
    public static string GetCachedString13() => "Unknown argument; see --help.";
    public static string GetCachedString14() => "TORVILOR_CATALOG_ORIGIN";
    public static string GetCachedString15() => "missing_origin";
    public static string GetCachedString16() => "TORVILOR_CATALOG_ORIGIN is not set.";
    public static string GetCachedString17() => "--trusted-insecure-preview";
    public static string GetCachedString18() => "preview_not_loopback";
    public static string GetCachedString19() => "The preview mode runs only against a loopback origin.";
    public static string GetCachedString20() => "secure_storage_required";
    public static string GetCachedString21() => "Secure licence storage is available on Windows only.";
    public static string GetCachedString22() => "torvilor: ";
    public static string GetCachedString23() => ": ";
    public static string GetCachedString24() => "torvilor: the server stopped on an unexpected error.";
    public static string GetCachedString25() => "torvilor";
    public static string GetCachedString26() => "Torvilor";
    public static string GetCachedString27() => Protocol.AppVersion;
    public static string GetCachedString28() => "Runs C# in the open Autodesk Revit through execute_revit_code.";
    public static string GetCachedString29() => "unexpected_error: the request failed.";
    public static string GetCachedString32() => "secure_storage_unreadable";
    public static string GetCachedString35() => "The stored licence cannot be read by this Windows user.";
    /// <summary>
    /// "completed" is a literal, unlike the queued and running states below. It therefore does not
    /// follow a change to ProtocolNames, and the script engine's table returns the same word on its
    /// own.
    /// </summary>
    public static string GetCachedString36() => "completed";
    public static string GetCachedString37() => ProtocolNames.Queued;
    public static string GetCachedString38() => ProtocolNames.Running;
    /// <summary>
    /// This matches the literal code that RevitConnection.ExecuteAsync puts in its outcome when the
    /// pipe closes after the request went out; neither reads the other, so both must change
    /// together.
    /// </summary>
    public static string GetCachedString39() => "delivery_unknown";
}
