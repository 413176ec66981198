using System;using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml; 

using SharedUtility;

using FTM.Shared.GlobalCachingProvider;

namespace RecordLinkingFramework
{
    /// <summary>
    /// This comparison engine uses a probability based scoring algorithm.
    /// </summary>
    internal class ProbabilisticComparisonEngine : ComparisonEngine, IDisposable
    {
        #region private data

        RecordLinkingOptions options;

        Weights weights;
        Score score;
        bool compareRelatives;
        #endregion
		
		#region constants
        /// <summary>
        /// This is the value that is returned by compare when xml extensions are bad.
        /// </summary>
		public const int BadScore = -232000;
        /// <summary>
        /// This is a value that is returned when no value can be determined.
        /// </summary>
		public const int NoScore = Int32.MinValue;

		/// <summary>
		/// Minimum gap between the male and female weights of a name that is positive for both,
		/// before that name counts toward one gender.
		/// </summary>
		public const int MinimumNameScore = 29;
		#endregion

		#region constructors
        /// <summary>
        /// Creates a ProbabilisticComparisonEngine
        /// </summary>
        /// <param name="configElement"></param>
        /// <param name="componentManager"></param>
        public ProbabilisticComparisonEngine(XmlElement configElement, ComponentManager componentManager)
            : this(configElement, componentManager, ComponentManager._cachingProvider)
        {
        }

        /// <summary>
        /// Create a Probablistic Comaparison Engine
        /// </summary>
        /// <param name="configElement">comparison engine  configration information</param>
        /// <param name="componentManager"></param>
        /// <param name="cachingProvider"></param>
        public ProbabilisticComparisonEngine(XmlElement configElement, ComponentManager componentManager, ICachingProvider cachingProvider)
        {
            options = new RecordLinkingOptions(configElement);
            // Defaults are individual 110, family 400, and relatives compared. Both thresholds are
            // fixed into Score here, while CompareRelatives can still be changed later through the
            // property.
            int minIndividualScore = options.GetOptionInt(Options.MinIndividualScore,
                                                          110);
		    int minFamilyScore = options.GetOptionInt(Options.MinFamilyScore,
													  400);
			compareRelatives = options.GetOptionBool(Options.CompareRelatives, true);

			string weightTableLocation = SharedUtility.IOUtil.DetermineRequiredDirectory(options.GetOption(Options.WeightTableLocation, "WeightTables"), "NameTable", "RecordLinkingFramework.dll");

            weights = new Weights(weightTableLocation, cachingProvider);

            score = new Score(weights, minIndividualScore, minFamilyScore);

            Monitor.Event(MonitorEvent.Unspecified, SharedUtility.ReportingLevel.Info, "ProbabilisticComparisonEngine, minIndividualScore: " + minIndividualScore + ", minFamilyScore: " + minFamilyScore + ", Weights: " + weightTableLocation);

        }
        #endregion

        #region properties
        static class Options
        {
            public const string MinIndividualScore				= "minIndividualScore";
            public const string MinFamilyScore					= "minFamilyScore";
            public const string WeightTableLocation				= "weightTableLocation";
            public const string CompareRelatives				= "compareRelatives";
        }

        /// <summary>
        /// If this is set to true, the comparison engine will compare relatives of people to help determine
        /// the match score.
        /// </summary>
        public bool CompareRelatives { get => compareRelatives; set => compareRelatives = value; }
        #endregion
		#region IDisposable Members

        /// <summary>
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
            // This is the only place Weights.Cleanup is called.
            weights.Cleanup();
        }
        #endregion


        
		#region ComparisionEngine Members
        /// <summary>
        /// Compares the two people and gets a score.
        /// </summary>
        /// <param name="consolidationTable"></param>
        /// <param name="person1">First person to be compared</param>
        /// <param name="person2">Second person to be compared</param>
        /// <returns>A score between 0 and 1000</returns> 
		public Int32 ComparePeople(ConsolidationTable consolidationTable, Person person1, Person person2)
        {
            return ComparePeople(consolidationTable, person1, person2, true);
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
			FamilyRelation[] famArray = families.ToFamilyRelationArray();
			// The first family in array order that matches either way is returned, so a partial
			// match early in the list wins over a full match later.
			foreach (FamilyRelation fam in famArray)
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
					// Partial: one of the two families lacks a parent and the remaining parent is
					// the same. The candidate from the list is returned, not the input family.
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
			Gender gender = Gender.Unknown;
			if (person != null)
			{
				ICollection<Attribute> genderAttributeCollection = person.Attributes.GetAttributeList(AttributeType.Gender);
				// Only a single gender attribute is used directly; none or several fall through to
				// inference from names.
				if (genderAttributeCollection.Count == 1)
				{
					foreach (GenderAttribute genderAttribute in genderAttributeCollection)
					{
						gender = genderAttribute.Male ? Gender.Male : Gender.Female;
						break;
					}
				}
				if (gender == Gender.Unknown)
				{
					// Count up the number of male and female names for this person.
					// Use that as an indicator of gender.
					int maleCount = 0;
					int femaleCount = 0;
					foreach (NameAttribute name in person.Attributes.GetAttributeList(AttributeType.Name))
					{
						Gender nameGender = InferGenderFromName(name.GivenName);
						if (nameGender == Gender.Male)
						{
							maleCount++;
						}
						else if (nameGender == Gender.Female)
						{
							femaleCount++;
						}
					}
					// A tie, including a person with no names, falls back to the spouses, but only
					// when a consolidation table is given.
					if (maleCount != femaleCount)
					{
						gender = maleCount > femaleCount ? Gender.Male : Gender.Female;
					}
					else if (consolidationTable != null)
					{
						// Use the genders of the spouses as an indicator
						if (person.Marriages.Count > 0)
						{
							// Each spouse with a known gender overwrites the result with the
							// opposite gender, so the last such spouse in Marriages decides.
							foreach (FamilyRelation marriage in person.Marriages)
							{
								SourceRecord spouseId = marriage.FamilyId.GetSpouse(person.Source);
								Person spouse = consolidationTable.GetPerson(spouseId);
								if (spouse != null)
								{
									GenderAttribute attr = (GenderAttribute) spouse.Attributes.GetBestAttribute(AttributeType.Gender);
									if (attr != null)
									{
										if (attr.Male)
										{
											gender = Gender.Female;
										}
										else
										{
											gender = Gender.Male;
										}
									}
								}
							}
						}
					}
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
			return score.CreateComparisonInformation(comparisonAttribute, gender);
		}

		/// <summary>
		/// Gets the best attributes for the specified person.
		/// </summary>
		/// <param name="consolidationTable"></param>
		/// <param name="sourceAttributes"></param>
		/// <param name="person"></param>
		/// <returns></returns>
		public AttributeCollection GetBestAttributes(ConsolidationTable consolidationTable, AttributeCollection sourceAttributes, Person person)
		{
			AttributeCollection newAttributes = new AttributeCollection();
			foreach (LinkedList<Attribute> attributes in sourceAttributes.AttributeLists)
			{
				// Each list is dispatched on its first element, so every list must be non-empty
				// and hold a single attribute type. Names are reduced using person.Gender, so
				// person must not be null.
				if (attributes.First.Value is NameAttribute)
				{
					score.GetBestNames(newAttributes, consolidationTable, attributes, person.Gender);
					continue;
				}
				if (attributes.First.Value is EventDate)
				{
					score.GetBestAttributes(newAttributes, attributes);
				}
				else if (attributes.First.Value is EventPlace)
				{
					score.GetBestAttributes(newAttributes, attributes);
				}
				else
				{
					// Attribute types other than names, dates and places are copied over whole.
					newAttributes.Add(attributes);
				}

			}
			return newAttributes;
		}
		#endregion

		#region private methods
        /// <summary>
        /// Compares the two people and gets a score.
        /// </summary>
        /// <param name="consolidationTable"></param>
        /// <param name="person1">First person to be compared</param>
        /// <param name="person2">Second person to be compared</param>
        /// <param name="normalizeResult"></param>
        /// <returns>A score between 0 and 1000</returns> 
		public Int32 ComparePeople(ConsolidationTable consolidationTable, Person person1, Person person2, bool normalizeResult)
		{
			int result = 1000;

			if (person1 == null || person2 == null)
			{
				// Nulls are rejected before the equality check, which would otherwise call Equals
				// on a null person1.
				throw new Exception(ProjectStrings.PersonCannotBeNull);
			}

		    // Equal people skip scoring and keep the starting 1000, which scaling leaves at 1000.
		    if (!person1.Equals(person2))
		    {
		        IndividualScore individualScore = new IndividualScore(consolidationTable, person1, person2, false, score);

		        FamilyScore familyScore = null;
		        // Siblings get family scoring whatever their individual score, and FamilyScore is
		        // built in sibling mode for them.
		        if (compareRelatives && FamilyScore.PersonsAreSibs(person1, person2))
		        {
		            familyScore = new FamilyScore(consolidationTable, person1, person2, individualScore, true, score);

		            result = familyScore.Score + individualScore.TotalScore;
		        }
		        else
		        {
		            // Without a sibling link, family scoring runs only when the pair already looks
		            // plausible. That means the total reaches MinIndividualScore, or the total is
		            // positive and the name score alone reaches it. With the default 110, a total
		            // of 50 and a name score of 120 still gets the family score added.
		            if (compareRelatives && (individualScore.TotalScore >= score.MinIndividualScore ||
		                                     (individualScore.TotalScore > 0 &&
		                                      individualScore.NameScore >= score.MinIndividualScore)))
		            {
		                familyScore = new FamilyScore(consolidationTable, person1, person2, individualScore, false, score);
		                result = familyScore.Score + individualScore.TotalScore;
		            }
		            else
		            {
		                result = individualScore.TotalScore;
		            }
		        }

		        if (Monitor.IsMonitoring(SharedUtility.ReportingLevel.Verbose))
		        {
		            string resultText = string.Format("{0} {1} = {2} {3} {4}",
		                                              person1, person2, result, (individualScore != null)
		                                                                            ? "\n  Indv: " + individualScore
		                                                                            : "",
		                                              (familyScore != null) ? "\n  Family: " + familyScore : "");
		            Monitor.Event(MonitorEvent.PeopleCompared, SharedUtility.ReportingLevel.Verbose,
		                          resultText);
		        }
			}

			// Without normalization the raw sum is returned, which can be below zero or above
			// 1000.
			if (normalizeResult)
			{
				result = ScaleScore(result);
			}

			return result;
		}

		/// <summary>
		/// Converts our local score to a value between 0 and 1000 scale. If our score
		/// is less than the min score, then the score is 0. If the score is greater than
		/// 1000, it is capped at 1000.
		/// </summary>
		/// <param name="ourScore"></param>
		/// <returns></returns>
		private int ScaleScore(int ourScore)
		{
			// The floor is MinIndividualScore even when a family score was added. With 110, a raw
			// 90 becomes 0, 600 stays 600 and 1250 becomes 1000.
			int normalScore = ourScore;
			if (normalScore < score.MinIndividualScore)
			{
				normalScore = 0;
			}
			else if (normalScore > 1000)
			{
				normalScore = 1000;
			}
			return normalScore;
		}

		/// <summary>
		/// Attempts to infer what gender a person is based on their name.
		/// </summary>
		/// <param name="name">Person's name</param>
		/// <returns>Guessed gender of person from their name</returns>
		private Gender InferGenderFromName(string name)
		{
			Gender gender = Gender.Unknown;
			if (name != null)
			{
				// Consecutive spaces yield empty entries, and those are still looked up.
				string[] names = name.Split(' ');	// Separate names.  This should take care of cases 
													// where there is more than one given name 
				int maleCount = 0;
				int femaleCount = 0;
				for (int i = 0; i < names.Length; i++)
				{
					int femaleWeight;
					int maleWeight;
					score.GetNameWeights(names[i], out femaleWeight, out maleWeight);
					// Opposite signs give a clear vote. A zero weight on either side never counts
					// toward a gender.
					if (femaleWeight > 0 && maleWeight < 0)
					{
						femaleCount++;
					}
					else if (maleWeight > 0 && femaleWeight < 0)
					{
						maleCount++;
					}
					else if (maleWeight > 0 && femaleWeight > 0 && Math.Abs(maleWeight - femaleWeight) >= MinimumNameScore)
					{
						if (maleWeight > femaleWeight)
						{
							maleCount++;
						}
						else
						{
							femaleCount++;
						}
					}
				}
				// A tie, including no recognised names at all, leaves the gender Unknown.
				if (maleCount > femaleCount)
				{
					gender = Gender.Male;
				}
				else if (femaleCount > maleCount)
				{
					gender = Gender.Female;
				}
			}
			return gender;
		}

		#endregion
	}
}
