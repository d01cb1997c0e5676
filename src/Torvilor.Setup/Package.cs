/*
 * Describes the setup package manifest read from web-style JSON and the Revit version and
 * framework pairs it targets. Load deserializes the file and then runs Validate, which throws the
 * same error for every rule it checks. Schema 1 holds a single pair, fixed to 2026 with
 * net10.0-windows, installed under "addin". Schema 2 lists one to five distinct supported targets,
 * each installed under revit/<version>/<framework>. Validate also checks the version text, the
 * origin URL, the update signer thumbprints and the protocol name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Torvilor.Setup;

public sealed record RevitTarget(string RevitVersion, string Framework)
{
    /// <summary>
    /// The accepted pairs are 2027 or 2028 with net8.0-windows or net10.0-windows, and 2026 only
    /// with net10.0-windows. For example, 2026 with net8.0-windows is rejected.
    /// </summary>
    [JsonIgnore]
    public bool IsSupported => (RevitVersion == "2027" || RevitVersion == "2028") && (Framework == "net8.0-windows" || Framework == "net10.0-windows") ||
        RevitVersion == "2026" && Framework == "net10.0-windows";

    [JsonIgnore]
    public string Key => RevitVersion + "+" + Framework;
}

public sealed record Package(int SchemaVersion, string Version, string Origin, bool Development,
    string? RevitVersion = null, string? Framework = null, string[]? UpdateSignerThumbprints = null, string? RevitProtocol = null,
    RevitTarget[]? Targets = null, bool AllowUnsignedUpdates = false)
{
    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    [JsonIgnore]
    public IReadOnlyList<RevitTarget> SupportedTargets => SchemaVersion == 1 ? [new RevitTarget(RevitVersion!, Framework!)] : Targets ?? [];

    /// <summary>
    /// For example, schema 2 with target 2027/net8.0-windows gives
    /// directory/revit/2027/net8.0-windows.
    /// </summary>
    public string AddinDirectory(string directory, RevitTarget target) =>
        SchemaVersion == 1 ? Path.Combine(directory, "addin") : Path.Combine(directory, "revit", target.RevitVersion, target.Framework);

    /// <summary>Reads and validates the package file.</summary>
    public static Package Load(string path)
    {
        // A JSON null literal deserializes to null, and that case is reported as invalid.
        var package = JsonSerializer.Deserialize<Package>(File.ReadAllText(path), Json)
            ?? throw new InvalidOperationException("Package is invalid.");
        package.Validate();
        return package;
    }

    public void Validate()
    {
        bool schemaKnown = SchemaVersion is 1 or 2;
        if (!schemaKnown || !Regex.IsMatch(Version ?? "", @"\A[1-9][0-9]*\.[0-9]+\.[0-9]+[0-9A-Za-z.-]*\z") || !System.Version.TryParse(Version, out _) ||
            SchemaVersion == 1 && (RevitVersion != "2026" || Framework != "net10.0-windows" || Targets is not null) ||
            SchemaVersion == 2 && (RevitVersion != null || Framework != null || Targets is null || Targets.Length == 0 || Targets.Length > 5 || Targets.Distinct().Count() != Targets.Length || Targets.Any(target => target is null || !target.IsSupported)))
            throw new InvalidOperationException("Package is invalid.");
        if (!Uri.TryCreate(Origin, UriKind.Absolute, out var uri) || uri.UserInfo != "" || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "" ||
            (uri.Scheme != "https" && (!Development || uri.Scheme != "http" || !uri.IsLoopback)) ||
            (!Development && (uri.IsLoopback || uri.Host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase))))
            throw new InvalidOperationException("Package is invalid.");
        // Release packages must pin update signers unless unsigned updates are explicitly allowed;
        // allowing unsigned updates and pinning signers at once is rejected.
        if ((!Development && !AllowUnsignedUpdates && UpdateSignerThumbprints?.Length is not > 0) ||
            (AllowUnsignedUpdates && UpdateSignerThumbprints?.Length is > 0) ||
            UpdateSignerThumbprints?.Any(value => !Regex.IsMatch(value, "^[0-9A-F]{40}$")) == true)
            throw new InvalidOperationException("Package is invalid.");
        // The name must be an uppercase letter, then 2 to 62 letters or digits, then "URI", as in
        // "AbcURI".
        if (RevitProtocol != null && !Regex.IsMatch(RevitProtocol, @"^[A-Z][A-Za-z0-9]{2,62}URI$"))
            throw new InvalidOperationException("Package is invalid.");
    }
}
