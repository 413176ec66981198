using System;

namespace RecordLinkingFramework
{	
	/// <summary>
	/// Summary description for Cleaner.
	/// </summary>
	public interface Cleaner : IDisposable
	{
		void CleanPerson(Person person, ConsolidationTable consolidationTable);
	}
}
