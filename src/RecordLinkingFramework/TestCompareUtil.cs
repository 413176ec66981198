/*
 * Measures comparison accuracy against a file of labelled pairs. The constructor checks that the
 * "file" option exists and creates one ConsolidationTable shared by every test. RunUtil builds a
 * TestInfo for each test element and keeps those where both records loaded. It then reports
 * recall, precision, F1 and accuracy, either at one given threshold or across a sweep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework
{
	internal class TestCompareUtil : RecordLinkingUtilBase
	{
		private string testFile;
		private int threshold;
		private ConsolidationTable consolidationTable;

		public TestCompareUtil(string config, string reportingLevelString): base(config, reportingLevelString)
		{
			// Int32.MinValue marks that no threshold was given, which switches RunUtil to the
			// sweep.
			threshold = GetConfigInt("threshold", Int32.MinValue);
			testFile = GetConfigString("file");
			if (!File.Exists(testFile))
			{
				throw new Exception(ProjectStrings.UnknownFile + testFile);
			}
			consolidationTable = new ConsolidationTable(componentManager);
		}

        private class TestInfo
        {
            /// <summary>
            /// Stays at Int32.MinValue, meaning invalid, unless both records load and are compared.
            /// </summary>
            public int Score = Int32.MinValue;
            public bool ExpectedMatch;
            public string Description;
            private Person person1;
            private Person person2;

            public TestInfo(XmlElement testElement, ConsolidationTable consolidationTable, ComponentManager componentManager)
            {
                string sourceString1 = XmlUtil.GetAttributeValue(testElement, "pid1");
                string sourceString2 = XmlUtil.GetAttributeValue(testElement, "pid2");
                this.ExpectedMatch = XmlUtil.GetAttributeBool(testElement, "match", false);

                this.person1 = TestCompareUtil.GetPerson(sourceString1, consolidationTable);
                this.person2 = TestCompareUtil.GetPerson(sourceString2, consolidationTable);
                if (this.person1 != null && this.person2 != null)
                {
                    StringWriter tracePersonStringWriter = new StringWriter();
                    // The global monitor handler is swapped for a verbose writer so the comparison
                    // trace lands in Description. The finally block restores it even when the
                    // comparison throws.
                    MonitorHandler oldHandler = Monitor.Handler;
                    Monitor.Handler = new WriterMonitorHandler(tracePersonStringWriter, ReportingLevel.Verbose);
                    try
                    {
                        this.Score = componentManager.ComparisonEngine.ComparePeople(consolidationTable, this.person1, this.person2);
                    }
                    finally
                    {
                        Monitor.Handler = oldHandler;
                        this.Description = tracePersonStringWriter.ToString();
                    }
                }   
            }

            public bool Valid
            {
                get { return Score != Int32.MinValue; }
            }

            public override string ToString()
            {
                return this.Description + "Expected: " + ((this.ExpectedMatch) ? "Match\n" : "NoMatch\n");
            }
        }

		protected override void RunUtil()
		{
			LinkedList< TestInfo> testInfos = new LinkedList<TestInfo>();
			XmlDocument testsDoc = new XmlDocument();
			testsDoc.Load(testFile);
			XmlNodeList testsNodeList = testsDoc.DocumentElement.SelectNodes("test");
			foreach(XmlElement testElement in testsNodeList)
			{
				TestInfo ti = new TestInfo(testElement, consolidationTable, componentManager);
				if(ti.Valid) 
                    testInfos.AddLast(ti);
                // Progress is printed after every 50 valid tests, along with the table's average
                // person time.
                if (ti.Valid && testInfos.Count % 50 == 0)
                    Console.WriteLine(ProjectStrings.TestsExecuted, testInfos.Count, consolidationTable.PersonTimeAverage);
			}
			if(threshold != Int32.MinValue)
			{
				ComputePrecisionRecallCurve(threshold, testInfos, true);
			}
			else
			{
				// The sweep tries thresholds 1, 51, 101 and so on up to 951, twenty in all,
				// without listing errors.
				for(int i=1; i<1000; i += 50)
				{
					ComputePrecisionRecallCurve(i, testInfos, false);
				}
			}
		}

		public static Person GetPerson(string sourceString, ConsolidationTable consolidationTable)
		{
            Person person = null;
            try
            {
                SourceRecord source = new SourceRecord(sourceString);
                person = consolidationTable.GetPerson(source);
                // Any exception while building the SourceRecord or loading it returns null, and so
                // does a record with no attributes, marriages or parents, so callers treat it as
                // missing.
                if (person != null)
                    if (person.Attributes.Count == 0 
                        && person.Marriages.Count == 0
                        && person.Parents.Count == 0)
                        person = null;
            }
            catch(Exception) {}
			return person;
		}

        private static void ComputePrecisionRecallCurve(int threshold, ICollection<TestInfo> tests, bool displayErrors)
		{
			int positiveCorrect = 0;
			int positiveWrong = 0;
			int negativeCorrect = 0;
			int negativeWrong = 0;
			foreach(TestInfo testInfo in tests)
			{
				// A score equal to the threshold counts as a reported match.
				bool reportedMatch = testInfo.Score >= threshold;
				if(reportedMatch)
				{
					if(testInfo.ExpectedMatch) 
                        positiveCorrect++;
					else 
                        positiveWrong++;
				}
				else
				{
					if(testInfo.ExpectedMatch) 
                        negativeWrong++;
					else 
                        negativeCorrect++;
				}
				if(displayErrors && reportedMatch != testInfo.ExpectedMatch)
				{
					Console.WriteLine(testInfo.ToString());
				}
			}
			// Take 8 correct matches, 2 wrong matches, 2 missed matches and 8 correct non-matches:
			// accuracy, recall, precision and F1 all come to 0.8. A zero denominator gives NaN in
			// double division rather than throwing.
			double accuracy = (double) (positiveCorrect + negativeCorrect) / (double) (positiveCorrect + positiveWrong + negativeWrong + negativeCorrect);
			double recall = (double) (positiveCorrect) / (double) (positiveCorrect + negativeWrong);
			double precision = (double) (positiveCorrect) / (double) (positiveCorrect + positiveWrong);
			double f1 = 2.0*(precision*recall)/(precision+recall);
			Console.WriteLine("Tests: {0}, Threshold: {1}, Recall: {2:p}, Precision: {3:p}, F1: {4:p}, Accuracy: {5:p}", tests.Count, threshold, recall, precision, f1, accuracy);
		}

	}
}
