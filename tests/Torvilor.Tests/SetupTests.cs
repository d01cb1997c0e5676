/*
 * Tests the setup side against temporary Lab installs: package validation, add-in manifest
 * registration planned and applied through FileTransaction, the plugin payload and its sync
 * through the agent executable, the upgrade rules, Revit discovery from assembly files, and update
 * checks against ReleaseServer. ReleaseServer listens on a free loopback port and gives every
 * request the same status and body, which the tests change between calls through Answer.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torvilor.Setup;

namespace Torvilor.Tests;

public class SetupTests
{
    /// <summary>
    /// The agent executable from the test output, with .exe only on Windows.
    /// </summary>
    static string Cli => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "agent.exe" : "agent");

    [Fact]
    public void PackagesAreValidatedBeforeUse()
    {
        Lab.Package().Validate();
        // Each variant changes one thing from the valid package: a pre-release version, a
        // plain-http non-loopback origin, a net8.0 target, non-development with an https origin,
        // and a different protocol. Every variant must throw InvalidOperationException, and
        // package.ToString() names the one that did not.
        foreach (var package in new[] { Lab.Package("1.0.0-beta"), Lab.Package(origin: "http://licence.example/"), Lab.Package() with { Targets = [new("2026", "net8.0-windows")] },
                     Lab.Package() with { Development = false, Origin = "https://torvilor.example/" }, Lab.Package() with { RevitProtocol = "RvURI" } })
            Assert.True(Record.Exception(package.Validate) is InvalidOperationException, package.ToString());
    }

    [Fact]
    public void InstallWritesTheManifestAndUninstallRestoresTheOriginalBytes()
    {
        var lab = new Lab();
        var registration = new Registration(lab.Paths);
        var directory = lab.Release(Lab.Package());
        // A development manifest already present with the same AddinId. Its exact bytes are
        // captured so uninstall can be checked against them.
        Lab.Write(lab.Paths.DevelopmentManifest, $"<RevitAddIn><AddIn><AddInId>{Registration.AddinId}</AddInId></AddIn></RevitAddIn>");
        var original = File.ReadAllBytes(lab.Paths.DevelopmentManifest);
        FileTransaction.Apply(registration.PlanInstall(Lab.Package(), directory));
        Assert.Contains("Torvilor.Extensibility.Command", File.ReadAllText(lab.Paths.Manifest));
        Assert.True(registration.IsConfigured());
        FileTransaction.Apply(registration.PlanInstall(Lab.Package("1.0.0.2"), lab.Release(Lab.Package("1.0.0.2"))));
        // After a second install, the first state entry still holds the original development
        // manifest bytes, not ones written by the earlier install.
        Assert.Equal(original, registration.CurrentState().Entries[0].PreviousDevelopmentManifest);
        Assert.Throws<InvalidOperationException>(() => registration.PlanInstall(Lab.Package(), directory));
        FileTransaction.Apply(registration.PlanUninstall());
        Assert.Equal(original, File.ReadAllBytes(lab.Paths.DevelopmentManifest));
        Assert.False(File.Exists(lab.Paths.Manifest) || File.Exists(lab.Paths.State));
    }

    [Fact]
    public void RegistrationRefusesManifestsItDoesNotOwn()
    {
        var lab = new Lab();
        var registration = new Registration(lab.Paths);
        var directory = lab.Release(Lab.Package());
        // A foreign .addin file that carries the same AddinId blocks install planning.
        Lab.Write(Path.Combine(lab.Paths.Addins, "Other.addin"), $"<RevitAddIn><AddIn><AddInId>{Registration.AddinId}</AddInId></AddIn></RevitAddIn>");
        Assert.Throws<InvalidOperationException>(() => registration.PlanInstall(Lab.Package(), directory));
        File.Delete(Path.Combine(lab.Paths.Addins, "Other.addin"));
        FileTransaction.Apply(registration.PlanInstall(Lab.Package(), directory));
        // A single appended space makes the manifest count as not configured, and both uninstall
        // and install planning then refuse.
        File.AppendAllText(lab.Paths.Manifest, " ");
        Assert.False(registration.IsConfigured());
        Assert.Throws<InvalidOperationException>(registration.PlanUninstall);
        Assert.Throws<InvalidOperationException>(() => registration.PlanInstall(Lab.Package(), directory));
    }

    [Fact]
    public void ATransactionRestoresWhatItWroteWhenAFileChangedUnderneath()
    {
        var lab = new Lab();
        string first = Path.Combine(lab.Folder, "a.txt"), second = Path.Combine(lab.Folder, "b.txt");
        File.WriteAllText(second, "theirs");
        // b.txt already holds other text when the transaction is applied. The test expects an
        // IOException, a.txt removed again, and b.txt untouched.
        Assert.Throws<IOException>(() => FileTransaction.Apply([new(first, null, [1]), new(second, null, [2])]));
        Assert.False(File.Exists(first));
        Assert.Equal("theirs", File.ReadAllText(second));
    }

    [Fact]
    public void ThePluginPayloadIsOwnedFileByFile()
    {
        var lab = new Lab();
        FileTransaction.Apply(PluginPayload.PlanInstall(lab.Paths, Lab.Package(), lab.Release(Lab.Package())));
        var state = PluginPayload.ReadState(lab.Paths)!;
        Assert.Contains(state.Files, file => file.Path.EndsWith(".mcp.json"));
        // The release's plugin.json contains no "build.1", so the installed copy is written by the
        // payload install itself.
        Assert.Contains("build.1", File.ReadAllText(Path.Combine(PluginPayload.SourceRoot(lab.Paths), "plugins", "torvilor", ".claude-plugin", "plugin.json")));
        PluginPayload.CheckOwnedFiles(lab.Paths);
        var stranger = Path.Combine(PluginPayload.SourceRoot(lab.Paths), "stranger.txt");
        File.WriteAllText(stranger, "");
        // A file under the source root that the state does not list makes the ownership check
        // fail.
        Assert.Throws<InvalidOperationException>(() => PluginPayload.CheckOwnedFiles(lab.Paths));
        File.Delete(stranger);
        File.AppendAllText(state.Files[0].Path, " ");
        // An owned file whose content changed blocks planning its removal.
        Assert.Throws<InvalidOperationException>(() => PluginPayload.PlanRemove(lab.Paths));

        var crowded = new Lab();
        var release = crowded.Release(Lab.Package());
        // Adding 96 more skill files to a release makes payload install planning throw.
        for (var i = 0; i < 96; i++) Lab.Write(Path.Combine(release, "plugin", "skills", $"skill{i}.md"), "");
        Assert.Throws<InvalidOperationException>(() => PluginPayload.PlanInstall(crowded.Paths, Lab.Package(), release));
    }

    [Fact]
    public void PluginClientSyncsAndRemovesThroughThePluginManager()
    {
        var lab = new Lab();
        FileTransaction.Apply(PluginPayload.PlanInstall(lab.Paths, Lab.Package(), lab.Release(Lab.Package())));
        var client = new PluginClient(lab.Paths, new PluginCommands(Cli));
        client.Sync();
        Assert.Null(client.LastError);
        Assert.Equal("device_synced", PluginPayload.ReadState(lab.Paths)!.Status);
        // After Sync, the host's plugins.json under HostHome names the installed build.
        Assert.Contains("build.1", File.ReadAllText(Path.Combine(PluginPayload.HostHome(lab.Paths), "plugins.json")));
        var removed = false;
        // Remove runs the given callback, clears the payload state, and drops the torvilor@ entry
        // from plugins.json.
        client.Remove(() => removed = true);
        Assert.True(removed);
        Assert.Null(PluginPayload.ReadState(lab.Paths));
        Assert.DoesNotContain("torvilor@", File.ReadAllText(Path.Combine(PluginPayload.HostHome(lab.Paths), "plugins.json")));
    }

    [Fact]
    public void SyncRecordsWhyThePluginIsNotActive()
    {
        var lab = new Lab();
        FileTransaction.Apply(PluginPayload.PlanInstall(lab.Paths, Lab.Package(), lab.Release(Lab.Package())));
        // Without plugin commands, Sync records plugin_unsynced instead of throwing.
        new PluginClient(lab.Paths, null).Sync();
        Assert.Equal("plugin_unsynced", PluginPayload.ReadState(lab.Paths)!.Status);
        // A config that registers the local marketplace but sets enabled = false leads Sync to
        // record plugin_disabled.
        Lab.Write(lab.Paths.Config, $"[marketplaces.torvilor-revit]\ntype = \"local\"\nsource = '{PluginPayload.SourceRoot(lab.Paths)}'\n[plugins.\"torvilor@torvilor-revit\"]\nenabled = false\n");
        new PluginClient(lab.Paths, new PluginCommands(Cli)).Sync();
        Assert.Equal("plugin_disabled", PluginPayload.ReadState(lab.Paths)!.Status);
        // A config with an mcp_servers.torvilor entry makes Sync throw.
        Lab.Write(lab.Paths.Config, "[mcp_servers.torvilor]\ncommand = 'x'\n");
        Assert.Throws<InvalidOperationException>(() => new PluginClient(lab.Paths, null).Sync());
    }

    [Fact]
    public void UpgradePolicyChecksThePayloadAndEveryInstalledRelease()
    {
        var lab = new Lab();
        var directory = lab.Release(Lab.Package());
        UpgradePolicy.VerifyPayload(Lab.Package(), directory);
        // The package's protocol must match the constant compiled into the release's Core.dll, and
        // OtherURI does not.
        Assert.Throws<InvalidOperationException>(() => UpgradePolicy.VerifyPayload(Lab.Package() with { RevitProtocol = "OtherURI" }, directory));
        var state = new SetupState(lab.Paths.Root, lab.Paths.Config, Lab.Version, []);
        // The last argument is true in both calls. A newer version is allowed, while the version
        // already recorded in state is not.
        Assert.True(UpgradePolicy.CanInstallWhileRunning(Lab.Package("1.0.0.2"), state, lab.Paths.Root, true));
        Assert.False(UpgradePolicy.CanInstallWhileRunning(Lab.Package(), state, lab.Paths.Root, true));
        lab.Release(Lab.Package("1.0.0.2"), "OtherURI");
        Assert.Throws<InvalidOperationException>(() => UpgradePolicy.CanInstallWhileRunning(Lab.Package("1.0.0.3"), state, lab.Paths.Root, true));
    }

    [Fact]
    public void DiscoveryResolvesARevitFolderFromItsAssemblies()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // A folder without the API assemblies yields no installation.
        Assert.Empty(RevitDiscovery.Find([new("2026", folder)]));
        foreach (var assembly in new[] { typeof(Autodesk.Revit.DB.Document).Assembly, typeof(Autodesk.Revit.UI.UIApplication).Assembly })
            File.Copy(assembly.Location, Path.Combine(folder, Path.GetFileName(assembly.Location)));
        Lab.Write(Path.Combine(folder, "RevitAPI.runtimeconfig.json"), "{\"runtimeOptions\":{\"tfm\":\"net10.0\",\"framework\":{\"name\":\"Microsoft.NETCore.App\",\"version\":\"10.0.0\"}}}");
        // The folder is listed twice but found once. Its runtimeconfig naming net10.0 resolves to
        // the net10.0-windows target.
        var found = Assert.Single(RevitDiscovery.Find([new("2026", folder), new("2026", folder)]));
        Assert.Equal(Lab.Target, found.Target);
        RevitDiscovery.RequireSupported(Lab.Package(), [found]);
        // The same folder listed as version 2027 throws instead of being skipped.
        Assert.Throws<InvalidOperationException>(() => RevitDiscovery.Find([new("2027", folder)]));
    }

    [Fact]
    public async Task UpdatesAreCheckedDownloadedAndVerifiedAgainstTheirManifest()
    {
        var body = Encoding.UTF8.GetBytes("setup program");
        // The manifest's Sha256 is the lower-case hex SHA-256 of the body that downloads must
        // match.
        var sha = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        using var server = new ReleaseServer();
        var package = Lab.Package(origin: server.Origin);
        var manifest = new UpdateManifest(1, "torvilor", "windows-x64", "1.0.0.2", server.Origin, true, "2026", "net10.0-windows", "p/0123456789ab/Torvilor-Setup.exe", sha, body.Length, Lab.Protocol);
        var client = new UpdateClient(new HttpClient(), package);
        server.Answer = (HttpStatusCode.NoContent, []);
        // A 204 reply means there is no update, so the check returns null.
        Assert.Null(await client.CheckAsync(default));
        server.Answer = (HttpStatusCode.OK, JsonSerializer.SerializeToUtf8Bytes(manifest, Package.Json));
        Assert.Equal("1.0.0.2", (await client.CheckAsync(default))!.Version);
        // The check's query carries the package's Revit version and framework.
        Assert.Contains("revit=2026&framework=net10.0-windows", server.Paths[^1]);
        Assert.Throws<InvalidOperationException>(() => (manifest with { Platform = "linux" }).ValidateFor(package));
        // A manifest for the version already installed validates as false rather than throwing.
        Assert.False((manifest with { Version = Lab.Version }).ValidateFor(package));
        server.Answer = (HttpStatusCode.OK, body);
        var downloaded = await client.DownloadAsync(manifest, Directory.CreateTempSubdirectory().FullName, default);
        Assert.Equal(body, File.ReadAllBytes(downloaded));
        // A body that differs from the one hashed in the manifest makes the download throw.
        server.Answer = (HttpStatusCode.OK, Encoding.UTF8.GetBytes("setup programme"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadAsync(manifest, Directory.CreateTempSubdirectory().FullName, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateClient.VerifyFileAsync(downloaded, manifest with { Sha256 = new string('0', 64) }, default));
    }
}

/// <summary>A release server on 127.0.0.1 that gives every request the same answer.</summary>
sealed class ReleaseServer : IDisposable
{
    readonly HttpListener listener = new();
    public readonly string Origin;
    public readonly List<string> Paths = [];
    public (HttpStatusCode Status, byte[] Body) Answer = (HttpStatusCode.NoContent, []);

    public ReleaseServer()
    {
        // Binding port 0 lets the system choose a free port. The probe is then stopped so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Origin = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Origin);
        listener.Start();
        // Answer is read for each request, so a test's reassignment applies to the next call.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                Paths.Add(context.Request.Url!.PathAndQuery);
                context.Response.StatusCode = (int)Answer.Status;
                context.Response.OutputStream.Write(Answer.Body);
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing the listener stops it listening, which ends the serving loop.
    /// </summary>
    public void Dispose() => listener.Close();
}
