using System.Text.Json;

namespace Torvilor.Setup;

/// <summary>Determines the target framework from the runtime configuration files.</summary>
public static class RevitRuntime
{
    /// <summary>The Revit years that RevitTarget.IsSupported accepts.</summary>
    public static readonly string[] Versions = ["2026", "2027", "2028"];
    public const string ApiAssembly = "RevitAPI.dll";
    public const string UiAssembly = "RevitAPIUI.dll";

    /// <summary>Read from the first runtimeconfig file that exists.</summary>
    public static string Read(string directory)
    {
        // Order is priority: the first existing file wins and later ones are not read.
        foreach (var name in new[] { "RevitAPI.runtimeconfig.json", "Torvilor.Mcp.runtimeconfig.json", "RevitAPI.runtimeconfig.dev.json" })
        {
            var path = Path.Combine(directory, name);
            if (!File.Exists(path)) continue;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // A "tfm" of "net10.0" yields "net10.0-windows".
            return document.RootElement.GetProperty("runtimeOptions").GetProperty("tfm").GetString() + "-windows";
        }
        throw new InvalidOperationException("Revit API DLLs are not current.");
    }
}
