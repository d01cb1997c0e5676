// STAND-IN for the Revit host program: creates the stand-in UIApplication, runs the Torvilor
// add-in's Command as a click on its button would, prints the session id it opened, then raises
// Idling on its main thread until it is stopped (Ctrl+C or SIGTERM).
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torvilor.Desktop;

var uiapp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(new Document { Title = "Stand-in project" }) };
var message = "";
if (new Torvilor.Extensibility.Command().Execute(new ExternalCommandData { Application = uiapp }, ref message, new ElementSet()) != Result.Succeeded) return 1;
var session = new RevitConnection(RevitConnection.DefaultSessionDirectory).OpenSessions().Single(s => s.ProcessId == Environment.ProcessId);
Console.WriteLine(session.SessionId);
var stopped = false;
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stopped = true; });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stopped = true; });
while (!stopped)
{
    uiapp.RaiseIdling();
    Thread.Sleep(50);
}
return 0;
