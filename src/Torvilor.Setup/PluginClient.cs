/*
 * Keeps the plugin host's TOML settings consistent with the installed payload and drives a
 * host-side command to register, update, list and remove the plugin. ForCurrentUser locates that
 * command once. A null command makes Sync record a status and stop, and makes CheckRemove fail
 * while the settings still contain the profile entry. Sync first runs Check, then reads the
 * ownership record, runs the commands and confirms the listed entry through Inventory, recording
 * the outcome with PluginPayload.SetStatus. LastError is cleared at the start of each Sync and set
 * only when a command step fails with one of the caught exception types.
 */
using System.Text.Json;
using App.Resources;

namespace Torvilor.Setup;

/// <summary>Synchronizes the plugin from its installed payload.</summary>
public sealed class PluginClient(SetupPaths paths, IPluginCommands? commands)
{
	/// <summary>Returns the last command error, for Setup diagnostics.</summary>
	public Exception? LastError { get; private set; }

	/// <summary>Creates a client for the current user's plugin command, if one is found.</summary>
	public static PluginClient ForCurrentUser(SetupPaths paths)
	{
		// The command is looked up under the local application data folder and then in the
		// directories listed by an environment variable; a null from Find leaves the client
		// without commands instead of failing.
		var command = PluginCommands.Find(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetEnvironmentVariable(StringTable.GetString64()));
		return new PluginClient(paths, command == null ? null : new PluginCommands(command));
	}

	/// <summary>Checks the settings file and reports whether it leaves the plugin active.</summary>
	public bool CheckConfiguration()
	{
		var text = FileTransaction.Text(FileTransaction.Read(paths.Config));
		// Text longer than 8,388,608 characters or with any TOML parse error is rejected, so
		// ToModel only ever sees text that parsed cleanly.
		if (text.Length > 8 * 1024 * 1024 || Tomlyn.Toml.Parse(text).HasErrors) throw new InvalidOperationException(StringTable.GetString65());
		var settings = Tomlyn.Toml.ToModel(text);
		// A table under the GetString66 key that contains the GetString67 key is refused outright,
		// whatever the rest of the settings hold.
		if (settings.TryGetValue(StringTable.GetString66(), out var terminal) && terminal is Tomlyn.Model.TomlTable shell && shell.ContainsKey(StringTable.GetString67())) throw new InvalidOperationException(StringTable.GetString68());
		var profile = false;
		// profile becomes true only when the profile entry points at a definition of the expected
		// kind whose path equals SourceRoot; an entry in any other shape throws, while an absent
		// entry leaves profile false.
		if (settings.TryGetValue(StringTable.GetString69(), out var profilesObject) && profilesObject is Tomlyn.Model.TomlTable profiles && profiles.TryGetValue(StringTable.GetString70(), out var profileObject))
		{
			if (profileObject is Tomlyn.Model.TomlTable definition && definition.TryGetValue(StringTable.GetString71(), out var kind) && kind as string == StringTable.GetString72() && definition.TryGetValue(StringTable.GetString73(), out var path) && path is string profilePath && PluginPayload.SamePath(profilePath, PluginPayload.SourceRoot(paths))) profile = true; else throw new InvalidOperationException(StringTable.GetString74());
		}
		if (settings.TryGetValue(StringTable.GetString75(), out var extensionsObject) && extensionsObject is Tomlyn.Model.TomlTable extensions && extensions.TryGetValue(StringTable.GetString76(), out var pluginObject))
		{
			// An extension entry for the plugin is accepted only alongside a matching profile, and
			// it must itself be a table.
			if (!profile || pluginObject is not Tomlyn.Model.TomlTable plugin) throw new InvalidOperationException(StringTable.GetString77());
			// Returns false only when the flag is present and holds the boolean false; a missing
			// flag or any other value, such as a string, counts as active.
			return !plugin.TryGetValue(StringTable.GetString78(), out var enabledObject) || enabledObject is not false;
		}
		// Settings with no extension entry for the plugin count as active.
		return true;
	}

	/// <summary>Checks the installed plugin payload and the settings.</summary>
	public void Check()
	{
		// Payload ownership is checked before the settings, so a changed or untracked payload
		// fails first.
		PluginPayload.CheckOwnedFiles(paths);
		CheckConfiguration();
	}

	/// <summary>Installs the plugin payload and records the synchronization status.</summary>
	public void Sync()
	{
		LastError = null;
		// Check runs outside the try, so ownership and configuration failures reach the caller
		// instead of being stored in LastError and the status.
		Check();
		var state = PluginPayload.ReadState(paths) ?? throw new InvalidOperationException(StringTable.GetString79());
		// A configuration that disables the plugin is recorded as a status, and no command is run.
		if (!CheckConfiguration()) { PluginPayload.SetStatus(paths, StringTable.GetString80(), StringTable.GetString81()); return; }
		if (commands == null) { PluginPayload.SetStatus(paths, StringTable.GetString82(), StringTable.GetString83()); return; }
		// The host home is the config file's directory, and it must exist before it is used as the
		// child's working directory.
		Directory.CreateDirectory(PluginPayload.HostHome(paths));
		try
		{
			commands.Run(PluginPayload.HostHome(paths), StringTable.GetString84(), StringTable.GetString85(), StringTable.GetString86(), PluginPayload.SourceRoot(paths), StringTable.GetString87());
			// If the listed version differs from the payload version, the second command runs once
			// and the entry is then checked again.
			if (Inventory()?.GetProperty(StringTable.GetString88()).GetString() != PluginPayload.PluginVersion(state.Version))
			{
				commands.Run(PluginPayload.HostHome(paths), StringTable.GetString84(), StringTable.GetString86(), StringTable.GetString76(), StringTable.GetString87());
			}
			// Success needs a listed entry with the payload's version and true in its GetString78
			// property; any other result throws and the handler below records it.
			if (Inventory() is not { } entry || entry.GetProperty(StringTable.GetString88()).GetString() != PluginPayload.PluginVersion(state.Version) || !entry.GetProperty(StringTable.GetString78()).GetBoolean()) throw new InvalidOperationException(StringTable.GetString89());
			PluginPayload.SetStatus(paths, StringTable.GetString90(), StringTable.GetString91());
		}
		catch (Exception error) when (error is IOException or InvalidOperationException or JsonException or KeyNotFoundException or System.ComponentModel.Win32Exception)
		{
			// Only the filtered exception types are recorded; any other exception leaves Sync with
			// LastError still null.
			LastError = error;
			PluginPayload.SetStatus(paths, StringTable.GetString82(), StringTable.GetString92());
		}
	}

	/// <summary>Returns the installed plugin entry after checking its location.</summary>
	private JsonElement? Inventory()
	{
		// commands must be non-null here; Sync and Remove call this only after checking it.
		var installed = commands!.Run(PluginPayload.HostHome(paths), StringTable.GetString84(), StringTable.GetString93(), StringTable.GetString94(), StringTable.GetString70(), StringTable.GetString87());
		// GetProperty throws KeyNotFoundException when a property is missing, and Sync catches
		// that as a failed synchronization.
		foreach (var item in installed.GetProperty(StringTable.GetString90()).EnumerateArray())
			if (item.GetProperty(StringTable.GetString95()).GetString() == StringTable.GetString76())
			{
				// An entry with the plugin's name but installed from another location throws
				// instead of being treated as this installation's.
				if (!PluginPayload.SamePath(item.GetProperty(StringTable.GetString73()).GetProperty(StringTable.GetString96()).GetString(), Path.Combine(PluginPayload.SourceRoot(paths), StringTable.GetString75(), StringTable.GetString67()))) throw new InvalidOperationException(StringTable.GetString97());
				// Clone detaches the element from the parsed result so the caller can keep reading
				// it.
				return item.Clone();
			}
		// null means the plugin is not listed; Sync treats that as a failure and Remove as nothing
		// to uninstall.
		return null;
	}

	/// <summary>
	/// Removes the plugin through the plugin manager when there is one, then deletes the payload
	/// files that setup wrote; <c>afterRemove</c> runs once they are gone.
	/// </summary>
	public void Remove(Action afterRemove)
	{
		// Host-side removal runs before the payload files are deleted; with no command, or when
		// the plugin is not listed, only the files are deleted.
		if (commands != null && Inventory() != null) commands.Run(PluginPayload.HostHome(paths), StringTable.GetString84(), StringTable.GetString99(), StringTable.GetString76(), StringTable.GetString87());
		FileTransaction.Apply(PluginPayload.PlanRemove(paths), null, afterRemove);
	}

	/// <summary>Verifies that removal can proceed without a plugin command.</summary>
	public void CheckRemove()
	{
		Check();
		// Without a command the profile entry cannot be unregistered, so removal is refused while
		// the settings still contain it.
		if (commands == null && HasProfile()) throw new InvalidOperationException(StringTable.GetString98());
	}

	/// <summary>
	/// Reports whether the profile entry exists at all, whatever its shape; CheckRemove runs Check
	/// first, so the settings are already known to parse.
	/// </summary>
	private bool HasProfile()
	{
		var settings = Tomlyn.Toml.ToModel(FileTransaction.Text(FileTransaction.Read(paths.Config)));
		return settings.TryGetValue(StringTable.GetString69(), out var profilesObject) && profilesObject is Tomlyn.Model.TomlTable profiles && profiles.ContainsKey(StringTable.GetString70());
	}
}
