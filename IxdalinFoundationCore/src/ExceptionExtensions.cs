namespace Ixdalin.Foundation;

public static class ExceptionExtensions
{
    /// <summary>
    /// True for the failures that no code should swallow, because the process cannot safely go
    /// on after them.
    /// </summary>
    public static bool IsCritical(this Exception exception)
    {
        return exception is OutOfMemoryException or StackOverflowException or AccessViolationException or ThreadAbortException;
    }
}
