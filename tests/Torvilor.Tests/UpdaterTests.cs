/*
 * Runs Updater.exe under mono as a child process, with HOME, XDG_DATA_HOME, XDG_CONFIG_HOME and
 * AGENT_HOME pointed into a fresh temporary folder, so config, the Revit add-in folder and state
 * all land there. Start builds every child process and Updater waits for its exit code. Lab
 * supplies the paths and builds release folders, and ReleaseServer records each path requested of
 * it.
 */
using System.Diagnostics;
using System.Text.Json;
using Torvilor.Setup;

namespace Torvilor.Tests;

/// <summary>Updater.exe under mono, in a home folder of its own.</summary>
public class UpdaterTests
{
    /// <summary>
    /// Climbs five levels from the test output folder to the repository root, then into the Updater
    /// build for the same configuration. For example, .../tests/Torvilor.Tests/bin/Debug/net8.0/
    /// gives src/Updater/bin/Debug/net48.
    /// </summary>
    static readonly string Bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/Updater/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48"));
    /// <summary>
    /// Each test instance gets its own temporary home, so tests share no files.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    readonly Lab lab;

    public UpdaterTests() => lab = new Lab(Path.Combine(home, ".agent", "config.toml"), Path.Combine(home, ".config", "Autodesk", "Revit", "Addins", "2026"), Path.Combine(home, ".local", "share", "Torvilor", "state", "torvilor-bak.json"));

    Process Start(string command, params string[] arguments)
    {
        var start = new ProcessStartInfo(command) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["HOME"] = home;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        start.Environment["AGENT_HOME"] = Path.Combine(home, ".agent");
        // Lets mono resolve assemblies that sit beside Updater.exe.
        start.Environment["MONO_PATH"] = Bin;
        var process = Process.Start(start)!;
        // Both pipes are drained in the background so a chatty child cannot block on a full pipe.
        _ = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        return process;
    }

    int Updater(params string[] arguments)
    {
        using var process = Start("mono", [Path.Combine(Bin, "Updater.exe"), .. arguments]);
        // The test fails if the updater has not exited within 60 seconds.
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }

    string StatusFile => Path.Combine(home, ".local", "share", "Torvilor", "Updater", "work", "update-status.json");

    [Fact]
    public void TheWindowStaysUpUntilItIsClosed()
    {
        // xvfb-run -a gives the window a virtual display on a free server number.
        using var window = Start("xvfb-run", "-a", "mono", Path.Combine(Bin, "Updater.exe"));
        // Passes only if the window is still running after 10 seconds.
        Assert.False(window.WaitForExit(10_000));
        // Kills the whole tree, including xvfb and mono.
        window.Kill(true);
    }

    [Fact]
    public void VerifyChecksTheReleaseProtocol()
    {
        var result = Path.Combine(home, "result.txt");
        var release = lab.Release(Lab.Package());
        Assert.Equal(0, Updater("verify", "--package", Path.Combine(release, "torvilor.torvilor-package.json"), "--result", result));
        Assert.Equal("verified", File.ReadAllText(result));
        // A release built with a different URI must make verify exit with 1 and name the protocol
        // in its result.
        var foreign = lab.Release(Lab.Package("1.0.0.2"), "OtherURI");
        Assert.Equal(1, Updater("verify", "--package", Path.Combine(foreign, "torvilor.torvilor-package.json"), "--result", result));
        Assert.Contains("protocol", File.ReadAllText(result));
    }

    [Fact]
    public async Task UpdateRecordsUpToDateAndLaunchInstallerStartsTheInstalledCopy()
    {
        using var server = new ReleaseServer();
        var package = Lab.Package(origin: server.Origin);
        var release = lab.Release(package);
        File.Copy(Path.Combine(Bin, "Updater.exe"), Path.Combine(release, "Updater.exe"));
        // Installs the registration and plugin payload so the updater finds an installed copy.
        FileTransaction.Apply(new Registration(lab.Paths).PlanInstall(package, release).Concat(PluginPayload.PlanInstall(lab.Paths, package, release)));
        string[] install = ["--root", lab.Paths.Root, "--config", lab.Paths.Config, "--package", Path.Combine(release, "torvilor.torvilor-package.json")];

        Assert.Equal(0, Updater(["update", .. install]));
        var status = JsonSerializer.Deserialize<UpdateStatus>(File.ReadAllText(StatusFile), Package.Json)!;
        Assert.Equal(("up_to_date", Lab.Version), (status.State, status.Version));
        Assert.Contains("releases/latest?revit=2026", Assert.Single(server.Paths));

        File.Delete(StatusFile);
        Assert.Equal(0, Updater(["launch-installer", .. install]));
        Assert.Single(Directory.GetFiles(Path.Combine(home, ".local", "share", "Torvilor", "Updater", "work", "launch"), "Updater.exe", SearchOption.AllDirectories));
        // The launched copy writes the status file on its own; polling allows up to 300 × 100 ms,
        // or 30 seconds.
        for (var i = 0; i < 300 && !File.Exists(StatusFile); i++) await Task.Delay(100);
        Assert.Equal(2, server.Paths.Count);
    }
}
