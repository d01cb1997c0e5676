/*
 * Entry point that reads a command and option pairs from the arguments, loads the package, builds
 * the setup paths and runs one action per command, returning 0 on success and 1 on failure. One
 * command checks the payload and template next to the package file, two hand off to UpdateService,
 * and the default command, used when no arguments are given, opens ActivationForm. The four
 * remaining commands take an exclusive lock file beside the state path. They then plan install or
 * uninstall entries through Registration, and only Labels.y() and Labels.Z() apply them with
 * FileTransaction. Failures go to the result file when one was given, otherwise to a message box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Torvilor.Setup;
using Labels =Resources.Labels;
namespace Updater;
static class SetupProgram
{
 [STAThread]
 static int Main(string[]args)
 {
  string? resultPath=null;
  var command=args.FirstOrDefault()??Labels.q();
  try
  {
   var options=new Dictionary<string,string>(StringComparer.Ordinal);
   // Arguments after the command must be key/value pairs with one of five allowed keys. A key with
   // no value, or an unknown key, throws. A repeated key makes Add throw ArgumentException, which
   // gets the generic message. Example: "cmd k v" reads pair (1,2) and stops at i=3.
   for(int i=1;i<args.Length;i+=2)if(i+1>=args.Length||args[i]!=Labels.R()&&args[i]!=Labels.r()&&args[i]!=Labels.S()&&args[i]!=Labels.s()&&args[i]!=Labels.T())throw new InvalidOperationException(Labels.t());else options.Add(args[i],args[i+1]);
   // Read before any further step can throw, so later failures can be written here; parse errors
   // above still go to the message box.
   resultPath=options.GetValueOrDefault(Labels.S());
   string packagePath=options.GetValueOrDefault(Labels.R())??Path.Combine(AppContext.BaseDirectory,Labels.U());
   string dataRoot=Path.GetFullPath(options.GetValueOrDefault(Labels.r())??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Labels.B(),Labels.u()));
   var package=Package.Load(packagePath);
   string payloadDirectory=Path.Combine(dataRoot,Labels.V(),package.Version);
   var paths=CreatePaths(dataRoot,options.GetValueOrDefault(Labels.s()));
   var registration=new Registration(paths);
   var client=PluginClient.ForCurrentUser(paths);
   if(command==Labels.v())
   {
    UpgradePolicy.VerifyPayload(package,Path.GetDirectoryName(Path.GetFullPath(packagePath)));
    PluginPayload.VerifyTemplate(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(packagePath)),Labels.W()));
    if(resultPath!=null)File.WriteAllText(resultPath,Labels.w());
    return 0;
   }
   if(command==Labels.X())
   {
    UpdateService.LaunchInstaller(package,paths);
    return 0;
   }
   if(command==Labels.x())
   {
    return UpdateService.RunUpdateAsync(package,paths).GetAwaiter().GetResult();
   }
   if(command==Labels.q())
   {
    Bootstrapper.A();
    Application.Run(new ActivationForm(package,registration,paths));
    return 0;
   }
   if(command!=Labels.Y()&&command!=Labels.y()&&command!=Labels.Z()&&command!=Labels.z())throw new InvalidOperationException(Labels.aA());
   Directory.CreateDirectory(Path.GetDirectoryName(paths.State));
   // FileShare.None keeps the lock until Main returns, so a second instance fails to open it with
   // IOException and reports that message.
   using var lockFile=new FileStream(paths.State+Labels.c(),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
   ScheduledTaskManager.ReadRegisteredTask(paths);
   if(command==Labels.Y()||command==Labels.y())
   {
    client.Check();
    // Unless UpgradePolicy allows installing in place, any blocking process aborts before
    // planning.
    if(!UpgradePolicy.CanInstallWhileRunning(package,registration.CurrentState(),dataRoot,command==Labels.Y()))EnsureNotBlocked(dataRoot);
    if(options.TryGetValue(Labels.T(),out var previousVersion))
    {var state=registration.CurrentState();
     // The given previous version must equal the registered one and be strictly older than the
     // package. Example: registered "1.2.0", option "1.2.0", package "1.3.0" passes; a package of
     // "1.2.0" throws.
     if(state?.Version!=previousVersion||!Version.TryParse(previousVersion,out var previous)||Version.Parse(package.Version)<=previous)throw new InvalidOperationException(Labels.aa());
     var oldPackage=Package.Load(Path.Combine(dataRoot,Labels.V(),previousVersion,Labels.U()));
     // Origins are compared as parsed Uri values, not raw strings, and the development flag must
     // match too.
     if(new Uri(oldPackage.Origin)!=new Uri(package.Origin)||oldPackage.Development!=package.Development)throw new InvalidOperationException(Labels.aB());
    }
    var installations=RevitInstallLocator.FindInstallations();
    RevitDiscovery.RequireSupported(package,installations);
    var entries=registration.PlanInstall(package,payloadDirectory,installations.Select(i=>i.Target).ToArray());
    if(command==Labels.y())
    {
     foreach(var file in new[]{Labels.ab()})if(!File.Exists(Path.Combine(payloadDirectory,file)))throw new IOException(Labels.aC());
     UpgradePolicy.VerifyPayload(package,payloadDirectory);var payloadChanges=PluginPayload.PlanInstall(paths,package,payloadDirectory);
     // Registration entries and payload changes go into a single FileTransaction, which is also
     // given the scheduled-task registration as a callback; Sync runs only after Apply returns.
     FileTransaction.Apply(entries.Concat(payloadChanges),null,()=>ScheduledTaskManager.RegisterTask(paths,payloadDirectory));client.Sync();
    }
   }
   else
   {
    EnsureNotBlocked(dataRoot);client.CheckRemove();var entries=registration.PlanUninstall();
    // The uninstall entries and task disabling run inside client.Remove; Labels.z() stops after
    // the checks.
    if(command==Labels.Z())client.Remove(()=>FileTransaction.Apply(entries,null,()=>ScheduledTaskManager.DisableTask(paths)));
   }
   if(resultPath!=null)File.WriteAllText(resultPath,Labels.ac());
   return 0;
  }
  catch(Exception e)
  {
   // Only these three exception types keep their own message; any other is replaced by a fixed
   // label.
   string message=e is InvalidOperationException||e is IOException||e is UnauthorizedAccessException
    ?e.Message:Labels.aD();
   if(resultPath!=null)File.WriteAllText(resultPath,message);
   else if(command!=Labels.X()&&command!=Labels.x())MessageBox.Show(message,Labels.h(),MessageBoxButtons.OK,MessageBoxIcon.Information);
   return 1;
  }
 }
 /// <summary>
 /// The profile comes from an environment variable or falls back to a folder under the user
 /// profile. The config path defaults to a file under that profile. Both must be fully qualified or
 /// setup stops with an error.
 /// </summary>
 static SetupPaths CreatePaths(string root,string config)
 {
  var profile=Environment.GetEnvironmentVariable(Labels.ad());
  if(string.IsNullOrWhiteSpace(profile))profile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),Labels.aE());
  if(!Path.IsPathFullyQualified(profile))throw new InvalidOperationException(Labels.ae());
  config??=Path.Combine(profile,Labels.aF());
  if(!Path.IsPathFullyQualified(config))throw new InvalidOperationException(Labels.af());
  return new(root,config,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),Labels.aG(),Labels.u(),Labels.ag(),Labels.aH()),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Labels.B(),Labels.ah(),Labels.aI()));
 }
 /// <summary>
 /// Runs only for schema version 2 and takes the same lock as Main. It returns early unless the
 /// registered version equals the package version and registration is configured. It also returns
 /// when no installations exist or every one already has an entry. Otherwise it verifies the stored
 /// payload and reapplies the install plan with no task callback.
 /// </summary>
 internal static void EnsureInstalled(Package package,SetupPaths paths)
 {
  if(package.SchemaVersion!=2)return;
  using var _=new FileStream(paths.State+Labels.c(),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  var registration=new Registration(paths);
  var state=registration.CurrentState();if(state?.Version!=package.Version||!registration.IsConfigured())return;
  var installations=RevitInstallLocator.FindInstallations();if(installations.Count==0)return;
  RevitDiscovery.RequireSupported(package,installations);
  if(installations.All(i=>state.Entries.Any(e=>e.Target==i.Target)))return;
  string source=Path.Combine(paths.Root,Labels.V(),package.Version);
  UpgradePolicy.VerifyPayload(package,source);
  FileTransaction.Apply(registration.PlanInstall(package,source,installations.Select(i=>i.Target).ToArray()),null,null);
 }
 static void EnsureNotBlocked(string root)
 {
  var blocker=FindBlockingProcess(root);
  if(blocker!=null)throw new InvalidOperationException(blocker);
 }
 /// <summary>
 /// Returns the first matching label, or null. Any process named Labels.u() blocks wherever it
 /// runs. The other two names block only when their executable lies under root. The current process
 /// is skipped, and processes whose module can't be read (Win32Exception) are ignored.
 /// </summary>
 internal static string? FindBlockingProcess(string root)
 {
  var running=Process.GetProcessesByName(Labels.u());
  // The early return still disposes every process through the finally block.
  try{if(running.Length!=0)return Labels.ai();}finally{foreach(var p in running)p.Dispose();}
  foreach(var p in Process.GetProcessesByName(Labels.aJ()))
   try
   {var file=p.MainModule?.FileName;if(file!=null&&Registration.IsWithin(file,root))return Labels.aj();}
   catch(Win32Exception){}
   finally{p.Dispose();}
  foreach(var p in Process.GetProcessesByName(Labels.aK()))
   try
   {if(p.Id==Environment.ProcessId)continue;var file=p.MainModule?.FileName;if(file!=null&&Registration.IsWithin(file,root))return Labels.ak();}
   catch(Win32Exception){}
   finally{p.Dispose();}
  return null;
 }
}
