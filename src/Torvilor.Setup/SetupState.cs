using System.Text.Json.Serialization;

namespace Torvilor.Setup;

/// <summary>
/// Immutable backup model containing every original file needed to reverse this version's additions.
/// </summary>
public sealed record SetupState(string Root, string ConfigPath, string Version, RevitRegistration[] RevitRegistrations)
{
    /// <summary>Gets all registrations, or an empty list when none were deserialized.</summary>
    [JsonIgnore]
    public IReadOnlyList<RevitRegistration> Entries => RevitRegistrations ?? [];
}
