namespace Torvilor.Setup;

/// <summary>
/// One concrete, verified Revit installation on this machine.
/// </summary>
/// <param name="Target">The runtime Torvilor should load there.</param>
/// <param name="Directory">The installation root.</param>
public sealed record RevitInstallation(RevitTarget Target, string Directory);
