namespace Norrebex.UI.Services;

/// <summary>
/// Decides what an exception that escaped a UI callback does to the program: it is logged, and
/// the program keeps running unless the process itself is in no state to go on.
/// </summary>
internal static class UnhandledUiErrors
{
    /// <summary>True when the program can keep running after <paramref name="error"/>.</summary>
    internal static bool KeepRunning(Exception error, Action<string, object?> log)
    {
        log("Unhandled UI exception", error);
        return error is not (OutOfMemoryException or InsufficientExecutionStackException or AccessViolationException);
    }
}
