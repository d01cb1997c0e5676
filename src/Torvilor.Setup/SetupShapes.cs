using System.Text.Json.Serialization;

namespace Torvilor.Setup;

/// <summary>What a release manifest must name, and the Revit assembly checked beside RevitAPIUI.</summary>
public static class MiravikAsset
{
    public const string FileName = RevitRuntime.ApiAssembly;
    public const string Product = "torvilor";
    public const string Platform = "windows-x64";
}

/// <summary>The file names of a release's layout.</summary>
public static class TorvilorLayout
{
    public const string Updater = "Updater.exe";
}

public static class PackagingProperties
{
    /// <summary>A release version, as Package.Validate accepts it.</summary>
    public const string VersionPattern = @"\A[1-9][0-9]*\.[0-9]+\.[0-9]+[0-9A-Za-z.-]*\z";
}

// The JSON-RPC shapes that PluginCommands sends to the plugin manager's settings mode.
internal sealed record RequestEnvelope<TId, TMethod, TParams>([property: JsonPropertyName("id")] TId Id, [property: JsonPropertyName("method")] TMethod Method, [property: JsonPropertyName("params")] TParams Params)
{
    [JsonPropertyName("jsonrpc")] public string JsonRpc => "2.0";
}
internal sealed record Pair<TFirst, TSecond>([property: JsonPropertyName("clientInfo")] TFirst ClientInfo, [property: JsonPropertyName("capabilities")] TSecond Capabilities);
internal sealed record KeyValue<TKey, TValue>([property: JsonPropertyName("name")] TKey Name, [property: JsonPropertyName("version")] TValue Version);
internal sealed record Flag<T>([property: JsonPropertyName("settings")] T Settings);
internal sealed record SettingsEntry<TKey, TValue, TMode>([property: JsonPropertyName("key")] TKey Key, [property: JsonPropertyName("value")] TValue Value, [property: JsonPropertyName("mode")] TMode Mode);
