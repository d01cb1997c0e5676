// STAND-IN for the licence platform, on http://127.0.0.1:<port>/ (first argument, default 5187).
// It refuses every request: an activation with "missing" (no such code), a validation or renewal
// with "invalid_session", in the error body PlatformClient reads. It never issues a licence.
using System.Net;
using System.Text;
using Torvilor.Desktop;

var port = args.Length > 0 ? int.Parse(args[0]) : 5187;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence platform stand-in on http://127.0.0.1:{port} (refuses everything)");
while (true)
{
    var context = await listener.GetContextAsync();
    var path = context.Request.Url!.AbsolutePath;
    var (status, error) = path == Protocol.ApiPrefix + "/api/v1/activate" ? (404, "missing")
        : path.StartsWith(Protocol.ApiPrefix + "/api/v1/licences/", StringComparison.Ordinal) ? (401, "invalid_session") : (404, "unavailable");
    Console.WriteLine($"{context.Request.HttpMethod} {path} -> {status} {error}");
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes($"{{\"error\":\"{error}\"}}"));
    context.Response.Close();
}
