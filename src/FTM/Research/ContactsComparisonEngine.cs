using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.Linq;

using FTM.Shared.GlobalCachingProvider;
using RecordLinkingFramework;
using SharedUtility;
using Attribute = RecordLinkingFramework.Attribute;

namespace FTM.Research
{
  /// <summary>
  /// Scores pairs of people on a 0–1000 scale from the name score and the loaded weight tables.
  /// Dispose releases the weights through Weights.Cleanup.
  /// </summary>
  public class ContactsComparisonEngine : ComparisonEngine, IDisposable
  {
	  private readonly Weights _weights;
	  private readonly Score _score;
    /// <summary>
    /// Partial list of the components used in a ComparisonEngine.
    /// For more on any individual component see the reference documentation in the Record Linking Framework Design Document.
    /// </summary>
    private static class Options
    {
      /// <summary>
      /// minIndividualScore - the minimum allowable score to consider an individual a match
      /// </summary>
      public const string MinIndividualScore = "minIndividualScore";

      /// <summary>
      /// minFamilyScore - the minimum required score for a match of a pairwise family check
      /// </summary>
      public const string MinFamilyScore = "minFamilyScore";

      /// <summary>
      /// weightTableLocation - this should point to a folder that includes 
      ///   NameTable, EventComparisonTable and EventStatistics files
      /// </summary>
      public const string WeightTableLocation = "weightTableLocation";
    }

    public ContactsComparisonEngine(XmlElement configElement, ComponentManager componentManager)
      : this(configElement, componentManager, null)
    {
    }

    /// <summary>
    /// The public constructor passes a null caching provider, and that null goes straight to
    /// Weights.
    /// </summary>
    private ContactsComparisonEngine(XmlElement configElement, ComponentManager componentManager, ICachingProvider cachingProvider)
    {
      RecordLinkingOptions options = new RecordLinkingOptions(configElement);
      // When an option is absent, the defaults are 110 for the individual threshold and 400 for
      // the family threshold. The individual threshold is compared after scaling to 0–1000, not
      // against the raw score.
      int minIndScore = options.GetOptionInt(Options.MinIndividualScore, 110);
      int minFamScore = options.GetOptionInt(Options.MinFamilyScore, 400);
      string weightPath = IOUtil.DetermineRequiredDirectory(options.GetOption(Options.WeightTableLocation, "WeightTables"), @"NameTable", @"RecordLinkingFramework.dll");

      _weights = new Weights(weightPath, cachingProvider);
      _score = new Score(_weights, minIndScore, minFamScore);

      Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Info, String.Format("{0}, minIndividualScore: {1}, minFamilyScore: {2}, Weights: {3}", typeof(ContactsComparisonEngine).Name, minIndScore, minFamScore, weightPath));
    }

	  public int ComparePeople(ConsolidationTable consolidationTable, Person person1, Person person2)
	  {
	    if (person1 == null)
	    {
	      throw new ArgumentException(ProjectStrings.PersonCannotBeNull, "person1");
	    }

	    if (person2 == null)
	    {
	      throw new ArgumentException(ProjectStrings.PersonCannotBeNull, "person2");
	    }

	    // A person compared with itself gets the maximum 1000 and skips scoring entirely.
	    if (person1.Equals(person2))
      {
	      return 1000;
	    }

	    // here is the scoring process in action
	    IndividualScore score = new IndividualScore(consolidationTable, person1, person2, false, _score);

	    // Only the name score feeds the result; the other parts of IndividualScore appear only in
	    // the verbose log.
	    int result = score.NameScore;
      if (Monitor.IsMonitoring(ReportingLevel.Verbose))
			{
				string message =  String.Format("{0} {1} = {2} \n  Indv: {3} ", person1, person2, result, score);
				Monitor.Event(MonitorEvent.PeopleCompared, ReportingLevel.Verbose, message);
			}
	    return NormalizeScore(result);
	  }

    /// <summary>
    /// Maps a raw score, whose top is 320, onto 0–1000. For example, 160 becomes 500. A raw 35
    /// becomes 109, which falls below the default threshold of 110 and returns 0. Anything above
    /// 320 is clamped to 1000.
    /// </summary>
    private int NormalizeScore(int ourScore)
    {
      // the highest score that is computed is 320 - we want our high score to be 1000
      int calculatedScore = (int)((ourScore / (double)320) * 1000);

      if (calculatedScore < _score.MinIndividualScore) // this might occur because of invalid genders/no match
        calculatedScore = 0;
      else if (calculatedScore > 1000)
        calculatedScore = 1000;

      return calculatedScore;
    }

    /// <summary>
    /// This creates a collection of attributes of like type with the highest rank 
    /// </summary>
    /// <param name="sourceAttributes"></param>
    /// <returns></returns>
    public AttributeCollection GetBestAttributes(ConsolidationTable consolidationTable, AttributeCollection sourceAttributes, Person person)
    {
      AttributeCollection bestAttributes = new AttributeCollection();

      // Each list holds attributes of one type, so the first entry decides how the whole list is
      // filtered. Types other than names, dates and places are copied unchanged.
      foreach (LinkedList<Attribute> attributeList in sourceAttributes.AttributeLists)
      {
        Attribute attribute = attributeList.First.Value;
        if (attribute is NameAttribute)
          _score.GetBestNames(bestAttributes, consolidationTable, attributeList, person.Gender);
        else if (attribute is EventDate || attribute is EventPlace)
          _score.GetBestAttributes(bestAttributes, attributeList);
        else
          bestAttributes.Add(attributeList);
      }

      return bestAttributes;
    }


    /// <summary>
    /// Determine if this family matches any family in the list...(based on ExpectMatch algorithm)
    /// </summary>
    /// <param name="family"></param>
    /// <param name="families"></param>
    /// <param name="matchFamily"></param>
    /// <returns></returns>
    public MatchType MatchFamilyRelation(FamilyRelation family, RelationCollection families, out FamilyRelation matchFamily)
    {
      matchFamily = null;
      return MatchType.noMatch;
    }

    /// <summary>
    /// Tries four steps in order: the person's own gender, then a single gender attribute, then a
    /// vote over given names, then the opposite of a spouse's gender. A null person, or no decision
    /// from any step, gives Unknown.
    /// </summary>
    public Gender InferGender(ConsolidationTable consolidationTable, Person person)
    {
      if (person == null)
        return Gender.Unknown;

      // 1) use gender attribute
      Gender genderAttributeResult = person.Gender;
      if (genderAttributeResult != Gender.Unknown)
        return genderAttributeResult;

      // 2) use source gender attribute
      ICollection<Attribute> genderAttributes = person.Attributes.GetAttributeList(AttributeType.Gender);
      // Only exactly one gender attribute is trusted; with zero or several, the name vote decides.
      if (genderAttributes.Count == 1)
      {
        GenderAttribute genderAttribute = genderAttributes.OfType<GenderAttribute>().First();
        return genderAttribute.Male ? Gender.Male : Gender.Female;
      }

      // 3) guess based on names
      int maleCount=0;
      int femaleCount=0;

      foreach (NameAttribute attr in person.Attributes.GetAttributeList(AttributeType.Name).OfType<NameAttribute>())
      {
        Gender g = InferGenderFromName(attr.GivenName);
        if (g == Gender.Male)
        {
          ++maleCount;
        }
        else if (g == Gender.Female)
        {
          ++femaleCount;
        }
        // else neither
      }

      // A tie, including the case where no name is decisive, falls through to the spouse check.
      if (maleCount != femaleCount)
      {
        return maleCount > femaleCount ? Gender.Male : Gender.Female;
      }

      // 4) use the opposite of the spouse's gender
      if (consolidationTable != null && person.Marriages.Count > 0)
      {
        // The first spouse that is found and has a best gender attribute decides the result.
        foreach (FamilyRelation marriage in person.Marriages.OfType<FamilyRelation>())
        {
          SourceRecord spouseSource = marriage.FamilyId.GetSpouse(person.Source);
          Person spouse = consolidationTable.GetPerson(spouseSource);

          if (spouse != null)
          {
            GenderAttribute genderAttribute = (GenderAttribute)spouse.Attributes.GetBestAttribute(AttributeType.Gender);
            if (genderAttribute != null)
            {
              return genderAttribute.Male ? Gender.Female : Gender.Male;
            }
          }
        }
      }

      // couldn't guess gender
      return Gender.Unknown;
    }

    public ComparisonInformation CreateComparisonInformation(ComparisonAttribute comparisonAttribute, Gender gender)
    {
      return _score.CreateComparisonInformation(comparisonAttribute, gender);
    }

    public void Dispose()
    {
      _weights.Cleanup();
    }

    /// <summary>
    /// Each space-separated part of the given name votes male, female or neither, and the majority
    /// wins. Consecutive spaces produce empty parts, which are also looked up.
    /// </summary>
    private Gender InferGenderFromName(string name)
    {
      if (name == null)
      {
        return Gender.Unknown;
      }
      string[] nameParts = name.Split(new char[]{' '});
      
      int maleCount = 0;
      int femaleCount = 0;

      foreach (var namePart in nameParts)
      {
        int maleWeight, femaleWeight;
        // The out parameters come female first, then male.
        _score.GetNameWeights(namePart, out femaleWeight, out maleWeight);
        // have to have one with a positive weight and one with a negative weight to be unequivocal...
        if (maleWeight > 0 && femaleWeight < 0)
        {
          ++maleCount;
        }
        else if (femaleWeight > 0 && maleWeight < 0)
        {
          ++femaleCount;
        }
        else if (femaleWeight > 0 && maleWeight > 0)
        {
          // When both weights are positive, the larger one wins only if the gap exceeds 28. Male
          // 60 against female 20 (gap 40) votes male. Male 40 against female 20 (gap 20) casts no
          // vote.
          if (Math.Abs(femaleWeight - maleWeight) > 28)
          {
            if (femaleWeight < maleWeight)
            {
              ++maleCount;
            }
            else
            {
              ++femaleCount;
            }
          }
        }
      }

      if (maleCount > femaleCount)
        return Gender.Male;

      if (femaleCount > maleCount)
        return Gender.Female;

      return Gender.Unknown;
    }

  }
}
