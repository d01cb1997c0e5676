/*
 * Keeps a per-user working folder under local application data, records update progress there as a
 * JSON status file that ReadStatus returns, and starts setup programs. RunUpdateAsync holds an
 * exclusive lock file for its whole run, checks that the given package is the registered and
 * configured one, syncs plugins, fetches a newer manifest, downloads and signature-checks it,
 * confirms the release did not change meanwhile, and runs the staged installer only when nothing
 * blocks it. Most outcomes are written through WriteStatus, and an exception is logged and
 * reported as exit code 1. LaunchInstaller separately copies the installed setup program into a
 * folder keyed by version and content hash, then starts it.
 */
namespace Updater
{
internal static class UpdateService
{
    /// <summary>
    /// Recomputed on every access from the local application data folder plus three fixed segments;
    /// the other paths here are built under it.
    /// </summary>
    internal static string LocalRoot
    {
        get => System.IO.Path.Combine(System.Environment.GetFolderPath(
                              System.Environment.SpecialFolder.LocalApplicationData),
                              Resources.Labels.B(), Resources.Labels.aL(), Resources.Labels.b());
    }
    /// <summary>
    /// Status file read by ReadStatus and replaced by WriteStatus.
    /// </summary>
    private static string StatusPath
    {
        get => System.IO.Path.Combine(LocalRoot, Resources.Labels.al());
    }

    // No file, or one that is not valid JSON, is no status rather than a failure.
    public static Torvilor.Setup.UpdateStatus ReadStatus()
    {
        try
        {
            return System.IO.File.Exists(StatusPath)
                ? System.Text.Json.JsonSerializer.Deserialize<Torvilor.Setup.UpdateStatus>(
                      System.IO.File.ReadAllText(StatusPath), Torvilor.Setup.Package.Json)
                : null;
        }
        catch (System.Exception caught) when (caught is System.IO.IOException
                                               or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates LocalRoot first, since the status path lies under it and may not exist on a first
    /// run. The current bytes, or whatever Read yields for a missing file, go to FileTransaction
    /// with the new ones. Each call stamps the local time, and version stays null unless given.
    /// </summary>
    private static void WriteStatus(string state, string status, string version = null)
    {
        System.IO.Directory.CreateDirectory(LocalRoot);
        byte[] before = Torvilor.Setup.FileTransaction.Read(StatusPath);
        Torvilor.Setup.FileTransaction.Apply(new[]
        {
            new Torvilor.Setup.FileChange(StatusPath, before,
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                    new Torvilor.Setup.UpdateStatus(System.DateTimeOffset.Now, state, status, version),
                    Torvilor.Setup.Package.Json))
        }, null, null);
    }

    // Runs the installed setup program from a copy under the local folder,
    // named by its version and content hash.
    public static void LaunchInstaller(Torvilor.Setup.Package package, Torvilor.Setup.SetupPaths paths)
    {
        // Refuses to run unless there is a registered state and the registration reports itself
        // configured.
        var registration = new Torvilor.Setup.Registration(paths);
        Torvilor.Setup.SetupState? state = registration.CurrentState();
        if (state == null || !registration.IsConfigured())
        {
            throw new System.InvalidOperationException(Resources.Labels.aM());
        }
        package = Torvilor.Setup.Package.Load(System.IO.Path.Combine(
            paths.Root, Resources.Labels.V(), state.Version, Resources.Labels.U()));
        // The package was just reloaded from the registered version's folder, so this version is
        // the registered one and not the caller's.
        string installed = System.IO.Path.Combine(paths.Root, Resources.Labels.V(),
            package.Version, Resources.Labels.am());
        if (!System.IO.File.Exists(installed))
        {
            throw new System.InvalidOperationException(Resources.Labels.aN());
        }
        using (var file = System.IO.File.OpenRead(installed))
        {
            // SHA-256 yields 32 bytes, so the digest is 64 lowercase hex characters. A changed
            // setup program of the same version therefore gets a new folder instead of overwriting
            // an existing copy.
            string digest = System.Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(file)).ToLowerInvariant();
            string copyDirectory = System.IO.Path.Combine(LocalRoot, Resources.Labels.an(),
                package.Version + Resources.Labels.aO() + digest);
            System.IO.Directory.CreateDirectory(copyDirectory);
            string local = System.IO.Path.Combine(copyDirectory, Resources.Labels.am());
            // A copy already at this path is reused without being hashed again, on the strength of
            // its folder name.
            if (!System.IO.File.Exists(local))
            {
                System.IO.File.Copy(installed, local);
            }

            // Runs from the copy's folder with no shell and no window, so the installed file
            // itself is not the one executing.
            var start = new System.Diagnostics.ProcessStartInfo(local)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = copyDirectory
            };
            // ArgumentList passes each entry as its own argument, so root, config and package
            // paths containing spaces need no manual quoting.
            foreach (string argument in new[]
                     {
                         Resources.Labels.x(),
                         Resources.Labels.r(),
                         paths.Root,
                         Resources.Labels.s(),
                         paths.Config,
                         Resources.Labels.R(),
                         System.IO.Path.Combine(paths.Root, Resources.Labels.V(), package.Version, Resources.Labels.U())
                     })
            {
                start.ArgumentList.Add(argument);
            }

            using System.Diagnostics.Process? process =
                System.Diagnostics.Process.Start(start);
            // Process.Start gives null when no new process was started; the method then returns
            // quietly. It never waits for the started process.
            if (process == null)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Returns 1 only from the catch block; every other path, including a skipped run, returns 0.
    /// </summary>
    public static async System.Threading.Tasks.Task<int> RunUpdateAsync(Torvilor.Setup.Package package,
                                          Torvilor.Setup.SetupPaths paths)
    {
        System.IO.Directory.CreateDirectory(LocalRoot);
        System.IO.FileStream guard;
        try
        {
            // FileShare.None makes this file a lock: a second concurrent run gets an IOException
            // and exits with 0 without writing a status.
            guard = new System.IO.FileStream(
                System.IO.Path.Combine(LocalRoot, Resources.Labels.bs()), System.IO.FileMode.OpenOrCreate,
                System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
        }
        catch (System.IO.IOException)
        {
            return 0;
        }

        // Disposing guard at the end releases the lock. The 12-minute token bounds checks,
        // download and verification, while the client's 10-minute timeout applies per request;
        // redirects are not followed.
        using (guard)
        using (var timeout = new System.Threading.CancellationTokenSource(
                   System.TimeSpan.FromMinutes(12)))
        using (var client = new System.Net.Http.HttpClient(
                   new System.Net.Http.HttpClientHandler
                   {
                       AllowAutoRedirect = false
                   })
               {
                   Timeout = System.TimeSpan.FromMinutes(10)
               })
        {
            try
            {
                // Stops when the running package is not the registered, configured version.
                if (!IsInstalled(package, paths))
                {
                    return 0;
                }
                SetupProgram.EnsureInstalled(package, paths);
                // A second exclusive lock, beside the state path, is held only while plugins sync.
                using (new System.IO.FileStream(
                           paths.State + Resources.Labels.c(),
                           System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite,
                           System.IO.FileShare.None))
                {
                    Torvilor.Setup.PluginClient.ForCurrentUser(paths).Sync();
                }

                var updates = new Torvilor.Setup.UpdateClient(client, package);
                Torvilor.Setup.UpdateManifest? manifest =
                    await updates.CheckAsync(timeout.Token);
                // No manifest means no update; the current version is recorded.
                if (manifest == null)
                {
                    WriteStatus(Resources.Labels.bT(), Resources.Labels.bt(), package.Version);
                    return 0;
                }

                // Recorded before the download so a reader sees the pending version during the
                // transfer.
                WriteStatus(Resources.Labels.bU(), manifest.Version + Resources.Labels.bu(), manifest.Version);
                string staged = await updates.DownloadAsync(
                    manifest, LocalRoot, timeout.Token);
                // The signature is checked against the running package and the manifest's version.
                SignatureVerifier.VerifyPackageSignature(staged, package, manifest.Version);

                // A second check after the download; SameReleaseAs decides whether the staged file
                // still matches what is published.
                Torvilor.Setup.UpdateManifest? latest =
                    await updates.CheckAsync(timeout.Token);
                if (!manifest.SameReleaseAs(latest))
                {
                    // Published again while this one transferred: prepared
                    // for nothing. The real one is taken on the next run.
                    WriteStatus(Resources.Labels.bV(), Resources.Labels.bv());
                    return 0;
                }

                // Checked again because the registration may have changed during the download.
                if (!IsInstalled(package, paths))
                {
                    return 0;
                }
                Torvilor.Setup.Package target;
                // A manifest with Targets yields a schema-2 package whose single-target fields are
                // cleared; otherwise only version and protocol change.
                if (manifest.Targets != null)
                {
                    target = package with
                    {
                        SchemaVersion = 2,
                        Version = manifest.Version,
                        RevitVersion = null,
                        Framework = null,
                        RevitProtocol = manifest.RevitProtocol,
                        Targets = manifest.Targets
                    };
                }
                else
                {
                    target = package with
                    {
                        Version = manifest.Version,
                        RevitProtocol = manifest.RevitProtocol
                    };
                }
                // busy is null when the policy allows installing while running; otherwise it is
                // whatever FindBlockingProcess reports, and null there lets the install proceed.
                string? busy = Torvilor.Setup.UpgradePolicy.CanInstallWhileRunning(
                                   target, new Torvilor.Setup.Registration(paths).CurrentState(),
                                   paths.Root, true)
                                   ? null
                                   : SetupProgram.FindBlockingProcess(paths.Root);
                if (busy != null)
                {
                    // Left for a later run while the installed program is in use.
                    WriteStatus(Resources.Labels.bW(), manifest.Version + Resources.Labels.bw() + busy + Resources.Labels.bX(),
                      manifest.Version);
                    return 0;
                }

                using (var file = new System.IO.FileStream(staged,
                                 System.IO.FileMode.Open, System.IO.FileAccess.Read,
                                 System.IO.FileShare.Read))
                {
                    // Held open while verified again, so that what is
                    // installed is what was checked.
                    await Torvilor.Setup.UpdateClient.VerifyFileAsync(
                        staged, manifest, timeout.Token);
                    SignatureVerifier.VerifyPackageSignature(staged, package, manifest.Version);

                    // The log name is a fixed prefix, the manifest version and a fixed suffix, so
                    // each version gets its own log.
                    string logPath =
                        System.IO.Path.Combine(LocalRoot, string.Concat(Resources.Labels.bx(), manifest.Version,
                                                                 Resources.Labels.bY()));
                    var start = new System.Diagnostics.ProcessStartInfo(staged)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    foreach (string argument in new[]
                             {
                                 Resources.Labels.by(),
                                 Resources.Labels.bZ(),
                                 Resources.Labels.bz(),
                                 Resources.Labels.CA(),
                                 string.Concat(Resources.Labels.Ca(), logPath),
                                 string.Concat(Resources.Labels.CB(), package.Version)
                             })
                    {
                        start.ArgumentList.Add(argument);
                    }
                    // The child process gets the directory of the config path through this
                    // environment variable.
                    start.Environment[Resources.Labels.ad()] =
                        System.IO.Path.GetDirectoryName(paths.Config);
                    WriteStatus(Resources.Labels.Cb(), manifest.Version + Resources.Labels.CC(), manifest.Version);

                    using System.Diagnostics.Process? process =
                        System.Diagnostics.Process.Start(start) ??
                        throw new System.IO.IOException(Resources.Labels.Cc());
                    // No token is passed, so the 12-minute timeout does not limit the installer
                    // itself.
                    await process.WaitForExitAsync();
                    Torvilor.Setup.SetupState? result =
                        new Torvilor.Setup.Registration(paths).CurrentState();
                    // Success needs exit code 0, the registered version equal to the manifest's,
                    // and a configured registration; otherwise the InvalidOperationException
                    // message becomes the status reason below.
                    if (process.ExitCode != 0 ||
                        result?.Version != manifest.Version ||
                        !new Torvilor.Setup.Registration(paths).IsConfigured())
                    {
                        throw new System.InvalidOperationException(Resources.Labels.CD());
                    }

                    // A matching plugin payload status gives a different final status; both
                    // branches return 0.
                    if (Torvilor.Setup.PluginPayload.ReadState(paths)?.Status ==
                        Resources.Labels.Cd())
                    {
                        WriteStatus(Resources.Labels.CE(), Resources.Labels.Ce(), manifest.Version);
                        return 0;
                    }
                    WriteStatus(Resources.Labels.CF(), Resources.Labels.Cf() + manifest.Version + Resources.Labels.CG(), manifest.Version);
                    return 0;
                }
            }
            catch (System.Exception caught)
            {
                // Writes the full exception text to a file; write failures are ignored so the
                // status below is still recorded.
                try
                {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(LocalRoot, Resources.Labels.Cg()),
                                                caught.ToString());
                }
                catch (System.Exception writeFailure) when (writeFailure is System.IO.IOException
                                                          or System.UnauthorizedAccessException)
                {
                }

                // Only InvalidOperationException messages reach the status; any other exception
                // gets one fixed reason.
                string reason = caught is System.InvalidOperationException
                                    ? caught.Message
                                    : Resources.Labels.CH();
                WriteStatus(Resources.Labels.Ch(), reason);
                return 1;
            }
        }
    }

    /// <summary>
    /// Two separate Registration instances are read; a null state fails the version comparison
    /// unless package.Version is also null.
    /// </summary>
    private static bool IsInstalled(Torvilor.Setup.Package package, Torvilor.Setup.SetupPaths paths)
    {
        if (new Torvilor.Setup.Registration(paths).CurrentState()?.Version != package.Version)
        {
            return false;
        }
        return new Torvilor.Setup.Registration(paths).IsConfigured();
    }
}
}
