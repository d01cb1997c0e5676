/*
 * Keeps one Windows Task Scheduler task per user and bundle root that runs the updater every four
 * hours, driving the Schedule.Service COM object through late-bound calls. Registering and
 * deleting both read the existing task first. That read throws if the task at this path was not
 * created for this bundle, so such a task is never overwritten or removed.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Torvilor.Setup;

namespace Updater;

[SupportedOSPlatform("windows")]
internal static class ScheduledTaskManager
{
    private const string TaskName = "Torvilor Revit automatic updates v1";

    /// <summary>
    /// The current process user's SID places the task in a per-user folder, runs it as that user,
    /// and is checked again when ownership is verified.
    /// </summary>
    static string UserSid { get { using var identity = System.Security.Principal.WindowsIdentity.GetCurrent(); return identity.User!.Value; } }

    /// <summary>
    /// The root is made absolute, stripped of trailing backslashes and lowercased, so "C:\Tools\"
    /// and "c:\tools" give the same path. The first 12 hex characters are the first 6 hash bytes.
    /// </summary>
    internal static string TaskPath(SetupPaths paths) => $@"\Torvilor\{UserSid}\Owner-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(paths.Root).TrimEnd('\\').ToLowerInvariant()))).Substring(0, 12)}";

    static object Scheduler()
    {
        var type = Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidOperationException("Task Scheduler is unavailable.");
        var service = Activator.CreateInstance(type)!;
        ((dynamic)service).Connect();
        // Callers pass full paths from this root folder, so the nested folders in TaskPath resolve
        // from here.
        return ((dynamic)service).GetFolder(@"\");
    }

    public static string? ReadRegisteredTask(SetupPaths paths)
    {
        string xml;
        try { dynamic task = ((dynamic)Scheduler()).GetTask(TaskPath(paths)); xml = (string)task.Xml; }
        catch (Exception exception) when (exception.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003)) { return null; }
        var document = XDocument.Parse(xml);
        var ns = (XNamespace)"http://schemas.microsoft.com/windows/2004/02/mit/task";
        var action = document.Descendants(ns + "Exec").SingleOrDefault();
        string? updater = action?.Element(ns + "Command")?.Value;
        // SingleOrDefault also throws if the XML holds more than one Exec or Description element.
        if (document.Descendants(ns + "Description").SingleOrDefault()?.Value != TaskName || updater is null || !Registration.IsWithin(updater, paths.Root) || Path.GetFileName(updater) != TorvilorLayout.Updater || action?.Element(ns + "Arguments")?.Value != Identity(paths) || document.Descendants(ns + "UserId").FirstOrDefault()?.Value != UserSid) throw new InvalidOperationException("An existing automatic-update task is not owned by this Torvilor bundle.");
        return xml;
    }

    /// <summary>
    /// This string is both the updater's arguments and the ownership check, so changing it makes
    /// every existing task read as foreign.
    /// </summary>
    private static string Identity(SetupPaths paths) => $"Torvilor Windows Revit Server Libraries Updater|{paths.Root}|{paths.Config}|v1";
    public static void RegisterTask(SetupPaths paths, string runnerDirectory)
    {
        var previous = ReadRegisteredTask(paths);
        var ns = (XNamespace)"http://schemas.microsoft.com/windows/2004/02/mit/task";
        // Only a stored value of exactly "false" keeps the task disabled. A new task, or one
        // without the element, is enabled.
        bool enabled = previous is null || XDocument.Parse(previous).Root?.Element(ns + "Settings")?.Element(ns + "Enabled")?.Value != "false";
        // A daily trigger repeating every four hours for one day gives six runs a day, with the
        // first run five minutes from now. IgnoreNew skips a start while a run is still going, and
        // each run is capped at one hour.
        var xml = new XElement(ns + "Task", new XAttribute("version", "1.2"), new XElement(ns + "RegistrationInfo", new XElement(ns + "Description", TaskName)), new XElement(ns + "Triggers", new XElement(ns + "CalendarTrigger", new XElement(ns + "Repetition", new XElement(ns + "Interval", "PT4H"), new XElement(ns + "Duration", "P1D"), new XElement(ns + "StopAtDurationEnd", false)), new XElement(ns + "StartBoundary", DateTime.Now.AddMinutes(5).ToString("s")), new XElement(ns + "Enabled", true), new XElement(ns + "ScheduleByDay", new XElement(ns + "DaysInterval", 1)))), new XElement(ns + "Principals", new XElement(ns + "Principal", new XAttribute("id", "Author"), new XElement(ns + "UserId", UserSid), new XElement(ns + "LogonType", "InteractiveToken"), new XElement(ns + "RunLevel", "HighestAvailable"))), new XElement(ns + "Settings", new XElement(ns + "MultipleInstancesPolicy", "IgnoreNew"), new XElement(ns + "DisallowStartIfOnBatteries", false), new XElement(ns + "StopIfGoingOnBatteries", false), new XElement(ns + "StartWhenAvailable", true), new XElement(ns + "RunOnlyIfNetworkAvailable", true), new XElement(ns + "Enabled", enabled), new XElement(ns + "Hidden", false), new XElement(ns + "ExecutionTimeLimit", "PT1H")), new XElement(ns + "Actions", new XAttribute("Context", "Author"), new XElement(ns + "Exec", new XElement(ns + "Command", Path.Combine(runnerDirectory, TorvilorLayout.Updater)), new XElement(ns + "Arguments", Identity(paths)), new XElement(ns + "WorkingDirectory", runnerDirectory))));
        var xmlText = xml.ToString();
        // Flag 6 creates or updates the task, and logon type 3 runs it with the user's interactive
        // token.
        try { ((dynamic)Scheduler()).RegisterTask(TaskPath(paths), xmlText, 6, UserSid, null, 3, null); }
        catch
        {
            // On failure the previous XML is re-registered; with no previous task, any partly
            // created task is deleted.
            if (previous is not null) ((dynamic)Scheduler()).RegisterTask(TaskPath(paths), previous, 6, UserSid, null, 3, null);
            else if (ReadRegisteredTask(paths) is not null) ((dynamic)Scheduler()).DeleteTask(TaskPath(paths), 0);
            throw;
        }
    }
    /// <summary>
    /// Nothing happens when no task exists, and a foreign task makes the read throw before anything
    /// is deleted.
    /// </summary>
    public static void DisableTask(SetupPaths paths) { if (ReadRegisteredTask(paths) is not null) ((dynamic)Scheduler()).DeleteTask(TaskPath(paths), 0); }
}
