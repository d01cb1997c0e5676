// STAND-IN: the assistant's plugin manager CLI, as PluginCommands drives it. It keeps its state in
// plugins.json under its home folder ($AGENT_HOME): marketplaces added from a folder holding
// .agents/plugins/marketplace.json, plugins installed from them (version from the plugin's own
// .claude-plugin/plugin.json, enabled unless config.toml turns it off), listed and removed as JSON;
// "settings --stdio" answers JSON-RPC requests and writes the settings it is given.
using System.Text.Json;
using System.Text.Json.Nodes;

var home = Environment.GetEnvironmentVariable("AGENT_HOME") ?? Environment.CurrentDirectory;
var statePath = Path.Combine(home, "plugins.json");
var state = File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath))!.AsObject() : new JsonObject { ["marketplaces"] = new JsonObject(), ["plugins"] = new JsonObject() };
var marketplaces = state["marketplaces"]!.AsObject();
var plugins = state["plugins"]!.AsObject();

try
{
    switch (args)
    {
        case ["plugin", "marketplace", "add", var root, "--json"]:
            var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(root, ".agents", "plugins", "marketplace.json")))!;
            var name = catalog["name"]!.GetValue<string>();
            marketplaces[name] = Path.GetFullPath(root);
            return Save(new JsonObject { ["name"] = name });
        case ["plugin", "add", var id, "--json"]:
            var (plugin, market) = (id.Split('@')[0], id.Split('@')[^1]);
            var marketRoot = marketplaces[market]?.GetValue<string>() ?? throw new InvalidOperationException($"unknown marketplace {market}");
            var entry = JsonNode.Parse(File.ReadAllText(Path.Combine(marketRoot, ".agents", "plugins", "marketplace.json")))!["plugins"]!.AsArray()
                .Single(p => p!["name"]!.GetValue<string>() == plugin)!;
            var source = Path.GetFullPath(Path.Combine(marketRoot, entry["source"]!["path"]!.GetValue<string>()));
            var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(source, ".claude-plugin", "plugin.json")))!;
            plugins[id] = new JsonObject { ["id"] = id, ["version"] = manifest["version"]!.GetValue<string>(), ["enabled"] = Enabled(id), ["source"] = new JsonObject { ["path"] = source } };
            return Save(plugins[id]!.DeepClone());
        case ["plugin", "list", "--marketplace", var listed, "--json"]:
            var installed = new JsonArray(plugins.Where(p => p.Key.EndsWith("@" + listed)).Select(p => p.Value!.DeepClone()).ToArray());
            return Save(new JsonObject { ["device_synced"] = installed });
        case ["plugin", "remove", var removed, "--json"]:
            if (!plugins.Remove(removed)) throw new InvalidOperationException($"{removed} is not installed");
            return Save(new JsonObject { ["id"] = removed });
        case ["settings", "--stdio"]:
            for (string? line; (line = Console.ReadLine()) is not null;)
            {
                var request = JsonNode.Parse(line)!;
                if (request["id"] is not { } requestId) continue;
                if (request["method"]!.GetValue<string>() == "settings/write")
                    File.WriteAllText(Path.Combine(home, $"settings.{request["params"]!["key"]!.GetValue<string>()}.json"), request["params"]!["value"]!.ToJsonString());
                Console.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = requestId.DeepClone(), ["result"] = new JsonObject() }.ToJsonString());
            }
            return 0;
        default:
            throw new InvalidOperationException("usage: plugin marketplace add <folder> | plugin add <id> | plugin list --marketplace <name> | plugin remove <id> (each with --json); settings --stdio");
    }
}
catch (Exception error) when (error is InvalidOperationException or IOException or JsonException or NullReferenceException)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}

int Save(JsonNode output)
{
    Directory.CreateDirectory(home);
    File.WriteAllText(statePath, state.ToJsonString());
    Console.WriteLine(output.ToJsonString());
    return 0;
}

// A plugin is enabled unless the home's config.toml sets "enabled = false" in its section.
bool Enabled(string id)
{
    var config = Path.Combine(home, "config.toml");
    if (!File.Exists(config)) return true;
    var section = false;
    foreach (var line in File.ReadLines(config).Select(l => l.Trim()))
    {
        if (line.StartsWith('[')) section = line == $"[plugins.\"{id}\"]";
        else if (section && line.Replace(" ", "") == "enabled=false") return false;
    }
    return true;
}
