using System;

namespace RecordLinkingFramework
{
	/// <summary>
	/// Provides a person manager which caches the set of current persons in the dataset and returns the 
	/// returns the existing record if asking for the person object using a SourceRecord.
	/// </summary>
	public interface PersonManager : IDisposable, RecordLinkingComponent
	{
		/// <summary>
		/// Read in source attributes, and see if there is a person in this consolidation table.
		/// If not, create a new one.
		/// </summary>
		Person GetPerson(ConsolidationTable consolidationTable, SourceRecord source);
		
		/// <summary>
		/// Retrieve the family relation for the given family id.
		/// </summary>
		FamilyRelation GetFamily(FamilyId familyId);
	}
}
