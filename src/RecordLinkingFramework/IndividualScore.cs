/*
 * Scores how likely two people are to be the same individual. ComputeScore rejects pairs that
 * conflict on gender, or that set a married person against an unmarried one who died young.
 * Otherwise it adds up name, birth and death date, and place scores from the Score object. Finally
 * it sorts the total into zero, below threshold or above threshold. Each component goes through
 * AccumulateScore, which keeps the part, counts it as matched or mismatched and adds it to the
 * total.
 */
using System;

namespace RecordLinkingFramework
{
  internal class IndividualScore
  {
    private int totalScore;
    /// <summary>
    /// int.MinValue marks a component that was never scored; ToString leaves such parts out.
    /// </summary>
    private int nameScore = int.MinValue;
    private int birthDateScore = int.MinValue;
    private int birthPlaceScore = int.MinValue;
    private int deathDateScore = int.MinValue;
    private int deathPlaceScore = int.MinValue;
    private int numFieldsMatched = 0;
    private int numFieldsMismatched = 0;
    private int matchResult;

    public IndividualScore()
    {
    }

    /// <summary>
    /// If either person cannot be found, ComputeScore never runs: TotalScore stays 0 and
    /// MatchResult keeps its default.
    /// </summary>
    public IndividualScore(ConsolidationTable consolidationTable, SourceRecord id1, SourceRecord id2, bool areSiblings, Score score)
    {
      Person person1 = consolidationTable.GetPerson(id1);

      if (person1 != null)
      {
        Person person2 = consolidationTable.GetPerson(id2);

        if (person2 != null)
        {
          ComputeScore(consolidationTable, person1, person2, areSiblings, score);
        }
      }
    }

    public IndividualScore(ConsolidationTable consolidationTable, Person person1, Person person2, bool areSiblings, Score score)
    {
      ComputeScore(consolidationTable, person1, person2, areSiblings, score);
    }

    public int MatchResult
    {
      get { return matchResult; }
      set { matchResult = value; }
    }

    public int TotalScore
    {
      get {return totalScore;}
      // Setting TotalScore directly leaves the match and mismatch counts unchanged.
      set {totalScore = value;}
    }
    public int NameScore
    {
      get { return nameScore; }
      // Each set adds to TotalScore and to the counts, so setting a component twice counts it
      // twice.
      set { AccumulateScore(value, ref nameScore); }
    }

    public int BirthDateScore
    {
      get { return birthDateScore; }
      set { AccumulateScore(value, ref birthDateScore); }
    }

    public int BirthPlaceScore
    {
      get { return birthPlaceScore; }
      set { AccumulateScore(value, ref birthPlaceScore); }
    }

    public int DeathDateScore
    {
      get { return deathDateScore; }
      set { AccumulateScore(value, ref deathDateScore); }
    }

    public int DeathPlaceScore
    {
      get { return deathPlaceScore; }
      set { AccumulateScore(value, ref deathPlaceScore); }
    }

    public int NumFieldsMatched
    {
      get { return numFieldsMatched; }
      set { numFieldsMatched = value; }
    }

    public int NumFieldsMismatched
    {
      get { return numFieldsMismatched; }
      set { numFieldsMismatched = value; }
    }

    public override string ToString()
    {
      return totalScore.ToString() +
        GetScoreString("Name", nameScore) +
        GetScoreString("BirthDate", birthDateScore) +
        GetScoreString("BirthPlace", birthPlaceScore) +
        GetScoreString("DeathDate", deathDateScore) +
        GetScoreString("DeathPlace", DeathPlaceScore);
    }

    private void ComputeScore(ConsolidationTable consolidationTable, Person person1, Person person2, bool areSiblings, Score score)
    {
      if (person1.Equals(person2))
      {
        // Identical people get exactly the threshold, which is classed as above threshold below.
        TotalScore = score.MinIndividualScore;
      }
      else if (IsConsistent(person1, person2))
      {
        // Example: name 300 and birth date -50, with the rest at int.MinValue, give TotalScore
        // 250, one field matched and one mismatched.
        NameScore = score.ComputeBestNameScore(consolidationTable, areSiblings, person1, person2);
        BirthDateScore = score.ComputeBestDateScore(AttributeType.BirthDate, areSiblings, person1, person2);
        BirthPlaceScore = score.ComputePlaceScore(consolidationTable, AttributeType.BirthPlace, areSiblings, person1, person2);
        DeathDateScore = score.ComputeBestDateScore(AttributeType.DeathDate, areSiblings, person1, person2);
        DeathPlaceScore = score.ComputePlaceScore(consolidationTable, AttributeType.DeathPlace, areSiblings, person1, person2);

        // A non-sibling pair with a positive total below the threshold, a name score above
        // MinimumNameScore and no mismatched field is raised to the threshold.
        if (!areSiblings && TotalScore > 0 && TotalScore < score.MinIndividualScore && NameScore > ProbabilisticComparisonEngine.MinimumNameScore && NumFieldsMismatched == 0)
        {
          TotalScore = score.MinIndividualScore;
        }
      }
      else
      {
        TotalScore = ProbabilisticComparisonEngine.BadScore;
      }

      // Any nonzero total below the threshold, negative ones included, is classed as below
      // threshold.
      if (TotalScore == 0)
      {
        matchResult = (int) MatchScore.ScoreZero;
      }
      else if (TotalScore < score.MinIndividualScore)
      {
        matchResult = (int) MatchScore.ScoreBelowThreshold;
      }
      else
      {
        matchResult = (int) MatchScore.ScoreAboveThreshold;
      }
    }

    private bool IsConsistent(Person person1, Person person2)
    {
      if (MarriedAndEarlyDeath(person1, person2) || MarriedAndEarlyDeath(person2, person1) || GenderMismatch(person1.Gender, person2.Gender))
      {
        return false;
      }

      return true;
    }

    private bool GenderMismatch(Gender gender1, Gender gender2)
    {
      // Unknown on either side never counts as a conflict.
      return (gender1 != Gender.Unknown && gender2 != Gender.Unknown && gender1 != gender2);
    }

    private bool MarriedAndEarlyDeath(Person person1, Person person2)
    {
      // Only a married person compared with an unmarried one is checked, and a year of 0 skips the
      // check. Example: born 1900 and died 1910 gives 10 years, under 15, so the pair is
      // inconsistent.
      if (person1.Marriages.Count > 0 && person2.Marriages.Count == 0)
      {
        int birthYear = EventDate.GetBestYear(person2.Attributes, AttributeType.BirthDate);
        int deathYear = EventDate.GetBestYear(person2.Attributes, AttributeType.DeathDate);

        if (birthYear != 0 && deathYear != 0)
        {
          // Math.Abs makes the check indifferent to which year is larger.
          int ageAtDeath = Math.Abs(birthYear - deathYear);

          if (ageAtDeath < 15)
          {
            return true;
          }
        }
      }

      return false;
    }

    private string GetScoreString(string title, int score)
    {
      if (score == int.MinValue)
      {
        return "";
      }

      return " " + title + ":" + score.ToString();
    }

    /// <summary>
    /// add a new score to the individual score - this is requried because some of the individual scores can be expected to have accumulation
    /// </summary>
    private void AccumulateScore(int score, ref int scorePart)
    {
      // The part is replaced, not summed; only TotalScore accumulates.
      scorePart = score;

      if (score != int.MinValue)
      {
        if (score > 0)
        {
          numFieldsMatched++;
        }
        else
        {
          numFieldsMismatched++;
        }

        totalScore += score;
      }
    }
  }
}
