namespace SharedUtility
{
    /// <summary>
    /// The level of detail of reported events.
    /// </summary>
    public enum ReportingLevel
    {
        Fatal,
        Error,
        Warning,
        Info,
        Detail,
        Verbose
    }
}
