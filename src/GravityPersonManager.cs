/*
 * Fetches a person's source document from the Gravity document store and turns it into a Person.
 * It keeps a call count and a total elapsed time, which GetStatistics reports as a single entry
 * named GravityPersonManager:GetPerson.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using SharedUtility;

namespace RecordLinkingFramework
{
  internal class GravityPersonManager : PersonManager, RecordLinkingComponent, IDisposable
  {
    private ComponentManager componentManager;
    private int getPersonStatisticCount = 0;
    private TimeSpan getPersonStatisticTime = TimeSpan.Zero;

    public GravityPersonManager(XmlElement configElement, ComponentManager componentManager)
    {
      this.componentManager = componentManager;
      Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Info, "GravityPersonManager");
    }

    public void GetStatistics(List<ComponentStatistic> statistics)
    {
      ComponentStatistic statistic = new ComponentStatistic("GravityPersonManager:GetPerson", getPersonStatisticCount, getPersonStatisticTime.TotalMilliseconds);
      statistics.Add(statistic);
    }

    public void Dispose()
    {
    }

    public Person GetPerson(ConsolidationTable consolidationTable, SourceRecord source)
    {
      Person person = null;
      try
      {
        DateTime startTime = DateTime.Now;
        // The source's DbId and Pid fill the dbid and persistent-id attributes of a GetDocument
        // request.
        string request = string.Format("d<package><request command='GetDocument'><doc dbid='{0}' persistent-id='{1}' offsets='' long-format='true'/></request></package>", source.DbId, source.Pid);
        XmlElement packageElement = componentManager.GravityConnector.MakeRequest(request, PoolTypes.DocumentStore);
        person = new GravitySerializer(componentManager).Read(source, consolidationTable, packageElement);
        // Time and count grow only after a successful read, so failed calls are never counted.
        getPersonStatisticTime += DateTime.Now.Subtract(startTime);
        getPersonStatisticCount++;
      }
      catch (Exception e)
      {
        // A failure is logged together with the source record and then thrown again to the caller.
        Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Error, "Connection to Gravity failed: " + e.Message + "\n" + source);
        throw e;
      }
      return person;
    }

    public FamilyRelation GetFamily(FamilyId familyId)
    {
      // No lookup is made; the relation holds only the given id.
      return new FamilyRelation(familyId);
    }
  }
}
