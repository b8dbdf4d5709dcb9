namespace NLog
{
    /// <summary>
    /// Ordered by severity, so levels compare with &gt;=.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
