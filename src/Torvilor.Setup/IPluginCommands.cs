/*
 * Contract for running plugin commands with JSON results and restoring plugin settings.
 */
using System.Text.Json;

namespace Torvilor.Setup;

public interface IPluginCommands
{
    JsonElement Run(string home, params string[] arguments);
    void RestorePluginSettings(string home, object settings);
}
