using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torvilor.Desktop;
using Torvilor.Execution;

namespace Torvilor.Extensibility;

/// <summary>
/// The add-in's start: the first run in a Revit process opens the session that the MCP server
/// reaches, and scripts then run on Revit's Idling event.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class Command : IExternalCommand
{
    private static RevitSessionServer? server;

    /// <summary>What a script sees as uiapp, app, uidoc and doc.</summary>
    public sealed class Context(UIApplication uiapp)
    {
        public UIApplication UiApp => uiapp;
        public Application App => uiapp.Application;
        public UIDocument? UiDoc => uiapp.ActiveUIDocument;
        public Document? Doc => uiapp.ActiveUIDocument?.Document;
    }

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (server is not null) return Result.Succeeded;
        var uiapp = commandData.Application;
        var queue = new ExecutionQueue();
        var runner = new ScriptRunner(new ScriptCompiler(typeof(Context), "var uiapp = context.UiApp; var app = context.App; var uidoc = context.UiDoc; var doc = context.Doc;",
            ["System", "System.Linq", "Autodesk.Revit.DB", "Autodesk.Revit.UI"], typeof(Document).Assembly, typeof(UIApplication).Assembly));
        server = new RevitSessionServer(queue, RevitConnection.DefaultSessionDirectory, uiapp.Application.VersionNumber);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Dispose();
        uiapp.Idling += (_, _) => queue.ExecuteNext(code => runner.Run(code, new Context(uiapp)));
        return Result.Succeeded;
    }
}
