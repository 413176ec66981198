/*
 * Prints the partition results for each listed person. The constructor loads every '+'-separated
 * "people" record through one ConsolidationTable. RunUtil partitions each person against the
 * '+'-separated "sources" using the RecordLinker's partition size and score threshold, and prints
 * the results between blank lines.
 */
using System;
using System.Collections.Generic;
using SharedUtility;

namespace RecordLinkingFramework
{
	internal class GetPartitionUtil : RecordLinkingUtilBase
	{
		private PartitionManager partitionManager;
		private string[] sources;
        private List<Person> people = new List<Person>();

		public GetPartitionUtil(string config, string reportingLevelString): base(config, reportingLevelString)
		{
			partitionManager = componentManager.PartitionManager;
			ConsolidationTable consolidationTable = new ConsolidationTable(componentManager);
			sources = GetConfigString("sources", "D:owt").Split('+');
			string[] peopleStrings = GetConfigString("people").Split('+');
			foreach(string sourceString in peopleStrings)
			{
                Person person = consolidationTable.GetPerson(new SourceRecord(sourceString));
                people.Add(person);
			}
		}

		protected override void RunUtil()
		{
            foreach(Person person in people)
			{
				// Each person gets a fresh table, so state recorded while partitioning one person
				// is not seen when partitioning the next.
				ConsolidationTable consolidationTable = new ConsolidationTable(componentManager);
				PartitionResult[] results = partitionManager.CreatePartition(consolidationTable, person, componentManager.RecordLinker.MaxPartitionSize, componentManager.RecordLinker.PartitionScoreThreshold, sources);
				Console.WriteLine();
				foreach(PartitionResult result in results)
				{
					Console.WriteLine(result.ToString());
				}
				Console.WriteLine();
			}

		}
	}
}
