/*
 * Starts a Model Context Protocol server on standard input and output. Before that it validates
 * the arguments, creates a PlatformClient for an origin read from an environment variable, and
 * picks a credential store and device identifier. Preview mode needs a loopback origin and uses an
 * in-memory store with a fresh identifier on each run. Otherwise only Windows is supported, with a
 * protected store and a persisted identifier. TorvilorException failures print their code and
 * message and exit with 1.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Torvilor.Desktop;
using Torvilor.Bridge;

using ModelContextProtocol.Protocol;

using App.Strings;

namespace Launcher;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        // When this argument is present, the method writes to standard error and exits with 0,
        // before any other argument is checked or any network object is created.
        if (args.Contains(StringTable.GetCachedString10())) { Console.Error.WriteLine(StringTable.GetCachedString11()); return 0; }
        // Every argument must equal the preview argument, so an unknown or extra argument stops
        // startup with a TorvilorException.
        if (args.Any(static arg => arg != StringTable.GetCachedString17())) throw new TorvilorException(StringTable.GetCachedString12(), StringTable.GetCachedString13());
        try
        {
            // Redirects are not followed and each request times out after 15 seconds. Buffered
            // response bodies are capped at 4 * 1024 * 1024 = 4,194,304 bytes.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            var http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(15);
            http.MaxResponseContentBufferSize = 4 * 1024 * 1024;
            using (http)
            {
                var platform = new PlatformClient(http, Environment.GetEnvironmentVariable(StringTable.GetCachedString14()) ?? throw new TorvilorException(StringTable.GetCachedString15(), StringTable.GetCachedString16()));
                var trustedInsecurePreview = args.Contains(StringTable.GetCachedString17());
                // Preview mode is refused unless the platform origin is a loopback address.
                if (trustedInsecurePreview && !platform.Origin.IsLoopback) throw new TorvilorException(StringTable.GetCachedString18(), StringTable.GetCachedString19());
                var directory = Installation.DirectoryFor(platform.Origin);
                ICredentialStore store; Guid identifier;
                if (trustedInsecurePreview)
                {
                    store = new MemoryCredentialStore();
                    identifier = Guid.NewGuid();
                }
                else if (OperatingSystem.IsWindows())
                {
                    store = new WindowsCredentialStore(directory, platform.Origin);
                    identifier = Installation.LoadOrCreate(directory);
                }
                else throw new TorvilorException(StringTable.GetCachedString20(), StringTable.GetCachedString21());
                var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = [], DisableDefaults = true });
                builder.Logging.ClearProviders();
                // Every log level goes to standard error, which keeps standard output free for the
                // stdio transport's protocol messages; only Warning and above are emitted.
                builder.Logging.AddConsole(static options => options.LogToStandardErrorThreshold = LogLevel.Trace);
                builder.Logging.SetMinimumLevel(LogLevel.Warning);
                builder.Services.AddSingleton(new DeviceSession(platform, store, identifier));
                builder.Services.AddSingleton(new RevitConnection(RevitConnection.DefaultSessionDirectory));
                builder.Services.AddMcpServer(static options =>
                {
                    options.ServerInfo = new() { Name = StringTable.GetCachedString25(), Title = StringTable.GetCachedString26(), Version = StringTable.GetCachedString27() };
                    options.ServerInstructions = StringTable.GetCachedString28();
                }).WithStdioServerTransport().WithTools<TorvilorTools>();
                // Runs until the host stops; the HttpClient, and with it the handler, is disposed
                // only after that.
                await builder.Build().RunAsync();
            }
        }
        catch (TorvilorException exception)
        {
            Console.Error.WriteLine(StringTable.GetCachedString22() + exception.Code + StringTable.GetCachedString23() + exception.Message);
            return 1;
        }
        catch (Exception)
        {
            Console.Error.WriteLine(StringTable.GetCachedString24());
            return 1;
        }
        return 0;
    }
}
