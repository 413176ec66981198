using System;

namespace RecordLinkingFramework
{
    /// <summary>
    /// A partition manager provides search key generation and
    /// partitioning support.
    /// </summary>
    public interface PartitionManager : IDisposable, RecordLinkingComponent
    {
        /// <summary>
        /// Given a key, search the partitions and returned found persons.
        /// </summary>
        PartitionResult[] CreatePartition(
            ConsolidationTable consolidationTable,
            Person sourcePerson,
            int maxPartitionSize,
            int partitionScoreThreshold,
            string[] sources);


        /// <summary>
        /// Given a person, generate a search key from available attributes.
        /// This key can then be used to search the partition table.
        /// </summary>
        string GeneratePartitionKey(ConsolidationTable consolidationTable, Person sourcePerson);
    }
}
