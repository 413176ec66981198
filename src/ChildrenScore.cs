using System;

namespace RecordLinkingFramework
{
	class ChildrenScore
	{
		int childFinalScore;
		int childCategoryScore;
		int maxChildrenToCompare;

		public ChildrenScore(ConsolidationTable consolidationTable,
			FamilyRelation family1,
			FamilyRelation family2,
			Person pivot1,
			Person pivot2,
			Score score)
		{
			if (family1.Children.Count != 0 && family2.Children.Count != 0)
			{
				ChildRelation [] children1, children2;
				// The smaller family's children become the rows, so the greedy pairing below runs
				// once per child of the smaller set. MaxChildrenToCompare keeps the full child
				// count, even though with a pivot each array holds one fewer.
				if (family1.Children.Count < family2.Children.Count)
				{
					children1 = GetChildSet(family1, pivot1);
					children2 = GetChildSet(family2, pivot2);
					MaxChildrenToCompare = family1.Children.Count;
				}
				else
				{
					children2 = GetChildSet(family1, pivot1);
					children1 = GetChildSet(family2, pivot2);
					MaxChildrenToCompare = family2.Children.Count;
				}
				int [,] scores = new int[children1.Length,children2.Length];
				
				for (int i = 0; i < children1.Length; i++)
				{
					Person person1 = consolidationTable.GetPerson(children1[i].Child);
					for (int j = 0; j < children2.Length; j++)
					{
						Person person2 = consolidationTable.GetPerson(children2[j].Child);
						scores[i,j] = new IndividualScore(consolidationTable, person1, person2, false, score).TotalScore;
						// A very poor pair is raised to -MinIndividualScore so one bad child
						// cannot dominate the average. int.MinValue is left alone because the
						// greedy search below never picks a pair with that score.
						if(scores[i,j] <= ProbabilisticComparisonEngine.BadScore && scores[i,j] > int.MinValue)
							scores[i,j] = -score.MinIndividualScore;
					}
				}
				int compositeScore  = 0;
				int childMatchCount = 0;
				// Greedy one-to-one pairing: each pass takes the highest remaining pair, then
				// nulls both children so neither is paired again. There are at most
				// children1.Length passes.
				for(int i=0; i<children1.Length; i++)
				{
					int maxScore = int.MinValue;
					int index1 = 0, index2 = 0;

					// Find maximum score among sibling scores
					for (int j=0; j<children1.Length; j++)
					{
						if(children1[j] != null)
						{
							for(int k=0; k<children2.Length; k++)
							{
								if(children2[k] != null)
								{
									if(maxScore < scores[j,k])
									{
										maxScore = scores[j,k];
										index1 = j;
										index2 = k;
									}
								}
							}
						}
					}

					// At the end if we have found sibling to be consdered null then no more sibling to match and hence break
					if(maxScore <= int.MinValue)
					{
						break;
					}
					else
					{
						// Making both sibling null after their current sibling match
						children1[index1] = null;
						children2[index2] = null;
						compositeScore += maxScore;
						// Increasing childMatch count only if match is significant enough
						// We need this count to determine if we have significant number of sibling match or not 
						// which we are using later to consider low matc occourance as insignificant
						if(maxScore >= score.MinIndividualScore)
							childMatchCount++;
					}
					
				}
				// Average child score based on numbe of childrens
				ChildFinalScore = compositeScore/children1.Length;
				// No childscore
				if(ChildFinalScore == 0)
				{
					// Integer division truncates, so a small total such as 2 over 3 children
					// averages to 0 and the category stays neutral.
					ChildrenCategoryScore = 0;
					return;
				}
					// When childFinalScore is not significant
				else if(ChildFinalScore < score.MinIndividualScore)
				{
					// Considering insignificant score is more childfinal score is very poor and doesn't match at all
					if(children1.Length >= 3)
					{
						// With 3 or more compared children, a weak average is lowered to at least
						// -2*MinIndividualScore with category -2; with fewer, to
						// -MinIndividualScore with category -1. For example, with
						// MinIndividualScore 10 and 3 children, an average of -5 becomes -20.
						if(ChildFinalScore > -score.MinIndividualScore*2)
							ChildFinalScore = -score.MinIndividualScore*2;
						ChildrenCategoryScore = -2;
					}
					else
					{
						if(ChildFinalScore > -score.MinIndividualScore)
							ChildFinalScore = -score.MinIndividualScore;
						ChildrenCategoryScore = -1;
					}
					return;
				}
				// This will happen when we have some childs that are too significant Score
				else
				{
					ChildrenCategoryScore = 1;
				}
			}
		}

		public int ChildFinalScore
		{
			get { return childFinalScore; }
			set { childFinalScore = value; }
		}

		public int ChildrenCategoryScore
		{
			get { return childCategoryScore; }
			set { childCategoryScore = value; }
		}

		public int MaxChildrenToCompare
		{
			get { return maxChildrenToCompare; }
			set { maxChildrenToCompare = value; }
		}

		public override string ToString()
		{
			return String.Format("ChildScore: {0}, categoryScore: {1}", childFinalScore, childCategoryScore);
		}

		/// <summary>
		/// With a pivot, the result holds every child except the pivot, so its length is Count-1.
		/// Finding more than Count-1 non-pivot children means the pivot was not in the sibship,
		/// which throws.
		/// </summary>
		static ChildRelation [] GetChildSet(FamilyRelation familyRelation, Person pivot)
		{
			ChildRelation[] set; 
			if(pivot == null)
				set = familyRelation.Children.ToChildRelationArray();
			else
			{
				int found = 0;
				set = new ChildRelation[familyRelation.Children.Count-1];
				foreach(ChildRelation childRelation in familyRelation.Children)
				{
					if(childRelation.Child != pivot.Source)
					{
						if(found >= set.Length)
						{
							throw new Exception("GetChildList called with a pivot not in the sibship.  Pivot: " + pivot.Source + " family: " + familyRelation);
						}
						set[found] = childRelation;
						found++;
					}
				}
			}
			return set;
		}
	}
}
