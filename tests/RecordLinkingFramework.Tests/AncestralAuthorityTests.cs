using System;
using System.IO;
using SqlServerStandIn;
using Xunit;

namespace RecordLinkingFramework.Tests
{
	public class AncestralAuthorityTests : IDisposable
	{
		private readonly SqlServer server = new SqlServer(Path.Combine(AppContext.BaseDirectory, "aa.xml"));
		private readonly string config;

		public AncestralAuthorityTests()
		{
			// Start(0) lets the listener take a free port and returns it, so the config is built
			// with the port that is actually listening.
			config = Samples.Config("aa.xml", "127.0.0.1,50300", "127.0.0.1," + server.Start(0));
		}

		public void Dispose()
		{
			server.Dispose();
		}

		[Fact]
		public void SolvedPersonIsReadWithItsSourcesAndRelationsAndCompared()
		{
			string output;
			Assert.Equal(0, Samples.Run(out output, "GetPerson", "config=" + config + ";people=501:5;sources=true", "Warning"));
			Assert.Contains("<name q='145' g='Lorenzo' s='Snow'>", output);
			Assert.Contains("<date q='145' t='b' n='1814-04-03'>", output);
			Assert.Contains("<source id='7002:910' />", output);
			Assert.Contains("<marriage f='501:5' m='502:5' />", output);
			Assert.Contains("<child q='145' c='503:5' />", output);

			Assert.Equal(0, Samples.Run(out output, "ComparePerson", "config=" + config + ";people=503:5+504:5+501:5", "Warning"));
			// The two Alma Snow records must score higher against each other than Alma does
			// against Lorenzo.
			Assert.True(Samples.Score(output, "Alma Snow (503:5) Alma B Snow (504:5)") > Samples.Score(output, "Alma Snow (503:5) Lorenzo Snow (501:5)"));
		}

		[Fact]
		public void PersonaFallsBackToPersonasWithSourcesFromBothSourceTables()
		{
			string output;
			Assert.Equal(0, Samples.Run(out output, "GetPerson", "config=" + config + ";people=503:5;sources=true", "Warning"));
			Assert.Contains("<name q='145' g='Alma' s='Snow'>", output);
			Assert.Contains("<source id='7101:911' />", output);
			Assert.Contains("<source id='7103:911' />", output);
			Assert.Contains("<source id='7201:912' />", output);
			Assert.Contains("<parent f='501:5' m='502:5' />", output);

			// Only the message is checked here, not the exit code.
			Samples.Run(out output, "ComparePerson", "config=" + config + ";people=599:5+504:5", "Warning");
			Assert.Contains("599:5 was not found or contains no information.", output);

			// Stopping the listener and clearing the SqlClient connection pools keeps earlier
			// connections from being reused, so the next run has to connect and fails with exit
			// code 1.
			server.Dispose();
			System.Data.SqlClient.SqlConnection.ClearAllPools();
			Assert.Equal(1, Samples.Run(out output, "GetPerson", "config=" + config + ";people=501:5", "Warning"));
			Assert.Contains("Error retrieving person from", output);
		}
	}
}
