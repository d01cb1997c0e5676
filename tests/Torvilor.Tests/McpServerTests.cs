/*
 * Runs the built Torvilor.Mcp.dll as a child process under dotnet and talks to it over redirected
 * standard streams. One test checks exit codes for help and for an unknown argument. The other
 * speaks line-delimited JSON-RPC: initialize, the initialized notification, tools/list and
 * tools/call, matching each reply to its request by id.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torvilor.Tests;

public class McpServerTests
{
    static Process Start(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Torvilor.Mcp.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // Overrides the catalog origin in the child's environment with a loopback address.
        start.Environment["TORVILOR_CATALOG_ORIGIN"] = "http://127.0.0.1:9";
        return Process.Start(start)!;
    }

    [Fact]
    public void HelpExitsAndUnknownArgumentsAreRefused()
    {
        using var help = Start("--help");
        // Waits at most 30 seconds, and a server that never exits fails the assertion.
        Assert.True(help.WaitForExit(30_000));
        Assert.Equal(0, help.ExitCode);
        using var unknown = Start("--verbose");
        Assert.True(unknown.WaitForExit(30_000));
        Assert.NotEqual(0, unknown.ExitCode);
    }

    [Fact]
    public async Task TheToolIsListedAndRefusesWithoutALicence()
    {
        using var server = Start("--trusted-insecure-preview");
        // Standard error is drained in the background, so the child cannot stall on a full error
        // pipe.
        _ = server.StandardError.ReadToEndAsync();
        // Writes one request line, then reads lines until one carries the same id, skipping any
        // other messages. Each read is limited to 30 seconds by WaitAsync, which throws
        // TimeoutException.
        async Task<JsonNode> Call(int id, string method, object parameters)
        {
            await server.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }));
            while (true)
            {
                var reply = JsonNode.Parse((await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)))!)!;
                if (reply["id"]?.GetValue<int>() == id) return reply["result"]!;
            }
        }
        try
        {
            await Call(1, "initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } });
            // A notification has no id, so no reply is awaited for it.
            await server.StandardInput.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            var tool = (await Call(2, "tools/list", new { }))["tools"]!.AsArray().Single(t => t!["name"]!.GetValue<string>() == "execute_revit_code")!;
            // Exactly code and requestId are required, in that order, while sessionId is listed as
            // an optional property.
            Assert.Equal(["code", "requestId"], tool["inputSchema"]!["required"]!.AsArray().Select(p => p!.GetValue<string>()));
            Assert.NotNull(tool["inputSchema"]!["properties"]!["sessionId"]);
            // With no licence in place, the call returns a tool result flagged isError whose text
            // contains missing_license, rather than a JSON-RPC error.
            var call = await Call(3, "tools/call", new { name = "execute_revit_code", arguments = new { code = "return 6 * 7;", requestId = Guid.NewGuid() } });
            Assert.True(call["isError"]!.GetValue<bool>());
            Assert.Contains("missing_license", call["content"]![0]!["text"]!.GetValue<string>());
        }
        finally { server.Kill(); }
    }
}
