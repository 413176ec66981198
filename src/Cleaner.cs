/*
 * Prunes a person's data after linking. NullCleaner leaves everything as it is. SimpleCleaner
 * keeps only the best-ranked attributes and drops family relations whose rank falls too far below
 * the best one. SimpleCleaner.CleanPerson first replaces the person's attributes, then runs the
 * same family pass over marriages and then over parents. Each family pass detaches low-ranked
 * families from the people that refer to them, fetched through the ConsolidationTable, and then
 * trims each family's children and marriage attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace RecordLinkingFramework
{
  public class NullCleaner : Cleaner, IDisposable
  {
    public NullCleaner(XmlElement configElement, ComponentManager componentManager)
    {

    }

    public void CleanPerson(Person person, ConsolidationTable consolidationTable)
    {

    }

    public void Dispose()
    {
    }
  }

  public class SimpleCleaner : Cleaner, IDisposable
  {
    private RecordLinkingOptions options;
    /// <summary>
    /// The best family or child must reach this rank before any pruning happens; both fields keep
    /// their defaults unless the config element sets them.
    /// </summary>
    private int minCleanRank = 600;
    /// <summary>
    /// This is the width of the kept band below the best rank: with the defaults, ranks from
    /// maxRank - 100 upward are kept.
    /// </summary>
    private int includeWindow = 100;

    static class Options
    {
      public const string MinCleanRank = "minCleanRank";
      public const string IncludeWindow = "includeWindow";
    }

    public SimpleCleaner(XmlElement configElement, ComponentManager componentManager)
    {
      // With no config element, options stays null and the defaults above apply.
      if (configElement != null)
      {
        options = new RecordLinkingOptions(configElement);
        minCleanRank = options.GetOptionInt(Options.MinCleanRank, minCleanRank);
        includeWindow = options.GetOptionInt(Options.IncludeWindow, includeWindow);
      }
    }

    public void Dispose()
    {

    }

    public void CleanPerson(Person person, ConsolidationTable consolidationTable)
    {
      person.Attributes = CleanAttributes(person.Attributes);
      CleanFamilies(person.Marriages, consolidationTable);
      CleanFamilies(person.Parents, consolidationTable);
    }

    /// <summary>
    /// Builds a new collection rather than editing in place. Each non-empty list is reduced by
    /// GetBestAttributes, keyed on its first attribute's Description, and empty lists are dropped.
    /// </summary>
    private AttributeCollection CleanAttributes(AttributeCollection attributes)
    {
      AttributeCollection cleanAttributes = new AttributeCollection();

      foreach (LinkedList<Attribute> list in attributes.AttributeLists)
      {
        if (list.Count > 0)
        {
          ICollection<Attribute> cleanList = attributes.GetBestAttributes(list.First.Value.Description, minCleanRank, includeWindow);
          cleanAttributes.Add(cleanList);
        }
      }

      return cleanAttributes;
    }

    private void CleanFamilies(RelationCollection families, ConsolidationTable consolidationTable)
    {
      // A copy is iterated because RemoveFamily edits the Marriages and Parents collections of the
      // people involved, which can include the collection passed in.
      List<FamilyRelation> cleanFamilies = new List<FamilyRelation>();
      int maxRank = 0;

      foreach (FamilyRelation family in families)
      {
        cleanFamilies.Add(family);

        if (family.Rank > maxRank)
        {
          maxRank = family.Rank;
        }
      }

      // Example with defaults: ranks 700, 650 and 550 give maxRank 700 and minRank 600, so only
      // the 550 family is detached. If the best rank is below 600, nothing is removed.
      if (maxRank >= minCleanRank)
      {
        int minRank = maxRank - includeWindow;

        foreach (FamilyRelation family in cleanFamilies)
        {
          if (family.Rank < minRank)
          {
            RemoveFamily(family, consolidationTable);
          }
        }
      }

      // This runs over every family gathered above, including ones just detached.
      foreach (FamilyRelation family in cleanFamilies)
      {
        CleanChildren(family, consolidationTable);
        family.MarriageAttributes = CleanAttributes(family.MarriageAttributes);
      }
    }

    private void CleanChildren(FamilyRelation family, ConsolidationTable consolidationTable)
    {
      RelationCollection cleanChildren = new RelationCollection();
      int maxRank = 0;

      foreach (ChildRelation child in family.Children)
      {
        if (child.Rank > maxRank)
        {
          maxRank = child.Rank;
        }
      }

      // When no child reaches minCleanRank, family.Children is left untouched.
      if (maxRank >= minCleanRank)
      {
        int minRank = maxRank - includeWindow;

        foreach (ChildRelation child in family.Children)
        {
          if (child.Rank >= minRank)
          {
            cleanChildren.Add(child);
          }
          else
          {
            // The child's attributes need to change, remove them now
            Person childPerson = consolidationTable.GetPerson(child.Child);
            // A dropped child loses the family from its own Parents, so both sides of the link
            // stay in step.
            childPerson.Parents.Remove(family);
          }
        }

        family.Children = cleanChildren;
      }
    }

    /// <summary>
    /// Detaches the family from each parent's Marriages and from each child's Parents; the family's
    /// own Children list is left as it was.
    /// </summary>
    private void RemoveFamily(FamilyRelation family, ConsolidationTable consolidationTable)
    {
      // Remove the marriage family from the parent(s)
      if (family.FamilyId.Father != null)
      {
        Person person = consolidationTable.GetPerson(family.FamilyId.Father);
        person.Marriages.Remove(family);
      }

      if (family.FamilyId.Mother != null)
      {
        Person person = consolidationTable.GetPerson(family.FamilyId.Mother);
        person.Marriages.Remove(family);
      }

      // Remove the marriage family from the children
      foreach (ChildRelation child in family.Children)
      {
        Person person = consolidationTable.GetPerson(child.Child);
        person.Parents.Remove(family);
      }
    }
  }
}
