/*
 * Fetches a person over HTTP from the server named by the owtDocStore option. It sends a walktree
 * request for the person, then a listsecondarysources request, and OwtSerializer turns the two XML
 * replies into a Person. Times for both requests and a count of people read are kept for
 * GetStatistics. Families are not fetched; GetFamily returns an empty relation for the ID.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework
{
    /// <summary> Handles remote requests/redirections for person records and family information.
    /// </summary>
    internal class OwtPersonManager : PersonManager
    {
        private RecordLinkingOptions options;
        private string serverUrl;
        private Uri serverUri;
        private ComponentManager componentManager;
        private int getPersonStatisticCount;
        private TimeSpan getPersonWalkTreeStatisticTime = TimeSpan.Zero;
        private TimeSpan getPersonListSourcesStatisticTime = TimeSpan.Zero;

        public OwtPersonManager(XmlElement configElement, ComponentManager componentManager)
        {
            this.componentManager = componentManager;
            options = new RecordLinkingOptions(configElement);
            serverUrl = options.GetOption(Options.OwtDocStore);
            // A value that is not an absolute URI makes the Uri constructor throw, so the manager
            // cannot be built without a usable option.
            serverUri = new Uri(serverUrl);
            Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Info, "OwtPersonManager using " + serverUrl);
        }

        public void GetStatistics(List<ComponentStatistic> statistics)
        {
            statistics.Add(new ComponentStatistic("OwtPersonManager:GetPersonWalkTree", this.getPersonStatisticCount, this.getPersonWalkTreeStatisticTime.TotalMilliseconds));
            statistics.Add(new ComponentStatistic("OwtPersonManager:GetPersonListSources", this.getPersonStatisticCount, this.getPersonListSourcesStatisticTime.TotalMilliseconds));
        }

        public void Dispose()
        {
        }

        public Person GetPerson(ConsolidationTable consolidationTable, SourceRecord source)
        {
            Person person = null;
            try
            {
                // Only sources in the OWT database are served; this error and any later one pass
                // through the catch below, which logs and rethrows.
                if (source.DbId != SourceRecord.OWT_DBID)
                {
                    throw new Exception("Request for non-OWT person with the OWTPersonManager.");
                }  

                // One request object, bound to the configured host and port, serves both calls;
                // each path is the configured path and query plus a query string carrying the
                // person's pid.
                SingleHttpRequest httpRequest = new SingleHttpRequest(serverUri.Host, serverUri.Port);
				DateTime startPersonWalkTreeTime = DateTime.Now;
                string request = string.Format("{0}?app=owt&op=walktree&tid=0&pid={1}&g=2&r=15", serverUri.PathAndQuery, source.Pid);
                XmlElement walkTreeMessageNode = httpRequest.ExecuteXmlRequest(request);
                // A null walktree reply yields a Person with only its source, skipping the sources
                // request, the count and the walktree timing.
                if (walkTreeMessageNode != null)
                {
					this.getPersonWalkTreeStatisticTime += DateTime.Now.Subtract(startPersonWalkTreeTime);
					DateTime startPersonListSourcesTime = DateTime.Now;
                    string listRequest = string.Format("{0}?app=owt&op=listsecondarysources&tid=00000000-0000-0000-0000-000000000000&pid={1}", serverUri.PathAndQuery, source.Pid);
                    XmlElement sourcesMessageNode = httpRequest.ExecuteXmlRequest(listRequest);
					this.getPersonListSourcesStatisticTime += DateTime.Now.Subtract(startPersonListSourcesTime);

                    person = new OwtSerializer(componentManager).Read(consolidationTable, walkTreeMessageNode, sourcesMessageNode, SourceRecord.OWT_DBID);
                    // Raised only when a full person was read, and both statistics share this
                    // count.
                    this.getPersonStatisticCount++;
                }
                else
                {
                    person = new Person(source);
                }
            }
            catch (Exception exception)
            {
                // The log names the server and the source before the exception goes back to the
                // caller.
                Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Error, "Error retrieving person from " + serverUrl + " for " + source + "\n" + exception.Message);
                throw exception;
            }
            return person;
        }

        public FamilyRelation GetFamily(FamilyId familyId)
        {
            // Returns a new relation on each call, holding only the ID.
            return new FamilyRelation(familyId);
        }

        private static class Options
        {
            public const string OwtDocStore = "owtDocStore";
        }
    }
}
