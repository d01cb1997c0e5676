/*
 * Builds a throwaway installation in a fresh temporary folder. It provides SetupPaths that point
 * inside that folder, and a release directory with the layout a package ships: a serialized
 * package file, a Torvilor.Core.dll compiled on the fly that carries a protocol constant, the test
 * run's own Torvilor.Extensibility.dll, and a small plugin tree. Setup tests plan and apply
 * changes against these paths.
 */
using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Torvilor.Setup;

namespace Torvilor.Tests;

/// <summary>A temporary install: setup paths, and a release laid out as a package ships it.</summary>
sealed class Lab
{
    public const string Version = "1.0.0.1";
    public const string Protocol = "TorvilorURI";
    public static readonly RevitTarget Target = new("2026", "net10.0-windows");
    /// <summary>
    /// Every Lab gets its own new temporary directory, so tests do not share files. Nothing here
    /// deletes it.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    public readonly SetupPaths Paths;

    public Lab() : this(null, null, null) { }

    /// <summary>
    /// Any null argument falls back to a path under Folder. The four values go to SetupPaths as
    /// root, config file, add-in folder and state file, in that order.
    /// </summary>
    public Lab(string? config, string? addins, string? state) => Paths = new(Path.Combine(Folder, "root"), config ?? Path.Combine(Folder, "home", "config.toml"), addins ?? Path.Combine(Folder, "Addins", "2026"), state ?? Path.Combine(Folder, "state", "torvilor-bak.json"));

    /// <summary>
    /// The default package targets only Lab.Target and names Protocol. Tests override the version
    /// or the origin to build the variants they need.
    /// </summary>
    public static Package Package(string version = Version, string origin = "http://127.0.0.1:1/") => new(2, version, origin, true, Targets: [Target], RevitProtocol: Protocol);

    /// <summary>
    /// Lays the release out under root/releases/&lt;version&gt; and returns that directory. A
    /// different protocol argument produces a release whose Core.dll constant no longer matches the
    /// package, which the upgrade tests use.
    /// </summary>
    public string Release(Package package, string? protocol = null)
    {
        var directory = Path.Combine(Paths.Root, "releases", package.Version);
        Write(Path.Combine(directory, "torvilor.torvilor-package.json"), JsonSerializer.Serialize(package, Setup.Package.Json));
        // The compiled Core.dll goes into two places: the runtime folder and the add-in directory
        // that the package derives for Lab.Target.
        foreach (var library in new[] { Path.Combine(directory, "runtime"), package.AddinDirectory(directory, Target) })
            Write(Path.Combine(library, "Torvilor.Core.dll"), Compile($"namespace Autodesk.Revit.Attributes {{ public static class RevitRuntimeProtocol {{ public const string Protocol = \"{protocol ?? Protocol}\"; }} }}"));
        File.Copy(typeof(Extensibility.Command).Assembly.Location, Path.Combine(package.AddinDirectory(directory, Target), "Torvilor.Extensibility.dll"));
        Write(Path.Combine(directory, "plugin", ".claude-plugin", "plugin.json"), "{\"name\":\"torvilor\",\"skills\":\"./skills/\",\"mcpServers\":\"./.mcp.json\"}");
        Write(Path.Combine(directory, "plugin", "skills", "revit.md"), "Run C# in Revit.");
        Write(Path.Combine(directory, "plugin", "README.md"), "Torvilor");
        return directory;
    }

    /// <summary>
    /// Creates the parent directory first. A byte array is written raw, and any other content is
    /// cast to string, so content of any other type throws InvalidCastException.
    /// </summary>
    public static void Write(string path, object content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (content is byte[] bytes) File.WriteAllBytes(path, bytes); else File.WriteAllText(path, (string)content);
    }

    static byte[] Compile(string source)
    {
        using var output = new MemoryStream();
        // Compiles the source in memory against the core library alone, producing an assembly
        // named Torvilor.Core.
        CSharpCompilation.Create("Torvilor.Core", [CSharpSyntaxTree.ParseText(source)], [MetadataReference.CreateFromFile(typeof(object).Assembly.Location)], new(OutputKind.DynamicallyLinkedLibrary)).Emit(output);
        return output.ToArray();
    }
}
