/*
 * Builds a file of non-match test cases. Each "test" element's pid1 in the training file is loaded
 * and partitioned against two fixed sources. Each partition member that the probabilistic engine
 * scores below zero is written as a test with match='false'. Output stops once "count" cases are
 * written.
 */
using System;
using System.Text;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework
{
	internal class GenerateDataUtil : RecordLinkingUtilBase
	{
		private string trainingFilename;
		private string outFilename;
		private int desiredCount;

		public GenerateDataUtil(string config, string reportingLevelString): base(config, reportingLevelString)
		{
			trainingFilename = GetConfigString("file");
			outFilename = GetConfigString("out");
			// Defaults to 2000 negative tests when "count" is absent; int.Parse throws on a
			// non-numeric value.
			desiredCount = GetConfigInt("count", 2000);
		}

		protected override void RunUtil()
		{
			using(XmlTextWriter xmlWriter = new XmlTextWriter(outFilename, Encoding.UTF8))
			{
				xmlWriter.QuoteChar = '\'';
				xmlWriter.Formatting = Formatting.Indented;
				xmlWriter.WriteStartElement("tests");
				ConsolidationTable consolidationTable = new ConsolidationTable(componentManager);
				string[] partitionSources = new string[] {"c:goldenrecord", "c:42mini"};
                int totalNegativeCount = 0;
                XmlDocument trainingDoc = new XmlDocument();
                trainingDoc.Load(trainingFilename);
                XmlNodeList trainingSet = trainingDoc.DocumentElement.SelectNodes("test");
                foreach(XmlElement testNode in trainingSet)
                {
                    string sourceString = XmlUtil.GetAttributeValue(testNode, "pid1");
                    // GetPerson returns null for records that fail to load or carry no data, so
                    // those pids are skipped silently.
                    Person delta = TestCompareUtil.GetPerson(sourceString, consolidationTable);
                    if (delta != null)
                    {
                        int deltaNegativeCount = 0;
                        // The partition size of 50 and score threshold of 10 are fixed here and do
                        // not use the RecordLinker settings.
                        PartitionResult[] partitionResults = componentManager.PartitionManager.CreatePartition(consolidationTable, delta, 50, 10, partitionSources);
                        foreach (PartitionResult result in partitionResults)
                        {
                            Person responder = TestCompareUtil.GetPerson(result.Source.ToString(), consolidationTable);
                            if (responder != null)
                            {
                                // The cast requires the configured engine to be a
                                // ProbabilisticComparisonEngine; any other engine throws
                                // InvalidCastException here.
                                int actualScore = ((ProbabilisticComparisonEngine) componentManager.ComparisonEngine).ComparePeople(consolidationTable, delta, responder, false);
                                if (actualScore < 0)
                                {
                                    xmlWriter.WriteStartElement("test");
                                    xmlWriter.WriteAttributeString("pid1", delta.Source.ToString());
                                    xmlWriter.WriteAttributeString("pid2", responder.Source.ToString());
                                    xmlWriter.WriteAttributeString("match", "false");
                                    xmlWriter.WriteEndElement();
                                    totalNegativeCount++;
                                    // Caps each delta at five negatives. With count 2000, the
                                    // 2000th write breaks this loop and the check below ends the
                                    // outer loop too.
                                    if (++deltaNegativeCount >= 5 || totalNegativeCount >= desiredCount)
                                        break;
                                }
                            }
                        }
                        Console.WriteLine(delta.ToString() + " - " + deltaNegativeCount.ToString());
                    }
                    if (totalNegativeCount >= desiredCount)
                        break;
                }
				xmlWriter.WriteEndElement();
			}
		}
	}
}
