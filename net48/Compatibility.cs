// net48 only: the few newer APIs that Polyfill does not supply, as C# 14 extension members.
internal static class Net48Compatibility
{
    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
