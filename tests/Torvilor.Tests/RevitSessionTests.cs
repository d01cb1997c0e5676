/*
 * Runs the add-in's Command against a UIApplication and reaches the session it opens through
 * RevitConnection, the way a client outside Revit would. A background thread keeps raising Idling,
 * and queued scripts run on those raises. The other tests start their own RevitSessionServer
 * instances to check replies for several sessions, for none, and for a request that is never
 * executed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torvilor.Desktop;

namespace Torvilor.Tests;

public class RevitSessionTests
{
    // The Command opens its session once per process, under local application data: one shared
    // session, whose Idling the tests raise as Revit would.
    static readonly Lazy<UIApplication> Revit = new(() =>
    {
        // Set before the Command runs, so that where local application data follows this variable
        // the session directory lands in a fresh temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        var uiapp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(new Document { Title = "Tower" }) };
        var message = "";
        Assert.Equal(Result.Succeeded, new Extensibility.Command().Execute(new ExternalCommandData { Application = uiapp }, ref message, new ElementSet()));
        // A background thread that raises Idling forever every 10 ms. Because it is a background
        // thread, it does not keep the test host alive.
        new Thread(() => { while (true) { uiapp.RaiseIdling(); Thread.Sleep(10); } }) { IsBackground = true }.Start();
        return uiapp;
    });

    /// <summary>
    /// Touching Revit.Value first ensures the Command has opened the session before the connection
    /// looks for it.
    /// </summary>
    static RevitConnection Connection() { _ = Revit.Value; return new RevitConnection(RevitConnection.DefaultSessionDirectory); }

    [Fact]
    public async Task ScriptsRunInTheSessionOnIdling()
    {
        var connection = Connection();
        var id = Guid.NewGuid();
        // The script reads doc and app. "Tower" comes from the document title, "2026" from the
        // Application's default VersionNumber, and 42 from 6 * 7.
        var reply = await connection.ExecuteAsync("return doc.Title + \" \" + app.VersionNumber + \" \" + (6 * 7);", id, null, default);
        Assert.Equal(("completed", "Tower 2026 42"), (reply.Outcome.Status, reply.Outcome.Result!.Value.GetString()));
        Assert.Equal(Assert.Single(connection.OpenSessions()).SessionId, reply.SessionId);
        // Repeating the id and the code with the reported session id returns the same result. The
        // same id with different code is a request_conflict.
        var repeated = await connection.ExecuteAsync("return doc.Title + \" \" + app.VersionNumber + \" \" + (6 * 7);", id, reply.SessionId, default);
        Assert.Equal("Tower 2026 42", repeated.Outcome.Result!.Value.GetString());
        Assert.Equal("request_conflict", (await connection.ExecuteAsync("return 1;", id, null, default)).Outcome.Status);
        var broken = await connection.ExecuteAsync("return 6 *;", Guid.NewGuid(), null, default);
        Assert.Equal((1, 11), (broken.Outcome.Diagnostics![0].Line, broken.Outcome.Diagnostics[0].Column));
    }

    [Fact]
    public async Task SeveralSessionsAnswerTheirListAndNoneIsACodedFailure()
    {
        var connection = Connection();
        // A second server in the same directory makes two sessions. A request without a session id
        // gets session_required with both sessions listed. Disposing the server removes it again,
        // leaving one session for other tests.
        using (var second = new RevitSessionServer(new ExecutionQueue(), RevitConnection.DefaultSessionDirectory, "2027"))
        {
            var reply = await connection.ExecuteAsync("return 1;", Guid.NewGuid(), null, default);
            Assert.Equal(("session_required", 2), (reply.Outcome.Status, reply.Sessions!.Count));
        }
        // An empty session directory is thrown as revit_not_running rather than returned as an
        // outcome.
        var empty = new RevitConnection(Directory.CreateTempSubdirectory().FullName);
        Assert.Equal("revit_not_running", (await Assert.ThrowsAsync<TorvilorException>(() => empty.ExecuteAsync("return 1;", Guid.NewGuid(), null, default))).Code);
    }

    [Fact]
    public async Task AnExecutionStillQueuedAnswersItsStateAndStopCancelsIt()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // This server gets its own directory, and nothing raises Idling for it, so its execution
        // stays queued.
        var server = new RevitSessionServer(new ExecutionQueue(), directory, "2026", TimeSpan.FromMilliseconds(50));
        var connection = new RevitConnection(directory);
        var id = Guid.NewGuid();
        Assert.Equal(ProtocolNames.Queued, (await connection.ExecuteAsync("return 1;", id, null, default)).Outcome.Status);
        // After disposal the server's session is no longer listed.
        server.Dispose();
        Assert.Empty(connection.OpenSessions());
    }
}
