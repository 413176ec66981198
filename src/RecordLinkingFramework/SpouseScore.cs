namespace RecordLinkingFramework
{
  /// <summary>
  /// For comparing a person with a spouse, we need an individual score (for the individual and parent/sib score) and then
  /// a separate score for comparing the two spouses with each other (that uses no parent or sibling data).
  /// </summary>
  internal class SpouseScore
  {
    /// <summary>
    /// The total score when adding the marriage score.
    /// </summary>
    private int spouseParentSibScore;

    /// <summary>
    /// The score for comparing the consistency of the spouse.
    /// </summary>
    private int spouseCategoryScore;

    /// <summary>
    /// The individual score for comparing the two spouse individuals if they are both present.
    /// </summary>
    private IndividualScore spouseIndividualScore;

    /// <summary>
    /// The defaults leave both scores at 0 with an empty IndividualScore, so a missing spouse
    /// contributes nothing.
    /// </summary>
    public SpouseScore()
    {
      spouseIndividualScore = new IndividualScore();
    }

    // The idea here is that pivot is the person making the match and the guess is if there is a spouse to match. Eg. the score comes one level closer to guess.
    public SpouseScore(ConsolidationTable consolidationTable, Person spouse1, Person spouse2, Person person1, Person person2, IndividualScore pivotIndividualScore, Score score)
      : this()
    {
      // If either spouse is null, the zero defaults are kept.
      if (spouse1 != null && spouse2 != null)
      {
        // The same source record means both people are linked to one spouse record, which is
        // treated as a certain spouse match.
        if (spouse1.Source == spouse2.Source)
        {
          if (person1.Parents.Count == 0 || person2.Parents.Count == 0)
          {
            // if either person has no parents, we'll just settle for name match to boost their score
            if (pivotIndividualScore.TotalScore > 0 && // both record aren't hard negative matches
                pivotIndividualScore.TotalScore < score.MinIndividualScore && // the two pivot records do not match (their score must be below threshold)
                pivotIndividualScore.NameScore >= score.MinIndividualScore)   // but they do have strong names
                                                                          // bump their score up to threshold which should result in a strong consolidation
            {
              // This changes the caller's pivot score. NameScore is at least MinIndividualScore
              // here, so the pivot's total is lifted to at least the threshold.
              pivotIndividualScore.TotalScore = pivotIndividualScore.NameScore;
            }
          }

          // if the spouses are a perfect match, it's as strong as a consolidation - we should not penalize 
          // for differing parents or siblings in this (because this is the same relationship).
          SpouseIndividualScore.TotalScore = score.MinIndividualScore;
          // Twice the threshold keeps parent/sib plus individual well above MinIndividualScore, so
          // the category is always 1 on this path.
          SpouseParentSibScore = score.MinIndividualScore * 2;
          SpouseCategoryScore = 1;
        }
        else
        {
          // two spouses with potentially different values
          SpouseIndividualScore = new IndividualScore(consolidationTable, spouse1, spouse2, false, score);

          // if the spouses aren't a strong match (don't have to say they conflict)
          // then skip the spouse family parent/sib match since there's no point, it's never going to get us 
          // to a strong consolidation for this person
          if (SpouseIndividualScore.TotalScore >= score.MinIndividualScore)
          {
            // if the spouses are at least a possible match, then dive into the spouse's parents and siblings
            IndividualScore thisSpouseIndividualScore;
            // The parent/sibling score is only computed when the spouses reach the threshold;
            // otherwise SpouseParentSibScore stays 0.
            IndividualScore parentSpouseIndividualScore;
            ChildrenScore spouseChildrenScore;
            SpouseParentSibScore = FamilyScore.ComputeParentSibScore(consolidationTable, spouse1, spouse2, score, out thisSpouseIndividualScore, out parentSpouseIndividualScore, out spouseChildrenScore);
          }

          // E.g. with threshold 500, individual 300 and parent/sib 0, the sum 300 < 500 gives
          // category -1.
          if ((SpouseParentSibScore + SpouseIndividualScore.TotalScore) < score.MinIndividualScore)
          {
            // here we have a very strong rejection of two people being spouses - everything either says or assumes that they're not married.
            // this means that it is very unlikely that a relative or their spouse, who don't have parents, would be 
            // consolidated with other relatives' spouses.
            SpouseCategoryScore = -1;
          }
          else
          {
            SpouseCategoryScore = 1;
          }
        }
      }
    }

    public int SpouseParentSibScore
    {
      get { return spouseParentSibScore; }
      set { spouseParentSibScore = value; }
    }

    public int SpouseCategoryScore
    {
      get { return spouseCategoryScore; }
      set { spouseCategoryScore = value; }
    }

    public IndividualScore SpouseIndividualScore
    {
      get { return spouseIndividualScore; }
      set { spouseIndividualScore = value; }
    }
    public override string ToString()
    {
      return string.Format("{0}, spouse parent/sib: {1}", this.spouseIndividualScore, this.spouseParentSibScore);
    }
  }
}
