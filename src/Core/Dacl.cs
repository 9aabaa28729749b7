namespace Daybreak.Core
{
    /// <summary>
    /// On Windows this grants the helper process PROCESS_QUERY_LIMITED_INFORMATION on this process
    /// before the IPC connection opens. A process on this host has no DACL to extend, so the call
    /// leaves everything as it is.
    /// </summary>
    public static class Dacl
    {
        public static void AddQueryLimitedInformationPerm()
        {
            Lumberjack.SafeLog(Lumberjack.Severity.Spam, "No process DACL on this host; nothing to grant.");
        }
    }
}
