using System;

namespace RecordLinkingFramework
{
	/// <summary>
	/// A person comparison engine.  This interface contains methods to help in 
	/// the comparison and evaluation of persons.
	/// </summary>
	public interface ComparisonEngine : IDisposable
	{
		/// <summary>
		/// Calculate the llikelihood that the two persons passed in are the same
		/// and return the calculated score.
		/// </summary>
		int ComparePeople(ConsolidationTable consolidationTable, Person person1, Person person2);

		/// <summary>
		/// Udpates the best values for a person given the set of source attributes.
		/// </summary>
		AttributeCollection GetBestAttributes(ConsolidationTable consolidationTable, 
											  AttributeCollection sourceAttributes, 
											  Person person);
		
		/// <summary>
		/// Find the best family to put this person in.  The goal here should be to
		/// find the most complete family to put the person in, if available.
		///
		/// Return whether we found a full match.
		/// </summary>
		MatchType MatchFamilyRelation(FamilyRelation family, 
									  RelationCollection families,
									  out FamilyRelation matchFamily);

		/// <summary>
		/// Determines the gender of a person whose gender is unknown by 
		/// inferring the gender based on other people with whom they are 
		/// associated.
		/// </summary>
		Gender InferGender(ConsolidationTable consolidationTable, Person person);

		/// <summary>
		/// Creates a new instance of ComparisonInformation populating 
		/// values based on information contained in the given attribute.  
		/// The instance can later be used for score calculations.
		/// </summary>
		ComparisonInformation CreateComparisonInformation(ComparisonAttribute comparisonAttribute,
					Gender gender);
	}
} // namespace RecordLinkingFramework
