/*
 * Serves partitions from a table loaded once from the configuration, where each partitionSet
 * element maps a source record to a fixed, ordered list of results. CreatePartition looks up the
 * person's source and returns at most maxPartitionSize of the stored results; the score threshold
 * and sources are not consulted. GeneratePartitionKey returns one constant key for every person.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework
{
    /// <summary> Loads a fixed configuration of partitions loaded from the configuration XML files.
    /// </summary>
    internal class MemoryPartitionManager : PartitionManager
	{
        public MemoryPartitionManager(XmlElement configElement, ComponentManager componentManager)
        {
            // Within a partitionSet, a child named source sets the key and each child named result
            // adds an entry whose score is its rank attribute, 0 if absent; other names are
            // ignored.
            XmlNodeList children = configElement.SelectNodes("./partitionSet");
            foreach (XmlElement personConfigElement in children)
            {
                SourceRecord key = null;
                List<PartitionResult> list = new List<PartitionResult>();
                foreach (XmlElement propertyElement in personConfigElement.ChildNodes)
                {
                    switch (propertyElement.Name)
                    {
                        case "source":
                            key = new SourceRecord(propertyElement);
                            break;
                        case "result":
                            SourceRecord source = new SourceRecord(propertyElement);
                            int rank = XmlUtil.GetAttributeInt(propertyElement, "rank", 0);
                            PartitionResult result = new PartitionResult(source, rank);
                            list.Add(result);
                            break;
                    }
                }
                // Dictionary.Add throws on a duplicate key and on a null key, and the key is null
                // when a partitionSet has no source child.
                partitionTable.Add(key, list.ToArray());
            }
        }

        public void GetStatistics(List<ComponentStatistic> statistics)
        {
        }

        public void Dispose()
        {
        }

        public PartitionResult[] CreatePartition(ConsolidationTable consolidationTable, Person sourcePerson, int maxPartitionSize, int partitionScoreThreshold, string[] sources)
        {
            PartitionResult[] searchResults = null;
            // The lookup depends on SourceRecord equality and hashing.
            if (partitionTable.TryGetValue(sourcePerson.Source, out searchResults))
            {
                // Example: with 5 stored results and a limit of 3, a new array of the first 3 is
                // returned. Otherwise the stored array itself is returned, so callers share it
                // with the table.
                if (searchResults.Length > maxPartitionSize)
                {
                    PartitionResult[] results = new PartitionResult[maxPartitionSize];
                    Array.Copy(searchResults, results, maxPartitionSize);
                    searchResults = results;
                }
            }
            else
            {
                // One shared zero-length array is returned for every unknown source.
                searchResults = emptyPartition;
            }
            return searchResults;
        }

        /// <summary>
        /// Generates a query key for the specified person. If the same key is sent to
        /// the CreatePartition for the matching person, the results should be the same.
        /// For the memory partition manager, this always returns the same key.
        /// </summary>
        public string GeneratePartitionKey(ConsolidationTable consolidationTable, Person sourcePerson)
        {
            return "MemoryPartitionManagerInfo";
        }

        /// <summary>
        /// These initializers run before the constructor body even though they are declared last.
        /// </summary>
        private PartitionResult[] emptyPartition = new PartitionResult[0];
        private Dictionary<SourceRecord, PartitionResult[]> partitionTable = new Dictionary<SourceRecord, PartitionResult[]>();
    }
}
