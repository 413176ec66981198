/*
 * Builds Person objects for source records by fetching two XML documents from a configured remote
 * store over HTTP, a one-generation tree walk and a citation list, and passing both to
 * MemberTreeSerializer. The constructor reads the store URL from configuration, and GetPerson
 * reuses its host, port and path for every request. Per-request timings and a success count build
 * up across calls and are reported by GetStatistics. GetFamily makes no request.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using FTM.Shared;

namespace RecordLinkingFramework
{
    //-------------------
    class MemberTreePersonManager : PersonManager
    {
        /// <summary>
        /// Option keys looked up in the configuration element.
        /// </summary>
        private static class Options
        {
            public const string MemberTreeDocStore = "memberTreeDocStore";
        }
        //-------------------
        private RecordLinkingOptions options;
        private string serverUrl;
        private Uri serverUri;
        private ComponentManager componentManager;
        /// <summary>
        /// Incremented only after both requests and the serializer succeed, and shared by both
        /// statistics entries.
        /// </summary>
        private int getPersonStatisticCount;
        private TimeSpan getPersonWalkTreeStatisticTime = TimeSpan.Zero;
        private TimeSpan getPersonListCitationsStatisticTime = TimeSpan.Zero;

        //-------------------
        public MemberTreePersonManager(XmlElement configElement, ComponentManager componentManager)
        {
            this.componentManager = componentManager;

            options = new RecordLinkingOptions(configElement);
            serverUrl = options.GetOption(Options.MemberTreeDocStore); ;
            // Uri throws here if the configured value is not a valid absolute URI, so construction
            // fails on bad configuration.
            serverUri = new Uri(serverUrl);

            Monitor.Event(MonitorEvent.Unspecified, SharedUtility.ReportingLevel.Info, "MemberTreePersonManager using " + serverUrl);

        }// end constructor
        //-------------------
        public void GetStatistics(List<ComponentStatistic> statistics)
        {
            statistics.Add(new ComponentStatistic("MemberTreePersonManager:GetPersonWalkTree", getPersonStatisticCount, getPersonWalkTreeStatisticTime.TotalMilliseconds));
            statistics.Add(new ComponentStatistic("MemberTreePersonManager:GetPersonListCitations", getPersonStatisticCount, getPersonListCitationsStatisticTime.TotalMilliseconds));
        }

        //-------------------
        public void Dispose()
        {
        }
        //-------------------
        public Person GetPerson(ConsolidationTable consolidationTable, SourceRecord source)
        {
            Person person = null;
            try
            {
                // Connects by host and port only; the stored path and query are prefixed onto each
                // request path below.
                SingleHttpRequest httpRequest = new SingleHttpRequest(serverUri.Host, serverUri.Port);


                var startTime = DateTime.Now;
                // For example, path "/store" with GroupId 7 and Pid 12 gives
                // "/store?app=rlg&op=walktree&tid=7&pid=12&gen=1".
                string walkTreeUrlPath = string.Format("{0}?app=rlg&op=walktree&tid={1}&pid={2}&gen=1", serverUri.PathAndQuery, source.GroupId, source.Pid);
                var walkTreeRoot = httpRequest.ExecuteXmlRequest(walkTreeUrlPath);
                // Time is added only once the request returns, so a request that throws adds no
                // time.
                getPersonWalkTreeStatisticTime += DateTime.Now.Subtract(startTime);

                startTime = DateTime.Now;
                string listCitationsUrlPath = string.Format("{0}?app=rlg&op=listcitations&tid={1}&pid={2}", serverUri.PathAndQuery, source.GroupId, source.Pid);
                var listCitationsRoot = httpRequest.ExecuteXmlRequest(listCitationsUrlPath);
                getPersonListCitationsStatisticTime += DateTime.Now.Subtract(startTime);

                person = new MemberTreeSerializer(componentManager).Read(consolidationTable, source, walkTreeRoot, listCitationsRoot);

                getPersonStatisticCount++;
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown, so callers never receive a null person
                // from a failed fetch.
                Monitor.Event(MonitorEvent.Unspecified, SharedUtility.ReportingLevel.Error, "Error retrieving person from " + serverUrl + " for " + source.ToString() + "\n" + ex.Message);
                throw ex;
            }
            return person;
        }
        //-------------------
        public FamilyRelation GetFamily(FamilyId familyId)
        {
            // Returns a relation holding only the given id.
            FamilyRelation family = new FamilyRelation(familyId);
            return family;

        }
        //-------------------
    }
}
