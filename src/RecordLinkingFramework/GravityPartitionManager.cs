/*
 * Builds record partitions for a person by turning the person into a query and sending it as an
 * XML DoGlobalQuery package to the collator pool through the component manager's Gravity
 * connector, then reading the scored hits back. A second GetDocument request to the document store
 * replaces each hit's ID with a persistent ID. When a consolidation table is given, that request
 * also adds any person the table lacks. CreatePartition drives the chain: query generation,
 * ExecuteQuery, HandleGravityErrors, ParseQueryResponse and GetPersistentIDs; GeneratePartitionKey
 * produces the same query text. Times for the generate, execute and parse stages build up in
 * fields across calls, and GetStatistics reports them under one shared count.
 */
using SharedUtility;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace RecordLinkingFramework
{
    /// <summary>
    /// Implements a partition manager that uses the match results page to
    /// create record score partitions.
    /// </summary>
    internal class GravityPartitionManager : PartitionManager
    {
        /// <summary>
        /// When true, the query asks for score information and each result keeps its raw
        /// query-result XML in Info.
        /// </summary>
        private bool collectQueryInfo = false;
        private ComponentManager componentManager;
        private int executeQueryStatisticCount;
        /// <summary>
        /// These initial values are replaced in the constructor by the configured options.
        /// </summary>
        private int maxItemCount = 3;
        private int maxMarriageCount = 2;
        private int maxParentCount = 1;
        private TimeSpan generateQueryStatisticTime = TimeSpan.Zero;
        private TimeSpan executeQueryStatisticTime = TimeSpan.Zero;
        private TimeSpan parseResponseStatisticTime = TimeSpan.Zero;
        /// <summary>
        /// Used when a caller passes null sources; each entry's first character picks databases or
        /// categories, and the text from the third character on is the name sent.
        /// </summary>
        private static string[] DefaultSources = new string[] { "D:owt" };

        public GravityPartitionManager(XmlElement configElement, ComponentManager componentManager)
        {
            this.componentManager = componentManager;
            // Options are read through RecordLinkingOptions; 3, 2 and 2 are the defaults passed
            // for the three limits.
            RecordLinkingOptions options = new RecordLinkingOptions(configElement);
            maxItemCount = options.GetOptionInt(Options.MaxItemCount, 3);
            maxMarriageCount = options.GetOptionInt(Options.MaxMarriageCount, 2);
            maxParentCount = options.GetOptionInt(Options.MaxParentCount, 2);
            Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Info, "GravityPartitionManager");
        }

        public void GetStatistics(List<ComponentStatistic> statistics)
        {
            // All three entries share executeQueryStatisticCount, which ExecuteQuery raises once
            // per request, and the times are totals in milliseconds since construction.
            statistics.Add(new ComponentStatistic("GravityPartitionManager:GenerateQuery", this.executeQueryStatisticCount, this.generateQueryStatisticTime.TotalMilliseconds));
            statistics.Add(new ComponentStatistic("GravityPartitionManager:ExecuteQuery", this.executeQueryStatisticCount, this.executeQueryStatisticTime.TotalMilliseconds));
            statistics.Add(new ComponentStatistic("GravityPartitionManager:ParseQuery", this.executeQueryStatisticCount, this.parseResponseStatisticTime.TotalMilliseconds));
        }

        public void Dispose()
        {
        }

        public int MaxItemCount
        {
            get { return maxItemCount; }
        }

        public int MaxParentCount
        {
            get { return maxParentCount; }
        }

        public int MaxMarriageCount
        {
            get { return maxMarriageCount; }
        }

        /// <summary>
        /// Gets or sets whether the match information should be collected during queries.
        /// </summary>
        public bool CollectQueryInfo
        {
            get { return collectQueryInfo; }
            // Read by ExecuteQuery and ParseQueryResponse at call time, so a change takes effect
            // on the next query.
            set { collectQueryInfo = value; }
        }

        private static class Options
        {
            public const string MaxItemCount = "maxItemCount";
            public const string MaxMarriageCount = "maxMarriageCount";
            public const string MaxParentCount = "maxParentCount";
        }

        /// <summary>
        /// Creates a partition that consists of the the specified source.
        /// </summary>
        public PartitionResult[] CreatePartition(ConsolidationTable consolidationTable, Person sourcePerson, int maxPartitionSize, int partitionScoreThreshold, string[] sources)
        {
            // Only null falls back to DefaultSources; an empty array is passed on as it is.
            if (sources == null)
            {
                sources = DefaultSources;
            }
            string gravityQuery = null;
            DateTime queryStatisticTime = DateTime.Now;
            // Only generation is timed here; execution and parsing are timed inside ExecuteQuery.
            gravityQuery = new GravityQueryGenerator().Generate(consolidationTable, sourcePerson, maxItemCount, maxMarriageCount, maxParentCount);
            this.generateQueryStatisticTime += DateTime.Now.Subtract(queryStatisticTime);
            PartitionResult[] results = ExecuteQuery(consolidationTable, gravityQuery, maxPartitionSize, partitionScoreThreshold, sources);

            return results;
        }

        /// <summary>
        /// Generates a query key for the specified person. If the same key is sent to
        /// the CreatePartition for the matching person, the results should be the same.
        /// </summary>
        public string GeneratePartitionKey(ConsolidationTable consolidationTable, Person sourcePerson)
        {
            // Uses the same generator and limits as CreatePartition, so the key equals the query
            // CreatePartition would send for this person and table.
            string query = new GravityQueryGenerator().Generate(consolidationTable, sourcePerson, maxItemCount, maxMarriageCount, maxParentCount);
            return query;
        }

        /// <summary>
        /// Executes the specified query.
        /// </summary>
        private PartitionResult[] ExecuteQuery(ConsolidationTable consolidationTable, string query, int maxPartitionSize, int partitionScoreThreshold, string[] sources )
        {
            // The message is plain text: a leading 'c' followed by the XML package. The query,
            // size and threshold are placed into single-quoted attribute values, and score-info
            // gets True or False from bool.ToString.
            string gravityMessage =
                "c" +
                "<package>" +
                 "<request command='DoGlobalQuery'>" +
                    CreateSourceString(sources) +
                    "<param name='query' value='" + query + "' />" +
                    "<param name='filter' value='' />" +
                    "<param name='max-results' value='" + maxPartitionSize + "' />" +
                    "<param name='start-sortkey' value='' />" +
                    "<param name='min-score' value='" + partitionScoreThreshold + "' />" +
                    "<param name='direction' value='forward' />" +
                    "<param name='access-code' value='109' />" +
                    "<param name='num-databases' value='0' />" +
                    "<param name='score-info' value='" + collectQueryInfo.ToString() + "' />" +
                 "</request>" +
                "</package>";
            // Counted before the request, so a request that throws is still counted, though its
            // time is never added because the exception skips the timing lines.
            this.executeQueryStatisticCount++;
            DateTime executeQueryTime = DateTime.Now;
            XmlElement responseElement = componentManager.GravityConnector.MakeRequest(gravityMessage, PoolTypes.Collator);
            // Sits inside the timed span, so the error check counts toward execute time, and it
            // throws before any parsing.
            HandleGravityErrors(responseElement, query);
            this.executeQueryStatisticTime += DateTime.Now.Subtract(executeQueryTime);
        
            DateTime parseResponseTime = DateTime.Now;
            PartitionResult[] retVal = ParseQueryResponse(consolidationTable, query, responseElement);
            this.parseResponseStatisticTime += DateTime.Now.Subtract(parseResponseTime);

            // The query is logged only when verbose monitoring is on.
            if (Monitor.IsMonitoring(ReportingLevel.Verbose))
            {
                Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Verbose, "Partition Query", query);
            }
            return retVal;
        }

        private string CreateSourceString(string[] sources)
        {
            // Reassigned for each entry, so the last entry alone decides between databases and
            // categories for the whole list.
            bool isDatabase = true;
            StringBuilder buffer = new StringBuilder();
            foreach (string prefix in sources)
            {
                // Each entry needs at least two characters: the first picks the kind, without
                // regard to case, and Substring(2) drops the first two.
                isDatabase = (Char.ToLower(prefix[0]) == 'd');
                if (buffer.Length > 0)
                {
                    buffer.Append('|');
                }
                buffer.Append(prefix.Substring(2));
            }
            // Example: {"D:owt"} gives <param name='databases' value='owt' />, and several entries
            // are joined with '|'. An empty array gives databases with an empty value.
            return string.Format("<param name='{0}' value='{1}' />", (isDatabase ? "databases" : "categories"), buffer);
        }

        /// <summary> Parse the query response into a table of person ranks and Ids.
        /// </summary>
        private PartitionResult[] ParseQueryResponse(ConsolidationTable consolidationTable, string query, XmlElement responseElement)
        {
            // The GetDocument request is built alongside the results so its doc elements follow
            // the same order, which GetPersistentIDs relies on when it pairs responses by index.
            StringBuilder gravityMessageBuffer = new StringBuilder("d<package><request command='GetDocument'>");
            List<PartitionResult> retVal = new List<PartitionResult>();
            XmlNodeList queryResultNodes = responseElement.SelectNodes("/package/response/query-result");
            foreach (XmlElement queryResultNode in queryResultNodes)
            {
                long recId = XmlUtil.GetAttributeLong(queryResultNode, "rec-id");
                int dbid = XmlUtil.GetAttributeInt(queryResultNode, "dbid");
                // The hit's score becomes the PartitionResult score.
                int score = XmlUtil.GetAttributeInt(queryResultNode, "score");
                PartitionResult partitionResult = new PartitionResult(new SourceRecord(recId, dbid), score);
                if (collectQueryInfo)
                {
                    partitionResult.Info = queryResultNode.OuterXml;
                }
                retVal.Add(partitionResult);
                gravityMessageBuffer.AppendFormat("<doc dbid='{0}' rec-id='{1}' offsets='' long-format='true'/>", dbid, recId);
            }
            // Closed and sent even when there were no hits, as an empty GetDocument request.
            gravityMessageBuffer.Append("</request></package>");
            GetPersistentIDs(consolidationTable, retVal, gravityMessageBuffer.ToString());
            return retVal.ToArray();
        }

        private void HandleGravityErrors(XmlElement responseElement, string query)
        {
            // Only the first exception element is checked, and its message attribute becomes the
            // text of a plain Exception.
            XmlNode errorElement = responseElement.SelectSingleNode("/package/response/exception");
            if (errorElement != null)
            {
                throw new Exception(XmlUtil.GetAttributeValue(errorElement, "message"));
            }
        }

        /// <summary>
        /// Retrieves the source records for each Gravity result.
        /// </summary>
        private void GetPersistentIDs(ConsolidationTable consolidationTable, List<PartitionResult> results, string gravityMessage)
        {
            // The i-th d element of the document-store response is paired with the i-th result, so
            // the response must list documents in request order and no more of them than there are
            // results.
            GravitySerializer serializer = new GravitySerializer(componentManager);

            // Go to Gravity to translate SIDs into PIDs.
            XmlElement responseElement = componentManager.GravityConnector.MakeRequest(gravityMessage, PoolTypes.DocumentStore);
            int index = 0;
            XmlNodeList documentNodes = responseElement.SelectNodes("/package/response/d");
            foreach (XmlElement documentNode in documentNodes)
            {
                // Note if translate fails, we don't change the SID. The image lookup will fail, but the rest of the query will still succeed.
                long pid = XmlUtil.GetAttributeLong(documentNode, "persistent-id", results[index].Source.Pid);
                // Writes into the SourceRecord held by the result, so the returned results carry
                // persistent IDs and the ContainsPerson check below uses the updated ID.
                results[index].Source.Pid = pid;
                // A null table skips person loading but still updates the IDs.
                if (consolidationTable != null && !consolidationTable.ContainsPerson(results[index].Source))
                { 
                    Person person = serializer.ReadFromPersonElement(results[index].Source, consolidationTable, documentNode);
                    // A null from the serializer means nothing is added and the loop moves on.
                    if (person != null)
                    {
                        consolidationTable.AddPerson(person);
                    }
                }
                index++;
            }
        }
    }
}
