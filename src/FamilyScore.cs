/*
 * Scores how well the family context of two persons agrees, using their parents and siblings and
 * also their marriages, meaning spouses and children. The constructor takes one of two paths,
 * chosen by areSiblings. The person path adds a parent/sibling score from ComputeParentSibScore to
 * the best marriage score from ComputeSpouseChildrenScore. ComputeSpouseChildrenScore tries each
 * pairing of the two persons' marriages through ComputeMarriageScore, which builds a SpouseScore
 * and a ChildrenScore for the pair. The sub-scores, the chosen best marriage and the marriage
 * counters are kept in fields so that ToString can report them after the constructor returns.
 */
using System;

namespace RecordLinkingFramework
{
	class FamilyScore
	{
		int totalScore;
		/// <summary>
		/// The caller's individual score for the two persons. The sibling path needs its TotalScore
		/// to be at least MinIndividualScore, and it is passed on to every SpouseScore that gets
		/// built.
		/// </summary>
		IndividualScore pivotScore;
		int parentSibScore;
		int spouseChildScore;
		/// <summary>
		/// Both counters keep growing across every marriage pair tried. A pair counts as matched
		/// when its score is at least MinIndividualScore or exactly zero.
		/// </summary>
		int numberMarriagesTried;
		int numberMarriagesMatched;
		/// <summary>
		/// Taken from the highest-scoring marriage pair. They stay null when there are no
		/// marriages, or when the best pair was one shared marriage, because ComputeMarriageScore
		/// builds no sub-scores in that case.
		/// </summary>
		SpouseScore bestSpouseScore;
		ChildrenScore bestChildrenScore;
		/// <summary>
		/// Filled through the out parameters of ComputeParentSibScore and read only by ToString.
		/// </summary>
		IndividualScore fatherScore;
		IndividualScore motherScore;
		ChildrenScore sibChildScore;

		public FamilyScore(ConsolidationTable consolidationTable, Person person1, Person person2, 
			IndividualScore pivotScore, bool areSiblings, Score score)
		{
			this.pivotScore = pivotScore;
			if(areSiblings)
				ComputeSibFamilyScore(consolidationTable, person1, person2, score);
			else
				ComputePersonFamilyScore(consolidationTable, person1, person2, score);
		}

		public int Score
		{
			get { return totalScore; }
			set { totalScore = value; }
		}

		public int NumberMarriagesTried
		{
			get { return numberMarriagesTried; }
			set { numberMarriagesTried = value; }
		}

		public int NumberMarriagesMatched
		{
			get { return numberMarriagesMatched; }
			set { numberMarriagesMatched = value; }
		}

		public int ParentSibScore
		{
			get { return parentSibScore; }
			set { parentSibScore = value; }
		}

		public IndividualScore PivotScore
		{
			get { return pivotScore; }
			set { pivotScore = value; }
		}


		public int SpouseChildScore
		{
			get { return spouseChildScore; }
			set { spouseChildScore = value; }
		}
		
		public override string ToString()
		{
			string motherString = (motherScore != null) ? "\r\n    Mother: " + motherScore.ToString() : "";
			string fatherString = (fatherScore != null) ? "\r\n    Father: " + fatherScore.ToString() : "";
			string sibString    = (sibChildScore != null) ? "\r\n    Sibs: " + sibChildScore.ToString() : "";
			string spouseString = (bestSpouseScore != null) ? "\r\n    Spouse: " + bestSpouseScore.ToString() : "";
			string childString  = (bestChildrenScore != null) ? "\r\n    Children: " + bestChildrenScore.ToString() : "";
			return totalScore + motherString + fatherString + sibString 
				+ spouseString + childString;
		}

		void ComputePersonFamilyScore(ConsolidationTable consolidationTable, 
			Person person1, Person person2, Score score)
		{
			
			// A person compared with itself gets MinFamilyScore straight away, without looking at
			// any relatives.
			if(!person1.Equals(person2))
			{
				parentSibScore = ComputeParentSibScore(consolidationTable, person1, person2, score,
					out fatherScore, out motherScore, out sibChildScore);

				ComputeSpouseChildrenScore(consolidationTable, person1, person2, false, score);
				
				// When both the parent side and the marriage side are negative, the pair is
				// rejected outright instead of summing the two negatives.
				if(parentSibScore < 0 && spouseChildScore < 0)
					totalScore = ProbabilisticComparisonEngine.BadScore;
				// If person is include enough to consider that parents don't match and done have any match in children. 
				else if(parentSibScore == 0 && bestChildrenScore != null 
					&& bestSpouseScore.SpouseCategoryScore == 0
					&& bestChildrenScore.MaxChildrenToCompare == 1 
					&& bestChildrenScore.ChildFinalScore < -score.MinIndividualScore)
				{
					// Here the lone child's negative score is subtracted back out. For example,
					// spouseChildScore -40 with ChildFinalScore -40 gives a total of 0.
					totalScore = spouseChildScore - bestChildrenScore.ChildFinalScore;
				}
				else
					totalScore = parentSibScore + spouseChildScore;
			}
			else
				totalScore = score.MinFamilyScore;
		}

		/// <summary>
		/// The two persons are taken as matching siblings if SiblingsMatch holds. Failing that,
		/// they also match when the pivot is significant, both have marriages and the marriage
		/// score is above MinIndividualScore. The parent part is then fixed at twice
		/// MinIndividualScore, so with MinIndividualScore 10 the total is spouseChildScore + 20.
		/// </summary>
		void ComputeSibFamilyScore(ConsolidationTable consolidationTable, Person person1, Person person2, 
			 Score score)
		{
			ComputeSpouseChildrenScore(consolidationTable, person1, person2, true, score);
			bool siblingsMatch = false;
			if (SiblingsMatch(consolidationTable, person1, person2, score))
				siblingsMatch = true;
			else if(pivotScore.TotalScore >= score.MinIndividualScore && person1.Marriages.Count > 0 
				&& person2.Marriages.Count > 0 && spouseChildScore > score.MinIndividualScore)
			{
				siblingsMatch = true;
			}
			else
				totalScore = ProbabilisticComparisonEngine.BadScore;
			if(pivotScore.TotalScore >= score.MinIndividualScore && siblingsMatch)
			{
				parentSibScore = score.MinIndividualScore*2;
				totalScore = spouseChildScore + parentSibScore;
			}
		}

		void ComputeSpouseChildrenScore(ConsolidationTable consolidationTable, 
			Person person1, Person person2, bool areSibs, Score score)
		{
			int totalInsignificantScore = 0;
			// Starting at int.MinValue means any real pair score replaces it. It still equals
			// int.MinValue afterwards only if no pair was tried.
			int score4BestMarriage = int.MinValue;
			int score4Marriage = 0;
			FamilyRelation [] marriages1 = person1.Marriages.ToFamilyRelationArray();
			foreach (FamilyRelation marriage1 in marriages1)
			{
				// This test runs only once per marriage of person1. A best score above
				// MinFamilyScore skips that person's remaining marriages. A shared marriage scores
				// exactly MinFamilyScore, so on its own it does not trigger the skip.
				if (score4BestMarriage > score.MinFamilyScore) // come out if we have already reached maxscore
						break;
				FamilyRelation [] marriages2 = person2.Marriages.ToFamilyRelationArray();
				foreach (FamilyRelation marriage2 in marriages2)
				{
					SpouseScore spouseScore;
					ChildrenScore childrenScore;
					score4Marriage = ComputeMarriageScore(consolidationTable,
						marriage1, marriage2, person1, person2, 
						score,
						out spouseScore, out childrenScore);
					NumberMarriagesTried++;
					if (score4Marriage > score4BestMarriage)
					{
						score4BestMarriage = score4Marriage;
						bestSpouseScore = spouseScore;
						bestChildrenScore = childrenScore;
					}
					
					// A score of zero counts as matched, not as insignificant.
					if(score4Marriage < score.MinIndividualScore && score4Marriage != 0)
					{
						totalInsignificantScore += score4Marriage;
					}
					else
					{
						NumberMarriagesMatched++;
					}
				}
			}
			if(score4BestMarriage != int.MinValue && NumberMarriagesMatched>0)
			{
				SpouseChildScore = score4BestMarriage;
			}
			else
			{
				// For persons that actually have marraige but no one is significant enough, and atleast one were tried to match
				if(NumberMarriagesTried>0 && NumberMarriagesTried!=NumberMarriagesMatched)
				{
					// With no matched pair, the result is the average of the insignificant scores.
					// For example, 2 pairs tried, 0 matched and a sum of -60 gives -30. A person
					// with no marriages leaves SpouseChildScore at 0.
					int totalSubmittedMarrigaes = NumberMarriagesTried - NumberMarriagesMatched;
					SpouseChildScore = totalInsignificantScore/totalSubmittedMarrigaes;
				}
			}
		}

		int ComputeMarriageScore(ConsolidationTable consolidationTable, 
			FamilyRelation marriage1, FamilyRelation marriage2, Person person1, Person person2, 
			Score score,
			out SpouseScore spouseScore, out ChildrenScore childrenScore)
		{
			spouseScore = null;
			childrenScore = null;
			int score4Marriage = 0;

			// One shared marriage returns MinFamilyScore and leaves both out parameters null.
			if (marriage1.Equals (marriage2))
				score4Marriage = score.MinFamilyScore;
			else
			{
				Person father1 = consolidationTable.GetPerson(marriage1.FamilyId.Father);
				Person father2 = consolidationTable.GetPerson(marriage2.FamilyId.Father);
				Person mother1 = consolidationTable.GetPerson(marriage1.FamilyId.Mother);
				Person mother2 = consolidationTable.GetPerson(marriage2.FamilyId.Mother);
				spouseScore = new SpouseScore();
				// If a father is one of the two persons, the mothers are compared as spouses.
				// Otherwise, if a mother is one of them, the fathers are compared. If neither
				// holds, the SpouseScore built with no arguments is used.
				if(father1 != null && father2 != null &&
					(father1.Source == person1.Source || father1.Source == person2.Source))
				{
					if(mother1 != null && mother2 != null)
						spouseScore = new SpouseScore(consolidationTable, mother1, mother2, 
							person1, person2, pivotScore, score);
				}
				else if(mother1 != null && mother2 != null &&
					(mother1.Source == person1.Source || mother1.Source == person2.Source))
				{
					spouseScore = new SpouseScore(consolidationTable, father1, father2, 
						person1, person2, pivotScore, score);
				}

				// Both pivots are null, so every child of both marriages is compared.
				childrenScore = new ChildrenScore(consolidationTable, marriage1, marriage2, 
					null, null, score);

				int totalCategoryScore = spouseScore.SpouseCategoryScore + childrenScore.ChildrenCategoryScore;
				// When the spouse and children category scores sum to zero or more, the children's
				// score is added to the spouse score.
				if(totalCategoryScore >= 0)
				{
					score4Marriage = spouseScore.SpouseParentSibScore + spouseScore.SpouseIndividualScore.TotalScore 
						+ childrenScore.ChildFinalScore;
				}
				else
				{
					score4Marriage = spouseScore.SpouseParentSibScore + spouseScore.SpouseIndividualScore.TotalScore;
					// Otherwise the lower of the spouse part and the children part is taken. When
					// both categories are negative, a weak result is pushed down to
					// -3×MinIndividualScore, so with a minimum of 10, a score of -12 becomes -30.
					score4Marriage = Math.Min(score4Marriage, childrenScore.ChildFinalScore);
					if(score4Marriage < score.MinIndividualScore && spouseScore.SpouseCategoryScore < 0 
						&& childrenScore.ChildrenCategoryScore < 0 && score4Marriage > -score.MinIndividualScore*3 )
						score4Marriage = -score.MinIndividualScore*3;
				}
			}
			return score4Marriage;
		}

		
		public static bool PersonsAreSibs(Person person1, Person person2)
		{
			// The two persons count as siblings only if both have parents, their best parent
			// families are equal and their sources share a DbId.
			if ((person1.Parents.Count > 0) && (person2.Parents.Count > 0)
				&& (BestParents(person1).Equals(BestParents(person2)))
				&& (person1.Source.DbId == person2.Source.DbId) )
				return true;
			else
				return false;
		}

		/// <summary>
		/// A person compared with itself gets 2×MinIndividualScore if it has parents, else 0.
		/// Siblings from the same family get 0 when SiblingsMatch holds, else BadScore. Otherwise
		/// the best parent families are compared father to father and mother to mother. The sibling
		/// sets are compared only when both families have more than one child, so that the sets
		/// left after removing each person are not empty.
		/// </summary>
		public static int ComputeParentSibScore(ConsolidationTable consolidationTable, Person person1, Person person2, Score score, 
			out IndividualScore fatherScore, out IndividualScore motherScore, out ChildrenScore sibChildScore)
		{
			int score4Parents = 0;
			fatherScore = null;
			motherScore = null;
			sibChildScore = null;
			if (person1.Equals(person2))
			{
				if (person1.Parents.Count > 0)
					score4Parents = score.MinIndividualScore*2;
				else
					score4Parents = 0;
			}
			else
			{
				if (PersonsAreSibs(person1, person2))
				{
					if (!SiblingsMatch(consolidationTable, person1, person2, score))
						score4Parents = ProbabilisticComparisonEngine.BadScore;
				}
				else
				{
					FamilyRelation relation1 = BestParents(person1);
					FamilyRelation relation2 = BestParents(person2);
					if (relation1 != null && relation2 != null)
					{
						int sibSetCategoryScore = 0;
						fatherScore = new IndividualScore(consolidationTable, relation1.FamilyId.Father, 
							relation2.FamilyId.Father, false, score);
						motherScore = new IndividualScore(consolidationTable, relation1.FamilyId.Mother, 
							relation2.FamilyId.Mother, false, score);

						if (relation1.Children.Count > 1 && relation2.Children.Count > 1)
						{
							sibChildScore = new ChildrenScore(consolidationTable, relation1, relation2, person1, person2, score);
							sibSetCategoryScore = sibChildScore.ChildrenCategoryScore;
						}
						// If both parents and the sibling set give a zero category, the score
						// stays 0.
						if (fatherScore.MatchResult != 0 || motherScore.MatchResult != 0 || sibSetCategoryScore != 0)
						{
							// When one parent is below the threshold and the other is above it
							// with a total over MinFamilyScore, the weaker parent's MatchResult is
							// set to -1.
							if(motherScore.MatchResult == (int) MatchScore.ScoreBelowThreshold && fatherScore.MatchResult == (int) MatchScore.ScoreAboveThreshold 
								&& fatherScore.TotalScore > score.MinFamilyScore)
							{
								motherScore.MatchResult = -1;
							}
							else if(fatherScore.MatchResult == (int) MatchScore.ScoreBelowThreshold && motherScore.MatchResult == (int) MatchScore.ScoreAboveThreshold 
								&& motherScore.TotalScore > score.MinFamilyScore)
							{
								fatherScore.MatchResult = -1;
							}
								
							int totalCategoryScore = fatherScore.MatchResult + motherScore.MatchResult;
							
							if(sibSetCategoryScore > 0)
								totalCategoryScore += sibSetCategoryScore;

							if (totalCategoryScore > 0)
								score4Parents = fatherScore.TotalScore + motherScore.TotalScore;
							else
							{
								// A non-positive category takes the lower parent score. A positive
								// minimum, such as 5 from father 15 and mother 5, becomes
								// -MinFamilyScore. When all three categories are negative, the
								// result is capped at -MinFamilyScore at most.
								score4Parents = Math.Min(fatherScore.TotalScore, motherScore.TotalScore);
								if(score4Parents > 0)
									score4Parents = -score.MinFamilyScore;
								else if(fatherScore.MatchResult < 0 && motherScore.MatchResult < 0 && sibSetCategoryScore<0
									&& score4Parents > -score.MinFamilyScore)
									score4Parents = -score.MinFamilyScore;
							}
						}
					}

				}
			}
			return score4Parents;
		}

		static bool SiblingsMatch(ConsolidationTable consolidationTable, Person person1, Person person2, Score score)
		{
			IndividualScore individualScore = new IndividualScore(consolidationTable, person1, person2, true, score);
			bool match = false;
			// Scored with the sibling flag set, so the pair matches on any non-negative total.
			if (individualScore.TotalScore >= 0)
				match = true;
			return match;
		}

		static FamilyRelation BestParents(Person person)
		{
			// Can be null, which is why callers check relation1 and relation2 before using them.
			var relation = (FamilyRelation)person.Parents.GetBestRelation();
			return relation;
		}
	}
}
