// net48 only: the few newer APIs that Polyfill does not supply, as C# 14 extension members.
using System.Diagnostics;
using System.Text;

internal static class Net48Compatibility
{
    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension<T>(Task<T> task)
    {
        public Task<T> AsTask() => task;
    }

    extension(Path)
    {
        /// <summary>A drive-rooted or UNC path on Windows, a rooted path elsewhere.</summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/') || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
    }

    extension(ProcessStartInfo start)
    {
        /// <summary>net48 has no setting for it: the child's input is written in the console's encoding.</summary>
        public Encoding? StandardInputEncoding { get => null; set { } }
    }
}
