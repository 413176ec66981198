using System.IO;
using SharedUtility;


namespace RecordLinkingFramework
{
	/// <summary>
	/// this class defines the event watching mechanism that is being used to give the monitoring 
	/// framework the ability to collect statistics about the Record-Linking Framework. 
	/// </summary>
	/// <remarks>
	/// Monitoring events might be reported on a variety of levels:
	/// Level 0: Fatal                 'this is a really bad error message'
	///                                     ProcessorException
	///                                     (non-recoverable)
	///                                     RecordLinking Framework aborts
	/// Level 1: Critical              'this is a really bad error message'
	///                                     ProcessorException
	///                                     record linker reports error
	/// Level 2: Error                 'this is an error message'
	///                                     recoverable exception
	///                                     error in processing the record
	/// Level 3: Warning               'this is a warning message'
	///                                     partitioner aborted
	///                                     Zero matches
	///                                     Unexpected situation in context, 
	///                                     but no information loss
	/// Level 4: Info                  'this is an information message'
	///                                     Record Parsed
	///                                     Successful match found
	///                                     TimeStatistics
	/// Level 5: Details               'this is a very verbose message'
	///                                     Component Configuration
	///                                     Record Linking request
	///                                     Score parsing
	/// </remarks>
	public static class Monitor
	{
		/// <summary>
		/// A data member of the MonitorHandler defined by the client application
		/// </summary>
		public static MonitorHandler Handler = null;

		/// <summary>
		/// Tell the handler to throw an event, obsolete
		/// </summary>
		public static void Event(string text)
		{
			Event(MonitorEvent.Unspecified, SharedUtility.ReportingLevel.Info, text);
		}


		/// <summary>
		/// Tell the handler to throw an event
		/// </summary>
		/// <param name="type"></param>
		/// <param name="level"></param>
		/// <param name="values"></param>
		public static void Event(MonitorEvent type, SharedUtility.ReportingLevel level, params object[] values)
		{
			if ((Handler != null) && (level <= Handler.Level))
				Handler.Event(type, level, values);
		}

		/// <summary>
		/// check to see if we're active
		/// </summary>
		/// <param name="level"></param>
		/// <returns></returns>
		public static bool IsMonitoring(SharedUtility.ReportingLevel level)
		{
			if ((Handler == null) || (level > Handler.Level))
				return false;

			return true;

		}

		/// <summary>
		/// set and get monitor level
		/// </summary>
		/// <returns></returns>
		public static SharedUtility.ReportingLevel Level
		{

			get
			{
				return ((Handler != null) ? Handler.Level : SharedUtility.ReportingLevel.Fatal);
			}

			set
			{
				if (Handler != null)
					Handler.Level = value;
			}

		}
	}

	/// <summary>
	/// Example Handler that monitor output to a writer
	/// </summary>
	public class WriterMonitorHandler : MonitorHandler
	{
		public readonly TextWriter Writer;
		private SharedUtility.ReportingLevel filterLevel;

		public WriterMonitorHandler(TextWriter writer)
			: this(writer, SharedUtility.ReportingLevel.Detail)
		{
		}

		public WriterMonitorHandler(TextWriter writer, SharedUtility.ReportingLevel level)
		{
			this.Writer = writer;
			this.filterLevel = level;
		}


		public void Event(MonitorEvent type, SharedUtility.ReportingLevel level, params object[] values)
		{
			Writer.Write(type);
			foreach (object obj in values)
				Writer.Write(" " + obj.ToString());
			Writer.Write("\n");
		}

		public SharedUtility.ReportingLevel Level { get { return filterLevel; } set { filterLevel = value; } }
	}

}
