/*
 * Runs the host's plugin command as a child process, either once per call with arguments and a
 * JSON result on standard output, or as a short session that exchanges line-delimited JSON
 * requests over standard input and output. Each child gets its working directory and one
 * environment variable set to the given home, so its state stays under that directory. Find
 * chooses the executable that both modes start.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using App.Resources;

namespace Torvilor.Setup;

/// <summary>Runs the native plugin-management command.</summary>
public sealed class PluginCommands : IPluginCommands
{
	/// <summary>
	/// Full path returned by Find; it is started directly, without the shell.
	/// </summary>
	private readonly string executable;

	/// <summary>Initializes the runner for the specified command file.</summary>
	public PluginCommands(string executable) => this.executable = executable;

	/// <summary>Restores plugin settings in one isolated-home startup.</summary>
	public void RestorePluginSettings(string home, object settings)
	{
		var start = new ProcessStartInfo(executable)
		{
			UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
			RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false),
			StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = home
		};
		// The child gets two fixed arguments and the same home variable as Run, so it works on the
		// same isolated state.
		start.ArgumentList.Add(StringTable.GetString244()); start.ArgumentList.Add(StringTable.GetString245()); start.Environment[StringTable.GetString246()] = home;
		using var process = Process.Start(start) ?? throw new IOException(StringTable.GetString247());
		// A full stderr child pipe can block the host before its final response line is available.
		var error = process.StandardError.ReadToEndAsync();
		// One 30-second token bounds the reads of both responses together, not each one
		// separately.
		using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
		try {
			// Request 1 must be answered before the line below and request 2 are sent, because
			// Request blocks until the response with its id arrives.
			Request(1, StringTable.GetString248(), new Pair<KeyValue<string, string>, Flag<bool>>(new KeyValue<string, string>(StringTable.GetString249(), StringTable.GetString250()), new Flag<bool>(true)), process, deadline);
			process.StandardInput.WriteLine(StringTable.GetString251());
			Request(2, StringTable.GetString252(), new SettingsEntry<string, object, string>(StringTable.GetString253(), settings, StringTable.GetString254()), process, deadline);
		}
		finally {
			// Closing standard input ends the session; the child then has 3 seconds to exit before
			// its whole process tree is killed.
			process.StandardInput.Close();
			if (!process.WaitForExit(3000)) { process.Kill(true); process.WaitForExit(); }
			// Awaiting the stderr task after exit ensures the drain has finished before the
			// process is disposed.
			error.GetAwaiter().GetResult();
		}
	}

	/// <summary>Runs one native plugin command and returns its JSON object result.</summary>
	public JsonElement Run(string home, params string[] arguments)
	{
		var start = new ProcessStartInfo(executable)
		{
			UseShellExecute = false, CreateNoWindow = true,
			RedirectStandardOutput = true, RedirectStandardError = true,
			WorkingDirectory = home, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
		};
		foreach (var argument in arguments) start.ArgumentList.Add(argument);
		start.Environment[StringTable.GetString246()] = home;
		using var process = Process.Start(start) ?? throw new IOException(StringTable.GetString255());
		// Both streams are read asynchronously before waiting, so a child that fills either pipe
		// cannot stall while this thread waits for it to exit.
		var output = process.StandardOutput.ReadToEndAsync();
		var error = process.StandardError.ReadToEndAsync();
		// After 30,000 ms the child and its descendants are killed and the call fails with an
		// IOException.
		if (!process.WaitForExit(30_000)) { process.Kill(true); process.WaitForExit(); throw new IOException(StringTable.GetString256()); }
		Task.WaitAll(output, error);
		// A nonzero exit fails before the output is parsed, even if the output holds JSON.
		if (process.ExitCode != 0) throw new InvalidOperationException(StringTable.GetString257());
		// Output over 8,388,608 characters is refused; JsonDocument.Parse throws JsonException for
		// anything that is not valid JSON.
		if (output.Result.Length > 8 * 1024 * 1024) throw new IOException(StringTable.GetString258());
		var document = JsonDocument.Parse(output.Result);
		// Clone returns a root that stays readable on its own after the method returns.
		return document.RootElement.Clone();
	}

	/// <summary>Finds one stable executable without searching the current directory.</summary>
	public static string? Find(string localAppData, string? path)
	{
		// The two candidate names are tried in order, and a match under the first stops the
		// search.
		foreach (var name in new[] { StringTable.GetString259(), StringTable.GetString260() })
		{
			var root = Path.Combine(localAppData, StringTable.GetString261(), name, StringTable.GetString262());
			if (!Directory.Exists(root)) continue;
			// Candidates are the executable directly under root and one level down in each
			// subdirectory; the most recently written one wins, so with copies in two subfolders
			// the newer write is returned.
			var file = Directory.EnumerateDirectories(root)
				.Select(p => Path.Combine(p, StringTable.GetString263()))
				.Prepend(Path.Combine(root, StringTable.GetString263()))
				.Where(File.Exists)
				.OrderByDescending(File.GetLastWriteTimeUtc)
				.FirstOrDefault();
			if (file != null) return file;
		}
		// Only fully qualified entries of the path list are used, after stripping surrounding
		// quotes, so a relative entry such as a dot never resolves against the current directory;
		// the first existing file wins.
		foreach (var part in (path ?? StringTable.GetString17()).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
			if (Path.IsPathFullyQualified(part.Trim('"'))) { var file = Path.Combine(part.Trim('"'), StringTable.GetString263()); if (File.Exists(file)) return file; }
		return null;
	}

	/// <summary>
	/// Sends one JSON request line and blocks until the response with the same id arrives. Lines
	/// with another id or none are skipped, end of output throws IOException, a non-JSON line
	/// throws JsonException, and the deadline cancels the read with OperationCanceledException.
	/// </summary>
	private static void Request(int id, string method, object parameters, Process process, CancellationTokenSource deadline)
	{
		process.StandardInput.WriteLine(JsonSerializer.Serialize(new RequestEnvelope<int, string, object>(id, method, parameters)));
		process.StandardInput.Flush();
		for (;;)
		{
			using var response = JsonDocument.Parse(process.StandardOutput.ReadLineAsync(deadline.Token).AsTask().GetAwaiter().GetResult() ?? throw new IOException(StringTable.GetString264()));
			if (!response.RootElement.TryGetProperty(StringTable.GetString265(), out var token) || token.GetInt32() != id) continue;
			// A matching response that carries the error property fails the whole session.
			if (response.RootElement.TryGetProperty(StringTable.GetString266(), out _)) throw new IOException(StringTable.GetString267());
			return;
		}
	}
}
