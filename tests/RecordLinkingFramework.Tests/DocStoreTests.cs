using System;
using System.IO;
using System.Text.RegularExpressions;
using DocStoreStandIn;
using Xunit;

namespace RecordLinkingFramework.Tests
{
	public class DocStoreTests : IDisposable
	{
		/// <summary>
		/// Built anew for each test, because xUnit creates a class instance per test; both data
		/// files are read from the test output folder.
		/// </summary>
		private readonly DocStoreServer server = new DocStoreServer(Path.Combine(AppContext.BaseDirectory, "owt.xml"), Path.Combine(AppContext.BaseDirectory, "membertree.xml"));
		private readonly string port;

		public DocStoreTests()
		{
			// The port is kept as text because it is only ever spliced into configuration strings.
			port = server.Start(0).ToString();
		}

		public void Dispose()
		{
			server.Dispose();
		}

		private string Config(string sample)
		{
			// Returns the path of a temporary copy of the sample, not the configuration text.
			return Samples.Config(sample, "127.0.0.1:50200", "127.0.0.1:" + port);
		}

		[Fact]
		public void OwtPersonIsReadWithItsSourcesAndCompared()
		{
			string output;
			// 0 is the exit code of a successful run, and 1 goes with an error message further
			// down.
			Assert.Equal(0, Samples.Run(out output, "GetPerson", "config=" + Config("owt.xml") + ";people=303:7438;sources=true", "Warning"));
			Assert.Contains("<name q='145' g='Joseph Angell' s='Young'>", output);
			Assert.Contains("<source id='8103:901' />", output);
			Assert.Contains("n='Chicago#1007#65,Cook#106#50,Illinois#14#40,USA#1#20'", output);
			Assert.Contains("<parent f='301:7438' m='302:7438' />", output);

			Assert.Equal(0, Samples.Run(out output, "ComparePerson", "config=" + Config("owt.xml") + ";people=303:7438+304:7438+302:7438", "Warning"));
			// Only the order is checked: the second Joseph Young record must outscore Mary Ann
			// Angell, so score changes that keep this order still pass.
			Assert.True(Samples.Score(output, "(303:7438) Joseph Young (304:7438)") > Samples.Score(output, "(303:7438) Mary Ann Angell (302:7438)"));

			Assert.Equal(1, Samples.Run(out output, "GetPerson", "config=" + Config("owt.xml") + ";people=303:1030", "Warning"));
			Assert.Contains("Request for non-OWT person with the OWTPersonManager.", output);
		}

		[Fact]
		public void MemberTreePersonIsReadWithItsFamiliesAndCompared()
		{
			string output;
			Assert.Equal(0, Samples.Run(out output, "GetPerson", "config=" + Config("membertree.xml") + ";people=1:1030:55;sources=true", "Warning"));
			Assert.Contains("<source id='5001:900' />", output);
			// Matches is used instead of Contains so that any whitespace may separate the birth
			// date from its nested source.
			Assert.Matches("<date q='145' t='b' v='14 Jun 1801' n='1801-06-14'>\\s*<source id='77:1030' />", output);
			Assert.Contains("<date q='145' t='m' v='22 Nov 1822' n='1822-11-22' />", output);
			Assert.Contains("<child q='145' c='3:1030:55' />", output);

			Assert.Equal(0, Samples.Run(out output, "ComparePerson", "config=" + Config("membertree.xml") + ";people=3:1030:55+4:1030:55+1:1030:55", "Warning"));
			Assert.True(Samples.Score(output, "(3:1030:55) William H Kimball (4:1030:55)") > Samples.Score(output, "(3:1030:55) Heber Chase Kimball (1:1030:55)"));

			// The exit code is not checked here, only the report of the missing record.
			Samples.Run(out output, "ComparePerson", "config=" + Config("membertree.xml") + ";people=9:1030:55+4:1030:55", "Warning");
			Assert.Contains("9:1030:55 was not found or contains no information.", output);
		}

		[Fact]
		public void CompositeRoutesEachDatabaseToItsManager()
		{
			string output;
			// Ids in three formats go through one composite configuration, and each printed name
			// shows that its request reached a manager able to read it.
			Assert.Equal(0, Samples.Run(out output, "GetPerson", "config=" + Config("composite.xml") + ";people=301:7438+3:1030:55+1:1", "Warning"));
			Assert.Contains("<name q='145' g='Brigham' s='Young' />", output);
			Assert.Contains("<name q='145' g='William Henry' s='Kimball' />", output);
			Assert.Contains("<name q='145' g='John Henry' s='Smith' />", output);
		}
	}
}
