using SharedUtility;

namespace RecordLinkingFramework
{
    /// <summary>
    /// Summary description for MonitorHandler
    /// </summary>
    public interface MonitorHandler
    {
        /// <summary>
        /// values is a params array and may be empty.
        /// </summary>
        void Event(MonitorEvent type, ReportingLevel level, params object[] values);

        ReportingLevel Level { get; set; }

    }
}
