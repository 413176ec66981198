/*
 * Routes person lookups to one of several PersonManager components, each configured as a
 * personManager child element and loaded through ComponentManager.LoadComponent. A child can claim
 * database ids in its comma-separated dbs attribute. GetPerson uses the manager mapped to
 * source.DbId and otherwise falls back to the default. Statistics collection and disposal are
 * forwarded to every loaded manager in configuration order.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using SharedUtility;

namespace RecordLinkingFramework
{
  internal class CompositePersonManager : PersonManager, RecordLinkingComponent, IDisposable
  {
    private PersonManager defaultManager = null;
    /// <summary>
    /// Each database id maps to exactly one manager, while one manager may own several ids.
    /// </summary>
    private Dictionary<int, PersonManager> managerTable = new Dictionary<int,PersonManager>();
    private List<PersonManager> managerList = new List<PersonManager>();
    
    public CompositePersonManager(XmlElement configElement, ComponentManager componentManager)
    {
      XmlNodeList managerNodes = configElement.SelectNodes("./personManager");
      Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Info, "CompositePersonManager, with " + managerNodes.Count.ToString() + " person managers");
      foreach (XmlElement managerNode in managerNodes)
      {
        PersonManager manager = (PersonManager)ComponentManager.LoadComponent(managerNode, componentManager);
        managerList.Add(manager);
        string[] databases =
          XmlUtil.GetAttributeValue(managerNode, "dbs", "")
          .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string database in databases)
        {
          int dbId = int.Parse(database);
          // Dictionary.Add throws when two managers list the same id, and int.Parse throws on a
          // non-numeric entry; either aborts construction. Empty entries such as the one in "1,,2"
          // were already dropped by the split.
          managerTable.Add(dbId, manager);
        }
        bool isDefault = XmlUtil.GetAttributeBool(managerNode, "default", false);
        // The first manager becomes the default unless a later one sets default to true, and the
        // last flagged one wins. For A (unflagged), B (default) and C (default), the default ends
        // as C.
        if (defaultManager == null || isDefault)
        {
          defaultManager = manager;
        }
      }
    }

    public void GetStatistics(List<ComponentStatistic> statistics)
    {
      foreach (PersonManager manager in managerList)
      {
        manager.GetStatistics(statistics);
      }
    }

    public void Dispose()
    {
      foreach (PersonManager manager in managerList)
      {
        manager.Dispose();
      }
    }

    public Person GetPerson(ConsolidationTable consolidationTable, SourceRecord source)
    {
      PersonManager manager;
      if (!managerTable.TryGetValue(source.DbId, out manager))
      {
        // defaultManager is null only when no personManager child was configured.
        manager = defaultManager;
      }
      return manager.GetPerson(consolidationTable, source);
    }

    public FamilyRelation GetFamily(FamilyId familyId)
    {
      // The relation is built from the id alone; no sub-manager is consulted.
      return new FamilyRelation(familyId);
    }
  }
}
