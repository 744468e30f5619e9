namespace TELSALIA.Utilities
{
    /// <summary>
    /// The kind of a log line.
    /// </summary>
    public enum Logs
    {
        Error,
        Exception,
        Debug,
        LOCAL_FAILURE
    }
}
