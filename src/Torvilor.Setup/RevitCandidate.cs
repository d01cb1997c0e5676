namespace Torvilor.Setup;

/// <summary>
/// A Revit version and the directory in which it was found.
/// </summary>
public sealed record RevitCandidate(string RevitVersion, string Directory);
