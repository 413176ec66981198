/*
 * Runs each command of the program through Samples.Run on sample data from the memory config, with
 * a reporting level as the last argument, and checks the exit code and the printed output. Exit
 * code 0 means the command succeeded and 1 means it failed. Most tests also feed the command bad
 * input and check the message that reports it.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RecordLinkingFramework.Tests
{
	public class CommandTests
	{
		[Fact]
		public void ComparePersonScoresTheFirstPersonAgainstTheOthers()
		{
			string output;
			// The first person of the list is scored against each of the others, so this run
			// prints pairs 1:1/1:2 and 1:1/5:2.
			Assert.Equal(0, Samples.Run(out output, "ComparePerson", "config=" + Samples.MemoryConfig() + ";people=1:1+1:2+5:2", "Warning"));
			Assert.True(Samples.Score(output, "John Henry Smith (1:1) John H Smith (1:2)") > 300);
			Assert.Equal(0, Samples.Score(output, "John Henry Smith (1:1) Robert Taylor (5:2)"));

			// The people option can also name a file of people instead of a '+'-joined list.
			Assert.Equal(0, Samples.Run(out output, "ComparePerson", "config=" + Samples.MemoryConfig() + ";people=" + Samples.Path("people.txt"), "Warning"));
			Assert.True(Samples.Score(output, "William Smith (3:1) Bill Smith (3:2)") > 300);

			// An unknown id is reported by name, and the exit code is not checked.
			Samples.Run(out output, "ComparePerson", "config=" + Samples.MemoryConfig() + ";people=99:1+1:1", "Warning");
			Assert.Contains("99:1 was not found or contains no information.", output);
		}

		[Fact]
		public void OptionStringIsReadAsTrimmedNameValuePairs()
		{
			string output;
			// Spaces around names and values, an entry without '=' and a trailing ';' must all be
			// accepted.
			Assert.Equal(0, Samples.Run(out output, "ComparePerson", " config = " + Samples.MemoryConfig() + " ;junk; people=1:1+1:2;", "Warning"));
			Assert.Contains("John Henry Smith (1:1) John H Smith (1:2) = ", output);

			Assert.Equal(1, Samples.Run(out output, "ComparePerson", "config=" + Samples.MemoryConfig(), "Warning"));
			Assert.Contains("Missing required configuration parameter: people", output);

			// A component's bad option is reported with its own message, not the reflection's wrapping.
			Assert.Equal(1, Samples.Run(out output, "ComparePerson", "config=" + Samples.Config("memory.xml", "value='600'", "value='six hundred'") + ";people=1:1+1:2", "Warning"));
			Assert.Contains("'six hundred' was not in a correct format", output);

			// An unknown command name prints the usage text and exits with 1.
			Assert.Equal(1, Samples.Run(out output, "Compare", "people=1:1"));
			Assert.Contains("Usage:", output);
		}

		[Fact]
		public void ReportingLevelAndEnvironmentChooseWhatIsPrintedAndRead()
		{
			string config = Samples.MemoryConfig();
			string output;
			// At Verbose, each compared pair and each setting value are printed; the default
			// environment gives minIndividualScore 110.
			Samples.Run(out output, "ComparePerson", "config=" + config + ";people=1:1+1:2", "Verbose");
			Assert.Contains("PeopleCompared John Henry Smith (1:1) John H Smith (1:2)", output);
			Assert.Contains("minIndividualScore: 110", output);

			// Without a reporting level the PeopleCompared lines are not printed, and
			// environment=strict switches minIndividualScore to 700.
			Samples.Run(out output, "ComparePerson", "config=" + config + ";people=1:1+1:2;environment=strict");
			Assert.DoesNotContain("PeopleCompared", output);
			Assert.Contains("minIndividualScore: 700", output);
		}

		[Theory]
		[InlineData("ProbabilisticComparisonEngine")]
		[InlineData("SimpleComparisonEngine")]
		[InlineData("FTM.Research.ContactsComparisonEngine")]
		public void EachEngineScoresADuplicateAboveADifferentPerson(string engine)
		{
			string output;
			// Runs once per engine named in the InlineData; each one must rank the misspelt
			// duplicate above the other person.
			Assert.Equal(0, Samples.Run(out output, "ComparePerson", "config=" + Samples.MemoryConfig(engine) + ";people=2:1+2:2+6:2", "Warning"));
			Assert.True(Samples.Score(output, "Mary Ann Jones (2:1) Mary Ann Jonse (2:2)") > Samples.Score(output, "Mary Ann Jones (2:1) Emma Taylor (6:2)"));
		}

		[Fact]
		public void GetPersonWritesPeopleAndTheirFamiliesWithSourcesWhenAsked()
		{
			string output;
			Assert.Equal(0, Samples.Run(out output, "GetPerson", "config=" + Samples.MemoryConfig() + ";people=1:1;sources=true", "Warning"));
			Assert.Contains("<person id='1:1'>", output);
			Assert.Contains("<source id='9001:50' />", output);
			Assert.Contains("<child q='145' c='3:1' />", output);

			// Without sources=true, no source element is written.
			Samples.Run(out output, "GetPerson", "config=" + Samples.MemoryConfig() + ";people=1:1", "Warning");
			Assert.DoesNotContain("<source", output);
		}

		[Fact]
		public void GetPartitionPrintsEachCandidateWithItsScore()
		{
			string output;
			Assert.Equal(0, Samples.Run(out output, "GetPartition", "config=" + Samples.MemoryConfig() + ";people=1:1", "Warning"));
			// Candidates are printed in descending score order: 950, 600, 350, then 320.
			Assert.Matches("1:2 950\\s+7:2 600\\s+5:2 350\\s+3:1 320", output);
		}

		[Fact]
		public void TestComparePrintsPrecisionAndRecallAndTheMismatches()
		{
			// Two pairs are true matches and four are not.
			string tests = Samples.WriteTemp("tests.xml", "<tests>"
				+ "<test pid1='1:1' pid2='1:2' match='true' /><test pid1='3:1' pid2='3:2' match='true' />"
				+ "<test pid1='4:1' pid2='4:2' match='false' /><test pid1='1:1' pid2='5:2' match='false' />"
				+ "<test pid1='1:1' pid2='3:1' match='false' /><test pid1='3:1' pid2='5:1' match='false' /></tests>");
			string output;
			Assert.Equal(0, Samples.Run(out output, "TestCompare", "config=" + Samples.MemoryConfig() + ";file=" + tests + ";threshold=300", "Warning"));
			// At threshold 300 both true matches are found, so recall is 2/2 = 100 %. A precision
			// of 66.67 % means three pairs scored above the threshold, one of them a non-match:
			// the Sarah Smith pair, printed with Expected: NoMatch. Accuracy is 5 of 6 = 83.33 %,
			// and F1 is 2·0.667·1/1.667 = 80 %.
			Assert.Contains("Tests: 6, Threshold: 300, Recall: 100.00 %, Precision: 66.67 %, F1: 80.00 %, Accuracy: 83.33 %", output);
			Assert.Contains("Sarah Smith (4:1) Sarah Smith (4:2)", output);
			Assert.Contains("Expected: NoMatch", output);

			Samples.Run(out output, "TestCompare", "config=" + Samples.MemoryConfig() + ";file=" + tests, "Warning");
			// Without a threshold option, one result line is printed for each of 20 thresholds.
			Assert.Equal(20, Regex.Matches(output, "Threshold: \\d+,").Count);

			Assert.Equal(1, Samples.Run(out output, "TestCompare", "config=" + Samples.MemoryConfig() + ";file=nothere.xml", "Warning"));
			Assert.Contains("Unknown file: nothere.xml", output);
		}

		[Fact]
		public void GenerateDataWritesTheNonMatchingPairsOfThePartitions()
		{
			string outFile = Samples.WriteTemp("negatives.xml", "");
			string output;
			// count=3 limits the output to three non-matching pairs.
			Assert.Equal(0, Samples.Run(out output, "GenerateData", "config=" + Samples.MemoryConfig() + ";file=" + Samples.Path("tests.xml") + ";out=" + outFile + ";count=3", "Warning"));
			string written = File.ReadAllText(outFile);
			Assert.Equal(3, Regex.Matches(written, "<test pid1='\\d+:\\d' pid2='\\d+:\\d' match='false' />").Count);
			Assert.Contains("<test pid1='1:1' pid2='5:2' match='false' />", written);
			// No written pair has 1:2 as its second person.
			Assert.DoesNotContain("pid2='1:2'", written);
		}

		[Fact]
		public void ConvertGedcomWritesPeopleAndFamilies()
		{
			string outFile = Samples.WriteTemp("family.xml", "");
			string output;
			// Converted people and families get ids 1:0, 2:0, 3:0 in order. A date with only a
			// year and month, or only a year, keeps just those parts in n.
			Assert.Equal(0, Samples.Run(out output, "ConvertGedcom", "config=" + Samples.MemoryConfig() + ";source=" + Samples.Path("family.ged") + ";output=" + outFile, "Warning"));
			string written = File.ReadAllText(outFile);
			Assert.Contains("<name q='145' g='John Henry' s='Smith' />", written);
			Assert.Contains("<date q='145' t='b' n='1850-01-12' />", written);
			Assert.Contains("<family q='145' f='1:0' m='2:0'>", written);
			Assert.Contains("<child q='145' c='3:0' />", written);
			Assert.Contains("<date q='111' t='d' n='1921-10' />", written);
			Assert.Contains("<date q='78' t='d' n='1940' />", written);

			// Without an output option, the converted XML is printed to the console.
			Assert.Equal(0, Samples.Run(out output, "ConvertGedcom", "config=" + Samples.MemoryConfig() + ";source=" + Samples.Path("family.ged"), "Warning"));
			Assert.Contains("<parent f='1:0' m='2:0' />", output);

			// A source file that does not exist gives exit code 1 and names the file.
			Assert.Equal(1, Samples.Run(out output, "ConvertGedcom", "config=" + Samples.MemoryConfig() + ";source=nothere.ged", "Warning"));
			Assert.Contains("Unknown file: nothere.ged", output);
		}
	}
}
