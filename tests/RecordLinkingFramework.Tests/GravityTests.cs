using System;
using System.IO;
using System.Xml;
using GravityStandIn;
using Xunit;

namespace RecordLinkingFramework.Tests
{
	public class GravityTests : IDisposable
	{
		private readonly GravityServer server = new GravityServer(Path.Combine(AppContext.BaseDirectory, "documents.xml"), "farm1");
		private readonly string config;
		private readonly string farmConfig;

		public GravityTests()
		{
			int port = server.Start(0);
			config = Samples.Config("gravity.xml", "127.0.0.1:50100", "127.0.0.1:" + port);
			// The farm sample also holds the port as a bare option value, so a second (old, new)
			// pair replaces value='50100' as well.
			farmConfig = Samples.Config("gravity-farm.xml", "127.0.0.1:50100", "127.0.0.1:" + port, "value='50100'", "value='" + port + "'");
		}

		public void Dispose()
		{
			server.Dispose();
		}

		[Fact]
		public void GetPersonReadsNamesDatesAndRelations()
		{
			string output;
			// One run prints all three people; the surname Müller also checks that non-ASCII text
			// survives the round trip.
			Assert.Equal(0, Samples.Run(out output, "GetPerson", "config=" + config + ";people=2103:21+2102:21+2104:21", "Warning"));
			Assert.Contains("<name q='145' g='Parley' s='Allred' />", output);
			Assert.Contains("<name q='145' g='Zina' s='Müller' />", output);
			Assert.Contains("<name q='145' g='Lydia' s='Allred' />", output);
			Assert.Contains("<date q='145' t='b' n='1845-10-12' />", output);
			Assert.Contains("<place q='145' t='b' n='Pocatello#1004#85,Bannock#103#70,Idaho#11#50,USA#1#20' />", output);
			Assert.Contains("<parent f='2101:21' m='2102:21' />", output);
			Assert.Contains("<child q='145' c='2104:21' />", output);
		}

		[Fact]
		public void PartitionsBestCandidateIsTheSamePersonInTheOtherDatabase()
		{
			string output;
			// sources=D:22 restricts candidates to database 22, so the first line must be 2201:22
			// and no id from database 21 may appear.
			Assert.Equal(0, Samples.Run(out output, "GetPartition", "config=" + config + ";people=2101:21;sources=D:22", "Warning"));
			Assert.StartsWith("2201:22 ", output.Trim());
			Assert.DoesNotContain(":21 ", output);

			Samples.Run(out output, "ComparePerson", "config=" + config + ";people=2101:21+2201:22", "Warning");
			// This only requires that the cross-database pair does not score exactly 0.
			Assert.DoesNotContain("(2201:22) = 0", output);
		}

		[Fact]
		public void LoadBalancedConnectorFindsItsPoolsAndAnswers()
		{
			string output;
			// The Info reporting level makes the connector's message about the pool it uses appear
			// in the output.
			Assert.Equal(0, Samples.Run(out output, "GetPartition", "config=" + farmConfig + ";people=2203:22;sources=D:21", "Info"));
			Assert.Contains("LoadBalancedGravityConnector using Ra: 127.0.0.1:", output);
			Assert.Contains("2103:21 ", output);
			Assert.Equal(0, Samples.Run(out output, "GetPerson", "config=" + farmConfig + ";people=2102:21", "Warning"));
			Assert.Contains("s='Müller'", output);
		}

		[Fact]
		public void QueryHoldsTheParentsNamesThatFindTheSiblings()
		{
			// Uses the library directly instead of Main, so that the generated query string can be
			// inspected.
			using (StreamReader reader = new StreamReader(config))
			using (ComponentManager componentManager = new ComponentManager(reader))
			{
				ConsolidationTable consolidationTable = new ConsolidationTable(componentManager);
				Person parley = consolidationTable.GetPerson(new SourceRecord("2103:21"));
				// The key must name both parents' given names and hold a keyword on one field;
				// these terms are what find the siblings.
				string query = componentManager.PartitionManager.GeneratePartitionKey(consolidationTable, parley);
				Assert.Contains("(field 8000c002 Hyrum)", query);
				Assert.Contains("(field 80008002 Zina)", query);
				Assert.Contains("(keyword (field 83004003 m))", query);
				// 10 and 300 are passed as given. results[1] must be the sibling 2104:21, and the
				// first entry is not checked.
				PartitionResult[] results = componentManager.PartitionManager.CreatePartition(consolidationTable, parley, 10, 300, new string[] { "D:21" });
				Assert.Equal(new SourceRecord("2104:21"), results[1].Source);
			}
		}

		[Fact]
		public void UnknownPersonAndStoppedServerEndInTheCodesOwnErrors()
		{
			string output;
			// Only the report of the unknown id is checked, not the exit code.
			Samples.Run(out output, "ComparePerson", "config=" + config + ";people=9999:21+2201:22", "Warning");
			Assert.Contains("9999:21 was not found or contains no information.", output);
			// A quote in the database list makes the collator answer with an exception, whatever the reporting level.
			Assert.Equal(1, Samples.Run(out output, "GetPartition", "config=" + config + ";people=2101:21;sources=D:41'", "Fatal"));
			Assert.Contains("Name cannot begin with the ''' character", output);

			// Stopping the server partway makes the later runs fail to connect. Dispose calls this
			// again after the test, so a second call has to pass quietly.
			server.Dispose();
			Assert.Equal(1, Samples.Run(out output, "GetPerson", "config=" + config + ";people=2101:21", "Warning"));
			Assert.Contains("Connection to Gravity failed: Connection refused", output);
			// The farm connector reports that no servers are available rather than a connection
			// error.
			Assert.Equal(1, Samples.Run(out output, "GetPartition", "config=" + farmConfig + ";people=2101:21", "Warning"));
			Assert.Contains("No Gravity servers are currently available for requests.", output);
		}
	}
}
