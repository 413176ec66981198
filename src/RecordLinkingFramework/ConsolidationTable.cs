/*
 * Tracks which people have been merged into which composite, and caches the people and families
 * loaded while linking. GetPerson and GetFamily consult the caches first and fall back to the
 * component manager's PersonManager. Each person added has its gender inferred and its attributes
 * pruned. Consolidate merges one person into a composite through Combine and its helpers, which
 * move attributes, marriages, parents and children across and rewire the links held by spouses and
 * children. It then points the cache entry of the absorbed person, and of anyone it had absorbed,
 * at the composite.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework
{
  /// <summary>
  /// Records one merge: CombinePerson was folded into CompositePerson with the given score.
  /// </summary>
  public class ConsolidationInfo
  {
    public readonly Person CompositePerson;
    public readonly Person CombinePerson;
    public readonly int Score;
    public ConsolidationInfo(Person compositePerson, Person combinePerson, int score)
    {
      CombinePerson = combinePerson;
      CompositePerson = compositePerson;
      Score = score;
    }

    public override string ToString()
    {
      return string.Format("{0} ({1})", CombinePerson.ToString(), Score);
    }
  }

  /// <summary>
  /// Tables that capture the composite people and the people consolidated into them.
  /// </summary>
  public class ConsolidationTable : IEnumerable<KeyValuePair<Person, UniqueList<ConsolidationInfo>>>
  {
    private ComponentManager componentManager;
    /// <summary>
    /// Maps each current composite to the merges it has absorbed; an entry is removed when its
    /// composite is itself absorbed.
    /// </summary>
    private Dictionary<Person, UniqueList<ConsolidationInfo>> compositeTable = new Dictionary<Person, UniqueList<ConsolidationInfo>>();
    /// <summary>
    /// Maps a merged person's source to its merge record. A composite's own source is mapped to
    /// null, so IsConsolidated is true for it while GetConsolidationInfo returns null.
    /// </summary>
    private Dictionary<SourceRecord, ConsolidationInfo> consolidatedTable = new Dictionary<SourceRecord, ConsolidationInfo>();

    /// <summary>
    /// Maps source to person. After Consolidate, an absorbed person's source maps to its composite,
    /// so several keys can share one Person.
    /// </summary>
    private readonly Dictionary<SourceRecord, Person> personCache = new Dictionary<SourceRecord, Person>();
    private Dictionary<FamilyId, FamilyRelation> familyCache = new Dictionary<FamilyId, FamilyRelation>();
    /// <summary>
    /// Time spent and number of people loaded through PersonManager, which feed PersonTimeAverage;
    /// Clear does not reset them.
    /// </summary>
    private TimeSpan totalGetPersonTime = TimeSpan.Zero;
    private int timedPersonCount = 0;

    public ConsolidationTable(ComponentManager componentManager)
    {
      // Both the manager and its PersonManager are required up front, since cache misses are
      // served by PersonManager.
      if (componentManager == null)
      {
        throw new Exception(ProjectStrings.UnableToCreateConsolidationTable);
      }
      if (componentManager.PersonManager == null)
      {
        throw new Exception(ProjectStrings.UnableToCreateConsolidationTableWithoutPersonManager);
      }
      this.componentManager = componentManager;
    }

    public void Clear()
    {
      consolidatedTable.Clear();
      compositeTable.Clear();
      personCache.Clear();
      familyCache.Clear();
    }

    public ConsolidationTable(XmlElement sourceElement, ComponentManager componentManager)
      : this(componentManager)
    {
      if (sourceElement != null)
      {
        // Families are cached before any Person is built from this table; Dictionary.Add throws on
        // a repeated FamilyId.
        XmlNodeList familyList = sourceElement.SelectNodes("./family");

        foreach (XmlElement familyElement in familyList)
        {
          FamilyRelation family = new FamilyRelation(componentManager, familyElement);
          familyCache.Add(family.FamilyId, family);
        }

        XmlNodeList personList = sourceElement.SelectNodes("./person");

        foreach (XmlElement personElement in personList)
        {
          Person person = new Person(componentManager, this, personElement);
          this.CleanPersonAttributes(person);
          // Dictionary.Add throws if two person elements share a Source; each loaded person is
          // cleaned as in AddPerson.
          personCache.Add(person.Source, person);
        }

      }
    }

    public void Write(XmlWriter writer)
    {
      writer.WriteStartElement("consolidationTable");

      foreach (KeyValuePair<Person, UniqueList<ConsolidationInfo>> entry in compositeTable)
      {
        writer.WriteStartElement("composite");
        // sources is a space-separated list of source-score pairs built by the static ToString.
        writer.WriteAttributeString("id", entry.Key.Source.ToString());
        writer.WriteAttributeString("sources", ToString(entry.Value));
        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }

    public void WriteCache(XmlWriter writer)
    {
      writer.WriteStartElement("consolidationTable");

      foreach (FamilyRelation family in familyCache.Values)
      {
        family.Write(writer, true);
      }

      foreach (KeyValuePair<SourceRecord, Person> entry in personCache)
      {
        // Skips the alias entries left by Consolidate, so each cached person is written once,
        // under its own Source.
        if (entry.Key == entry.Value.Source)
          entry.Value.Write(writer, true);
      }

      foreach (KeyValuePair<Person, UniqueList<ConsolidationInfo>> entry in compositeTable)
      {
        writer.WriteStartElement("composite");
        writer.WriteAttributeString("id", entry.Key.Source.ToString());
        writer.WriteAttributeString("sources", ToString(entry.Value));
        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }

    public ComponentManager ComponentManager
    {
      get { return componentManager; }
    }

    public int PersonTimeAverage
    {
      get
      {
        if (timedPersonCount > 0)
        {
          // Integer average in milliseconds; for example, three loads totalling 250 ms give 83.
          // Only successful loads are counted.
          return (int)(totalGetPersonTime.TotalMilliseconds / timedPersonCount);
        }

        return 0;
      }
    }

    public int PersonCacheCount
    {
      get { return personCache.Count; }
    }

    public System.Collections.Generic.ICollection<Person> PersonCache
    {
      // Returns the dictionary's live value view, which can hold the same composite several times.
      get { return personCache.Values; }
    }

    public bool ContainsPerson(SourceRecord source)
    {
      return personCache.ContainsKey(source);
    }

    public Person GetPerson(SourceRecord source)
    {
      Person person = null;

      // A null source yields null without touching the caches.
      if (source != null)
      {
        personCache?.TryGetValue(source, out person);

        if (person == null)
        {
          System.DateTime startTime = DateTime.Now;
          // A null result is not cached, so a later call for the same source asks PersonManager
          // again.
          person = componentManager?.PersonManager?.GetPerson(this, source);

          if (person != null)
          {
            totalGetPersonTime += System.DateTime.Now.Subtract(startTime);
            timedPersonCount++;
            AddPerson(person);
          }
        }
      }

      return person;
    }

    public void AddPerson(Person person)
    {
      // Overwrites any entry for the same source and re-runs attribute cleaning on each call.
      personCache[person.Source] = person;
      CleanPersonAttributes(person);
    }

    public FamilyRelation GetFamily(FamilyId familyId)
    {
      FamilyRelation family = null;

      if (!familyCache.TryGetValue(familyId, out family))
      {
        family = componentManager.PersonManager.GetFamily(familyId);
        // The family is stored under the FamilyId of the returned family.
        familyCache.Add(family.FamilyId, family);
      }

      return family;
    }

    public void Consolidate(Person compositePerson, Person combinePerson, int score)
    {
      // Combine runs before the cache is redirected, so during combination GetPerson on the
      // combine person's source still returns the combine person, whose parent links
      // CombineMarriage and CombineSiblings then rewrite.
      Combine(compositePerson, combinePerson, this);
      // The composite now holds attributes from both people, so its gender and best attributes are
      // recomputed.
      CleanPersonAttributes(compositePerson);

      ConsolidationInfo consolidationInfo = new ConsolidationInfo(compositePerson, combinePerson, score);
      personCache[combinePerson.Source] = compositePerson;
      UniqueList<ConsolidationInfo> compositeSources;

      if (!compositeTable.TryGetValue(compositePerson, out compositeSources))
      {
        compositeSources = new UniqueList<ConsolidationInfo>();
        compositeTable.Add(compositePerson, compositeSources);
      }

      UniqueList<ConsolidationInfo> combineCompositeSources;

      // If the absorbed person was itself a composite, its merges and their cache entries move to
      // the new composite. Example: A absorbed B, then C absorbs A. B's cache entry is repointed
      // to C, C's list gains B and then A, and A's entry is removed.
      if (compositeTable.TryGetValue(combinePerson, out combineCompositeSources))
      {
        foreach (ConsolidationInfo info in combineCompositeSources)
        {
          personCache[info.CombinePerson.Source] = compositePerson;
          compositeSources.Add(info);
        }

        compositeTable.Remove(combinePerson);
      }

      compositeSources.Add(consolidationInfo);
      consolidatedTable[combinePerson.Source] = consolidationInfo;
      consolidatedTable[compositePerson.Source] = null;
    }
    /// <summary>
    /// GetSources returns this one shared instance for every person that is not a composite.
    /// </summary>
    private static UniqueList<ConsolidationInfo> emptyList = new UniqueList<ConsolidationInfo>();
    public UniqueList<ConsolidationInfo> GetSources(Person compositePerson)
    {
      UniqueList<ConsolidationInfo> sources;

      if (!compositeTable.TryGetValue(compositePerson, out sources))
      {
        sources = emptyList;
      }

      return sources;
    }

    public ConsolidationInfo GetConsolidationInfo(SourceRecord consolidatedSource)
    {
      ConsolidationInfo info;

      consolidatedTable.TryGetValue(consolidatedSource, out info);

      return info;
    }

    public bool IsConsolidated(SourceRecord consolidatedSource)
    {
      return consolidatedTable.ContainsKey(consolidatedSource);
    }

    public bool IsComposite(Person person)
    {
      return compositeTable.ContainsKey(person);
    }

    public IEnumerator<KeyValuePair<Person, UniqueList<ConsolidationInfo>>> GetEnumerator()
    {
      return compositeTable.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return compositeTable.GetEnumerator();
    }

    public override string ToString()
    {
      return ToString(false);
    }

    public string ToString(bool prettyPrint)
    {
      System.IO.StringWriter stringWriter = new System.IO.StringWriter();
      XmlTextWriter writer = new XmlTextWriter(stringWriter);
      // Attribute values are written with single quotes; output is indented only when prettyPrint
      // is set.
      writer.QuoteChar = '\'';

      if (prettyPrint)
      {
        writer.Formatting = Formatting.Indented;
      }

      Write(writer);

      return stringWriter.ToString();
    }

    /// <summary>
    /// Joins each merge as "source-score", separated by single spaces; for example, two merges give
    /// "S1-900 S2-750". An empty list gives an empty string.
    /// </summary>
    public static string ToString(UniqueList<ConsolidationInfo> compositeSources)
    {
      System.Text.StringBuilder buffer = new System.Text.StringBuilder();

      foreach (ConsolidationInfo compositeSource in compositeSources)
      {
        if (buffer.Length != 0)
        {
          buffer.Append(" ");
        }

        buffer.Append(compositeSource.CombinePerson.Source.ToString());
        buffer.Append("-");
        buffer.Append(compositeSource.Score);
      }

      return buffer.ToString();
    }

    /// <summary>
    /// Gender is inferred first because comparison information is created for that gender; marriage
    /// attributes use Gender.Unknown. Each attribute collection is then replaced by the engine's
    /// best selection.
    /// </summary>
    private void CleanPersonAttributes(Person person)
    {
      ComparisonEngine comparisonEngine = componentManager.ComparisonEngine;

      person.Gender = comparisonEngine.InferGender(this, person);
      InitializeCompareAttributes(comparisonEngine, person.Attributes, person.Gender);
      person.Attributes = componentManager.ComparisonEngine.GetBestAttributes(this, person.Attributes, person);

      foreach (FamilyRelation marriage in person.Marriages)
      {
        InitializeCompareAttributes(comparisonEngine, marriage.MarriageAttributes, Gender.Unknown);
        marriage.MarriageAttributes = componentManager.ComparisonEngine.GetBestAttributes(this, marriage.MarriageAttributes, person);
      }
    }

    private void InitializeCompareAttributes(ComparisonEngine comparisonEngine, AttributeCollection attributes, Gender gender)
    {
      if (attributes != null && attributes.Count > 0)
      {
        foreach (Attribute attribute in attributes)
        {
          ComparisonAttribute compareAttribute = attribute as ComparisonAttribute;

          // Only comparison attributes still lacking information are filled, so information
          // created earlier keeps the gender it was made with.
          if (compareAttribute != null && compareAttribute.ComparisonInformation == null)
          {
            compareAttribute.ComparisonInformation = comparisonEngine.CreateComparisonInformation(compareAttribute, gender);
          }
        }
      }
    }

    // Combines the specified source person into the composite target person
    private void Combine(Person compositePerson, Person combinePerson, ConsolidationTable consolidationTable)
    {
      // Debug builds stop here if a person is combined with itself.
      System.Diagnostics.Debug.Assert(compositePerson != combinePerson);
      ComparisonEngine comparisonEngine = this.componentManager.ComparisonEngine;

      // add all source attributes to the target person
      compositePerson.Attributes.Add(combinePerson.Attributes);

      // combine the marriages...
      CombineMarriages(consolidationTable, comparisonEngine, compositePerson, combinePerson);

      // combine the parents...
      // We don't actually have to combine MarriageInfo objects here because they have ALREADY
      // been combined (above)
      CombineParents(consolidationTable, comparisonEngine, compositePerson, combinePerson);

      // Verbose logging adds a dump of the composite; Detail logs only the event.
      if (Monitor.IsMonitoring(ReportingLevel.Detail))
      {
        if (Monitor.IsMonitoring(ReportingLevel.Verbose))
        {
          Monitor.Event(MonitorEvent.PeopleCombined, ReportingLevel.Verbose, this, combinePerson, "\n" + compositePerson.ToString(false, true));
        }
        else
        {
          Monitor.Event(MonitorEvent.PeopleCombined, ReportingLevel.Detail, this, combinePerson);
        }
      }
    }

    //---------------------------------------------------------------------
    private void CombineParents(ConsolidationTable consolidationTable, ComparisonEngine comparisonEngine, Person compositePerson, Person combinePerson)
    {
      if (combinePerson.Parents.Count > 0)
      {
        // Iterates a snapshot because the branches below remove entries from
        // combinePerson.Parents.
        FamilyRelation[] combineParentArray = combinePerson.Parents.ToFamilyRelationArray();

        foreach (FamilyRelation combineParent in combineParentArray)
        {
          FamilyRelation combineFamily = combineParent;
          FamilyRelation targetFamily;
          MatchType matchType = comparisonEngine.MatchFamilyRelation(combineFamily, compositePerson.Parents, out targetFamily);

          if (matchType == MatchType.fullMatch)
          {
            // Both people share this parent family, so only their two child entries are merged.
            CombineSiblings(consolidationTable, targetFamily, compositePerson, combinePerson);
          }
          else if (matchType == MatchType.noMatch)
          {
            // add the child table entry to the target parent table
            ChildRelation childRelation = combineFamily.FindChild(combinePerson.Source);
            // With no matching family, the combine person's child entry is repointed to the
            // composite's source and the whole family moves to the composite.
            childRelation.Child = compositePerson.Source;
            compositePerson.Parents.Add(combineFamily);
            combinePerson.Parents.Remove(combineParent);
          }
          else if (matchType == MatchType.partialMatch)        // i.e. one missing and one equal
          {
            // If the composite's family lacks a parent, the more complete combine family takes its
            // place among the composite's parents and the two variables swap, so the calls below
            // merge the old family into the kept one.
            if (targetFamily.FamilyId.Mother == null || targetFamily.FamilyId.Father == null)
            {
              // we want to basically copy the FamilyRelation combineParent into the new FamilyRelation targetParent
              // if we don't then we're the wrong family - which is what happens when there's a missing
              compositePerson.Parents.Remove(targetFamily);
              compositePerson.Parents.Add(combineFamily);

              // switcheroo - so we don't mess up the rest of this function
              FamilyRelation previousTargetFamily = targetFamily;
              targetFamily = combineFamily;
              combineFamily = previousTargetFamily;
            }

            // Moves marriage attributes and children, including the combine person's child entry,
            // into targetFamily before the two child entries are merged.
            CombineMarriage(consolidationTable, targetFamily, combineFamily, compositePerson);
            CombineSiblings(consolidationTable, targetFamily, compositePerson, combinePerson);
          }
        }
      }
    }

    //--------------------------------------------------------------------
    private void CombineSiblings(ConsolidationTable consolidationTable, FamilyRelation targetFamily, Person compositePerson, Person combinePerson)
    {
      // Expects both people to be listed as children of targetFamily. The combine person's entry
      // hands its Sources to the composite's entry and is then removed, and the family leaves the
      // combine person's Parents.
      SourceRecord combineId = combinePerson.Source;

      // combine the source information from the combine sibling entry to the target parent entry
      // get the sibling relation
      ChildRelation targetChildTable = targetFamily.FindChild(compositePerson.Source);
      ChildRelation combineChildTable = targetFamily.FindChild(combineId);

      targetChildTable.Sources.AddRange(combineChildTable.Sources);

      // remove the MarriageRelation table entry from the unique parent collection
      targetFamily.Children.Remove(combineChildTable);
      // remove the MarriageRelation table entry from the combine person
      combinePerson.Parents.Remove(targetFamily);
    }

    //---------------------------------------------------------------------
    private void CombineMarriages(ConsolidationTable consolidationTable, ComparisonEngine comparisonEngine, Person compositePerson, Person combinePerson)
    {
      if (combinePerson.Marriages.Count > 0)
      {
        foreach (FamilyRelation combineFamily in combinePerson.Marriages)
        {
          // look to see if there is an identical spouse in the composite from this combine family...
          // first we need to get the full family from the source to get the other spouse
          FamilyRelation fullCombineFamily = consolidationTable.GetFamily(new FamilyId(compositePerson.Source, combinePerson.Source, combineFamily.FamilyId));
          FamilyRelation targetFamily;
          MatchType matchType = comparisonEngine.MatchFamilyRelation(fullCombineFamily, compositePerson.Marriages, out targetFamily);

          if (matchType == MatchType.fullMatch)
          {
            CombineMarriage(consolidationTable, targetFamily, combineFamily, compositePerson);
          }
          else if (matchType == MatchType.noMatch)
          {
            // With no match, the full family joins the composite's marriages, and the combine
            // family's children and attributes are merged into it.
            compositePerson.Marriages.Add(fullCombineFamily);
            CombineMarriage(consolidationTable, fullCombineFamily, combineFamily, compositePerson);
          }
          else if (matchType == MatchType.partialMatch)
          {
            // A target family missing a parent is replaced by the full combine family, and both
            // the old target and the combine family are merged into that replacement.
            if (targetFamily.FamilyId.Mother == null || targetFamily.FamilyId.Father == null)
            {
              // we want to basically copy the FamilyRelation combineParent into the new FamilyRelation targetParent
              // if we don't then we're the wrong family - which is what happens when there's a missing
              compositePerson.Marriages.Remove(targetFamily);
              compositePerson.Marriages.Add(fullCombineFamily);
              CombineMarriage(consolidationTable, fullCombineFamily, targetFamily, compositePerson);
              CombineMarriage(consolidationTable, fullCombineFamily, combineFamily, compositePerson);
            }
            else
            {
              CombineMarriage(consolidationTable, targetFamily, combineFamily, compositePerson);
            }
          }
        }
      }
    }

    // add all source relation info to the target relation
    private void CombineMarriage(ConsolidationTable consolidationTable, FamilyRelation targetFamily, FamilyRelation combineFamily, Person compositePerson)
    {
      targetFamily.MarriageAttributes.Add(combineFamily.MarriageAttributes);

      // Process all the children in the combine relationship table...
      if (combineFamily.Children.Count > 0)
      {
        foreach (ChildRelation combineChild in combineFamily.Children)
        {
          targetFamily.Children.Add(combineChild);
          // Need to change the child's "Parents" entry to point to the TARGET entry (not the combine entry)
          Person childPerson = consolidationTable.GetPerson(combineChild.Child);
          childPerson.Parents.Remove(combineFamily);
          childPerson.Parents.Add(targetFamily);
        }

        // Cleared after the loop, since the list cannot change while it is being enumerated.
        combineFamily.Children.Clear();
      }

      // If the composite has a spouse in the target family, that spouse's Marriages is repointed
      // from the combine family to the target; otherwise nothing more happens.
      SourceRecord spouseId = compositePerson.GetSpouse(targetFamily.FamilyId);

      if (spouseId != null)
      {
        Person spousePerson = consolidationTable.GetPerson(spouseId);
        spousePerson.Marriages.Remove(combineFamily);
        spousePerson.Marriages.Add(targetFamily);
      }
    }
  }
}
