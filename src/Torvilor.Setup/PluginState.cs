namespace Torvilor.Setup;

/// <summary>Describes one installed plugin file and its SHA-256 hash.</summary>
public sealed record PluginFile(string Path, string Sha256);

/// <summary>Describes the installed plugin and its last synchronization status.</summary>
public sealed record PluginState(string Root, string HostHome, string Version, PluginFile[] Files, string Status, string Message);
