using System;
using System.Collections.Generic;
using System.Xml;

using SharedUtility;

namespace RecordLinkingFramework
{
    /// <summary>
    /// Performs comparisons as it did in the past, but with a reasonalbe weighting. This could be a place to start building a new comparison engine.
    /// </summary>
    public class SimpleComparisonEngine : ComparisonEngine, IDisposable
    {
        #region private data
        RecordLinkingOptions options;
		/// <summary>
		/// Name ranks are normalized to 0–1000 against the highest rank in the list. Only names
		/// whose normalized rank exceeds this threshold are compared; the default 499 means over
		/// about half the top rank.
		/// </summary>
		int considerationThreshold = 499;
        #endregion

        #region constructors
        /// <summary>
        /// Creates a SimpleComparisonEngine
        /// </summary>
        /// <param name="configElement"></param>
        /// <param name="componentManager"></param>
        public SimpleComparisonEngine(XmlElement configElement, ComponentManager componentManager)
        {
            if (configElement != null)
            {
                this.options = new RecordLinkingOptions(configElement);
				// Without a config element, options stays null and the default threshold is kept.
				considerationThreshold = options.GetOptionInt(Options.ConsiderationThreshold, considerationThreshold);
			}
        }
        #endregion

        #region properties
        static class Options
        {
            public const string ConsiderationThreshold			= "considerationThreshold";
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
        
        #region ComparisionEngine Members

        /// <summary>
        /// Compares the two people and gets a score.
        /// </summary>
        /// <param name="consolidationTable"></param>
        /// <param name="person1"></param>
        /// <param name="person2"></param>
        /// <returns></returns>
        public Int32 ComparePeople(ConsolidationTable consolidationTable, Person person1, Person person2)
        {
			if (person1 == null || person2 == null)
			{
				throw new Exception(ProjectStrings.PersonCannotBeNull);
			}
			int nameScore = ScoreNames(person1.Attributes, person2.Attributes);
			int birthDateScore = ScoreBirthDates(person1.Attributes, person2.Attributes);
			int fatherScore = 0;
			int motherScore = 0;
			// Parent names are compared across every pair of parent families, keeping the best
			// father and best mother score. A parent missing on either side contributes 0.
			foreach (FamilyRelation parents1 in person1.Parents)
			{
				Person father1 = consolidationTable.GetPerson(parents1.FamilyId.Father);
				Person mother1 = consolidationTable.GetPerson(parents1.FamilyId.Mother);
				foreach (FamilyRelation parents2 in person2.Parents)
				{
					if (father1 != null)
					{
						Person father2 = consolidationTable.GetPerson(parents2.FamilyId.Father);
						if (father2 != null)
						{
							fatherScore = Math.Max(ScoreNames(father1.Attributes, father2.Attributes), fatherScore);
						}
					}
					if (mother1 != null)
					{
						Person mother2 = consolidationTable.GetPerson(parents2.FamilyId.Mother);
						if (mother2 != null)
						{
							motherScore = Math.Max(ScoreNames(mother1.Attributes, mother2.Attributes), motherScore);
						}
					}
				}
			}
			// The weights sum to 1.0, so the total stays within 0–1000 and the cast truncates.
			// E.g. names 1000, birth 1000, father 500, mother 0 gives 450+250+75+0 = 775.
			Int32 totalScore = (Int32)(nameScore * 0.45 + birthDateScore * 0.25 + fatherScore * 0.15 + motherScore * 0.15);
			return totalScore;
        }

		/// <summary>
		/// Determines the degree to which the specified family matches the specified families and returns the best matching family as an out parameter.
		/// </summary>
		/// <param name="family">The family relation to try and match</param>
		/// <param name="families">The families to match the family with</param>
		/// <param name="matchFamily">This is an out param, and will get set to the best match family found in families</param>
		/// <returns>The type of match found.</returns>
		public MatchType MatchFamilyRelation(FamilyRelation family, RelationCollection families, out FamilyRelation matchFamily)
		{
			// The first qualifying family in iteration order wins, so an earlier partial match is
			// returned before a later full match.
			foreach (FamilyRelation fam in families)
			{
				if (family == fam)
				{
					matchFamily = family;
					return MatchType.fullMatch;
				}
				else if ((family.FamilyId.Mother == null && family.FamilyId.Father == fam.FamilyId.Father) ||
					(family.FamilyId.Father == null && family.FamilyId.Mother == fam.FamilyId.Mother) ||
					(fam.FamilyId.Father == null && family.FamilyId.Mother == fam.FamilyId.Mother) ||
					(fam.FamilyId.Mother == null && family.FamilyId.Father == fam.FamilyId.Father))
				{
					matchFamily = fam;
					return MatchType.partialMatch;
				}
			}
			matchFamily = null;
			return MatchType.noMatch;
		}

		/// <summary>
		/// Determines the gender of the specified person.
		/// </summary>
		/// <param name="consolidationTable"></param>
		/// <param name="person">The person whose gender is to be determined</param>
		/// <returns></returns>
		public Gender InferGender(ConsolidationTable consolidationTable, Person person)
		{
			AttributeCollection attributes = person.Attributes;
			// Male is returned when there is no gender attribute. Otherwise the highest-ranked one
			// wins, and on a tie the earlier one is kept.
			Gender gender = Gender.Male;
			int rank = -1;
			foreach (Attribute a in attributes.GetAttributeList(AttributeType.Gender))
			{
				GenderAttribute ga = a as GenderAttribute;
				if (ga != null && ga.Rank > rank)
				{
					gender = ga.Male ? Gender.Male : Gender.Female;
					rank = ga.Rank;
				}
			}
			return gender;
		}

		/// <summary>
		/// This method creates new comparison attributes for the person.
		/// </summary>
		/// <param name="comparisonAttribute">The comparison attribute to build from.</param>
		/// <param name="gender">The assumed gender of the person</param>
		/// <returns>A comparison information object</returns>
		public ComparisonInformation CreateComparisonInformation(ComparisonAttribute comparisonAttribute, Gender gender)
		{
			return null;
		}

		/// <summary>
		/// Gets the best attributes for the specified person.
		/// </summary>
		/// <param name="consolidationTable"></param>
		/// <param name="sourceAttributes"></param>
		/// <param name="person"></param>
		/// <returns></returns>
		public AttributeCollection GetBestAttributes (ConsolidationTable consolidationTable, AttributeCollection sourceAttributes, Person person)
		{
			return sourceAttributes;
		}
		#endregion

		#region private methods

		int ScoreNames(AttributeCollection attributes1, AttributeCollection attributes2)
		{
			int score = 0;
			ICollection<Attribute> names1 = attributes1.GetAttributeList(AttributeType.Name);
			ICollection<Attribute> names2 = attributes2.GetAttributeList(AttributeType.Name);
			int maxRank = 0;
			// This first pass only finds the highest rank, so the second pass normalizes against
			// the true maximum.
			foreach (NameAttribute name in names1) NormalizeRank(name.Rank, ref maxRank);
			foreach (NameAttribute name1 in names1)
			{
				int normalizedRank1 = NormalizeRank(name1.Rank, ref maxRank);
				// With ranks 800 and 300, the 300 normalizes to 375, below the default threshold,
				// and is skipped.
				if (normalizedRank1 > considerationThreshold)
				{
					int maxRank2 = 0;
					foreach (NameAttribute name in names2) NormalizeRank(name.Rank, ref maxRank2);
					foreach (NameAttribute name2 in names2)
					{
						int tmpScore = 0;
						int normalizedRank2 = NormalizeRank(name2.Rank, ref maxRank2);
						if (normalizedRank2 > considerationThreshold)
						{
							// Given name and surname are each worth 500 on an exact match; a null
							// name part never matches.
							if (name2.GivenName != null && name2.GivenName == name1.GivenName)
							{
								tmpScore += 500;							
							}
							if (name2.Surname != null && name2.Surname == name1.Surname)
							{
								tmpScore += 500;
							}
						}
						if (tmpScore > score)
						{
							score = tmpScore;
						}
					}
				}
			}
			return Math.Min(score, 1000);
		}

		int NormalizeRank(int rank, ref int maxRank)
		{
			int normalizedRank = 1000;
			if (rank > maxRank)
			{
				maxRank = rank;
			}
			else if (maxRank > 0)
			{
				// Integer division, e.g. rank 300 with max 800 gives 375. A rank that raises the
				// max, or any rank while max is 0 or below, gets 1000.
				normalizedRank  = (rank * 1000) / maxRank;
			}
			return normalizedRank;
		}

		int ScoreBirthDates(AttributeCollection attributes1, AttributeCollection attributes2)
		{
			ICollection<Attribute> dates1 = attributes1.GetAttributeList(AttributeType.BirthDate);
			ICollection<Attribute> dates2 = attributes2.GetAttributeList(AttributeType.BirthDate);
			foreach (EventDate date1 in dates1)
			{
				// Birth dates use the raw Rank against the same threshold, not a normalized one.
				// Only the year is compared, year 0 is treated as unknown, and any qualifying pair
				// with equal years scores the full 1000.
				if (date1.Rank > considerationThreshold)
				{
					foreach (EventDate date2 in dates2)
					{
						if (date2.Rank > considerationThreshold)
						{
							if (date2.Date.Year != 0 &&
									date2.Date.Year == date1. Date.Year)
							{
								return 1000;
							}
						}
					}
				}
			}
			return 0;
		}

		#endregion
	}
}
