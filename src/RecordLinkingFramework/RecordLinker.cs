using System;
using System.Collections.Generic;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework
{
	/// <summary>
	/// The record linker class is high-level interface that manages the partition and comparison manager
	/// to make complete matches of people.
	/// public methods:
	/// ConsolidationInfo[] RecordLinkPerson
	/// 	Compares the person against all the people that match his demographics using configuration
	/// 	parameters to determine the size of the partition and the minimum match necessary.
	/// void EnhancePedigree - given a pedigree source it matches all the people in the pedigree and
	/// 	people that can be directly referenced by the pedigree (children, spouses, parents).  Enhance
	/// 	can be called multiple times and processes multiple levels of the pedigree.
	/// </summary>
	public class RecordLinker : IDisposable
	{
		private int maxPartitionSize;
		private ComponentManager componentManager;
		public readonly int PartitionScoreThreshold;
		public readonly int ComparisonScoreThreshold;

		public RecordLinker(XmlElement configElement, ComponentManager componentManager)
		{
			this.componentManager = componentManager;
			RecordLinkingOptions options = new RecordLinkingOptions(configElement);
			// Defaults are partition size 20, partition threshold 300 and comparison threshold
			// 500.
			MaxPartitionSize = options.GetOptionInt(Options.MaxPartitionSize, 20);
			PartitionScoreThreshold = options.GetOptionInt(Options.PartitionScoreThreshold, 300);
			ComparisonScoreThreshold = options.GetOptionInt(Options.ComparisonScoreThreshold, 500);
		}

		public void Dispose()
		{
		}

		public int MaxPartitionSize
		{
			get {return maxPartitionSize;}
			set {maxPartitionSize = value; }
		}

		public ICollection<ConsolidationInfo> RecordLinkPerson(Person person, ConsolidationTable consolidationTable, string[] partitionSources, int maxPartitionSize, bool singleDatabaseResult)
		{
			/*
			 * singleDatabaseScores - When a single database result is required the key is the database id
			 * and the value is the highest score consolidation we found in that database.
			 */
			List<ConsolidationInfo> consolidations = new List<ConsolidationInfo>();
			Dictionary<int, ConsolidationInfo> singleDatabaseScores = new Dictionary<int, ConsolidationInfo>();
			
			// This uses the maxPartitionSize argument, not the MaxPartitionSize property.
			foreach(PartitionResult partitionResult in componentManager.PartitionManager.CreatePartition(consolidationTable, person, maxPartitionSize, PartitionScoreThreshold, partitionSources))
			{
				ConsolidationInfo previousScore;
				// TryGetValue leaves previousScore null when the database has no entry, which is
				// always the case unless singleDatabaseResult is set, because only that path fills
				// the dictionary. Once a database holds a kept match scoring 500 or more, its
				// remaining candidates are not compared.
				singleDatabaseScores.TryGetValue(partitionResult.Source.DbId, out previousScore);
				// A result from a single database is required, if we already have the best match for that database
				// we can skip comparison.
				if(previousScore == null || previousScore.Score < 500)
				{
					Person other = consolidationTable.GetPerson(partitionResult.Source);
					int score = componentManager.ComparisonEngine.ComparePeople(consolidationTable, person, other);
					// A score equal to ComparisonScoreThreshold is kept here, whereas
					// ConsolidatePeople needs a strictly higher score.
					if(score < ComparisonScoreThreshold) continue;
					if(previousScore == null || score > previousScore.Score)
					{
						ConsolidationInfo info = new ConsolidationInfo(person, other, score);
						if(singleDatabaseResult)
						{
							singleDatabaseScores[partitionResult.Source.DbId] = info;
						}
						consolidations.Add(info);
						// In single-database mode the better match replaces the earlier one,
						// leaving at most one result per DbId.
						if(previousScore != null)
						{
							consolidations.Remove(previousScore);
						}
					}
				}
			}
			return consolidations;
		}

		public void EnhancePedigree(Person person, int depth, ConsolidationTable consolidationTable, string[] partitionSources)
		{
			// Only the person's own partition is consolidated (firstOnly), and only if the person
			// is not already consolidated.
			if(!consolidationTable.IsConsolidated(person.Source))
			{
				ConsolidatePartitionClusters(person, consolidationTable, partitionSources, true);
			}
			// Depth 0 limits this call to the person's immediate children, spouses and parents;
			// ancestors are reached through the recursion below.
			ConsolidatePedigree(person, 0, consolidationTable);
			// Each level recurses with depth - 1, so depth 2 covers parents and grandparents. A
			// negative depth never reaches 0 and keeps climbing until no parents remain.
			if(depth != 0)
			{
				FamilyRelation[] parents = person.Parents.ToFamilyRelationArray();
				foreach(FamilyRelation parent in parents)
				{
					if(parent.FamilyId.Father != null)
					{
						Person father = consolidationTable.GetPerson(parent.FamilyId.Father);
						EnhancePedigree(father, depth - 1, consolidationTable, partitionSources);
					}
					if(parent.FamilyId.Mother != null)
					{
						Person mother = consolidationTable.GetPerson(parent.FamilyId.Mother);
						EnhancePedigree(mother, depth - 1, consolidationTable, partitionSources);
					}
				}
			}
		}

		private void ConsolidatePartitionClusters(Person person, ConsolidationTable consolidationTable, string[] partitionSources, bool firstOnly)
		{
			LinkedList<SourceRecord> partitionPeople = GetPartitionPeople(consolidationTable, person, partitionSources);
			ConsolidatePeople(partitionPeople, consolidationTable, firstOnly);
		}

		public void ConsolidatePedigree(Person person, int depth, ConsolidationTable consolidationTable)
		{
			ConsolidateChildren(person, consolidationTable);
			ConsolidateSpouses(person, consolidationTable);
			ConsolidateParents(person, consolidationTable);
			if(depth != 0)
			{
				foreach(FamilyRelation parent in person.Parents.ToFamilyRelationArray())
				{
					if(parent.FamilyId.Father != null)
					{
						Person father = consolidationTable.GetPerson(parent.FamilyId.Father);
						ConsolidatePedigree(father, depth - 1, consolidationTable);
					}
					if(parent.FamilyId.Mother != null)
					{
						Person mother = consolidationTable.GetPerson(parent.FamilyId.Mother);
						ConsolidatePedigree(mother, depth - 1, consolidationTable);
					}
				}
			}
		}

		private void ConsolidateChildren(Person person, ConsolidationTable consolidationTable)
		{
			LinkedList<SourceRecord> childrenList = new LinkedList<SourceRecord>();
			foreach(FamilyRelation marriage in person.Marriages)
			{
				foreach(ChildRelation childRelation in marriage.Children)
				{
					AppendPersonList(childrenList, childRelation.Child);
				}
			}
			ConsolidatePeople(childrenList, consolidationTable, false);
		}

		private void ConsolidateSpouses(Person person, ConsolidationTable consolidationTable)
		{
			LinkedList<SourceRecord> spouseList = new LinkedList<SourceRecord>();
			foreach(FamilyRelation marriage in person.Marriages)
			{
				SourceRecord spouse = marriage.FamilyId.GetSpouse(person.Source);
				AppendPersonList(spouseList, spouse);
			}
			ConsolidatePeople(spouseList, consolidationTable, false);
		}

		private void ConsolidateParents(Person person, ConsolidationTable consolidationTable)
		{
			LinkedList<SourceRecord> womenList = new LinkedList<SourceRecord>();
			LinkedList<SourceRecord> menList = new LinkedList<SourceRecord>();
			foreach(FamilyRelation parent in person.Parents)
			{
				AppendPersonList(menList, parent.FamilyId.Father);
				AppendPersonList(womenList, parent.FamilyId.Mother);
			}
			// Fathers and mothers are consolidated in separate lists, so a father is never
			// compared with a mother.
			ConsolidatePeople(menList, consolidationTable, false);
			ConsolidatePeople(womenList, consolidationTable, false);
		}

		private void AppendPersonList(LinkedList<SourceRecord> list, SourceRecord source)
		{
			// Null sources and duplicates are skipped, so each record appears once in a list.
			if(source != null && !list.Contains(source))
			{
				list.AddLast(source);
			}
		}

		private void ConsolidatePeople(LinkedList<SourceRecord> personList, ConsolidationTable consolidationTable, bool firstOnly)
		{
			ComparisonEngine comparisonEngine = componentManager.ComparisonEngine;
			LinkedListNode<SourceRecord> firstNode = personList.First;
			while(firstNode != null)
			{
				Person firstPerson = consolidationTable.GetPerson(firstNode.Value);
				{
					LinkedListNode<SourceRecord> secondNode = firstNode.Next;
					while(secondNode != null)
					{
						// nextNode is captured first because removing secondNode detaches it from
						// the list.
						LinkedListNode<SourceRecord> nextNode = secondNode.Next;
						Person secondPerson = consolidationTable.GetPerson(secondNode.Value);
						// because we consolidate, we may have made two people which are really the same
						// person but were separate sources, we don't want to consolidate the same person
						if(secondPerson.Source != firstPerson.Source)
						{
							int probability = comparisonEngine.ComparePeople(consolidationTable, secondPerson, firstPerson);
							if(probability > ComparisonScoreThreshold)
							{
								consolidationTable.Consolidate(firstPerson, secondPerson, probability);
								// A merged person is removed so that later first nodes do not
								// compare against it again.
								personList.Remove(secondNode);
							}
						}
						secondNode = nextNode;
					}
				}
				firstNode = firstNode.Next;
				// With firstOnly, only the head of the list is compared against the rest.
				if(firstOnly) break;
			}
		}

		private LinkedList<SourceRecord> GetPartitionPeople(ConsolidationTable consolidationTable, Person person, string[] partitionSources)
		{
			PartitionResult[] partitionResults = componentManager.PartitionManager.CreatePartition(consolidationTable, person, MaxPartitionSize, PartitionScoreThreshold, partitionSources);
            LinkedList<SourceRecord> clusterPeople = new LinkedList<SourceRecord>();
			// The person goes first so that firstOnly compares exactly this person with the
			// partition.
			clusterPeople.AddFirst(person.Source);
			foreach(PartitionResult partitionResult in partitionResults)
			{
				// Only results strictly above PartitionScoreThreshold join the cluster.
				if(partitionResult.Score > PartitionScoreThreshold)
				{
					AppendPersonList(clusterPeople, partitionResult.Source);
				}
			}
			return clusterPeople;
		}
	}
}
