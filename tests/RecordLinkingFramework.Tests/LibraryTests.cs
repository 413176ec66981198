/*
 * Drives the library without Main: it loads components, compares people, links and consolidates
 * records, cleans a person, writes and reloads the cache, and zips text. Most tests load
 * memory.xml, switching the comparison engine if asked. They then build a ConsolidationTable that
 * is either empty, so people come from the configured source, or filled from an inline XML table,
 * and look people up by id. In Consolidate(a, b, 900) the first person stays as the composite, and
 * the tests check where parent families and children end up afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using RecordLinkingFramework.Cache;
using SharedUtility;
using Xunit;

namespace RecordLinkingFramework.Tests
{
	public class LibraryTests
	{
		/// <summary>
		/// Eight persons. 1:3 has a father-only family. 5:3 has no parents. 3:3 and 4:3 are
		/// duplicate Thomases. 2:3, 3:3, 4:3 and 6:3 share parents 10:3 and 11:3.
		/// </summary>
		private const string FamiliesXml = "<table>"
			+ "<person id='1:3'><name q='1' g='Ann' s='Lee' /><parent f='10:3' /></person>"
			+ "<person id='2:3'><name q='1' g='Ann' s='Lee' /><parent f='10:3' m='11:3' /></person>"
			+ "<person id='3:3'><name q='1' g='Thomas' s='Lee' /><parent f='10:3' m='11:3' /></person>"
			+ "<person id='4:3'><name q='1' g='Thomas' s='Lee' /><parent f='10:3' m='11:3' /></person>"
			+ "<person id='5:3'><name q='1' g='Susan' s='Lee' /></person>"
			+ "<person id='6:3'><name q='1' g='Susan' s='Lee' /><parent f='10:3' m='11:3' /></person>"
			+ "<person id='10:3'><name q='1' g='Robert' s='Lee' /><marriage f='10:3' m='11:3' /></person>"
			+ "<person id='11:3'><name q='1' g='Mary' s='Day' /><marriage f='10:3' m='11:3' /></person>"
			+ "<family q='1' f='10:3'><child q='1' c='1:3' /></family>"
			+ "<family q='1' f='10:3' m='11:3'><child q='1' c='2:3' /><child q='1' c='3:3' /><child q='1' c='4:3' /><child q='1' c='6:3' /></family>"
			+ "</table>";

		/// <summary>
		/// Fourteen source elements with ids 1:9 to 14:9, used to lift whatever holds them far
		/// above an unsourced item.
		/// </summary>
		private static readonly string FourteenSources = string.Concat(Enumerable.Range(1, 14).Select(id => "<source id='" + id + ":9' />"));

		/// <summary>
		/// The reader is closed before the manager is used, so the constructor must read all the
		/// configuration it needs.
		/// </summary>
		private static ComponentManager Load(string config)
		{
			using (StreamReader reader = new StreamReader(config))
			{
				return new ComponentManager(reader);
			}
		}

		/// <summary>
		/// Fills the table from an XML element instead of from the configured data source.
		/// </summary>
		private static ConsolidationTable LoadTable(ComponentManager componentManager, string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return new ConsolidationTable(doc.DocumentElement, componentManager);
		}

		private static Person Get(ConsolidationTable table, string id)
		{
			return table.GetPerson(new SourceRecord(id));
		}

		private static FamilyRelation Family(ConsolidationTable table)
		{
			// The family of father 10:3 and mother 11:3 in FamiliesXml, which most consolidation
			// tests check.
			return table.GetFamily(new FamilyId(new SourceRecord("10:3"), new SourceRecord("11:3")));
		}

		[Fact]
		public void RecordLinkPersonReturnsTheMatchesAboveTheThresholdAndOnePerDatabaseWhenAsked()
		{
			using (ComponentManager componentManager = Load(Samples.MemoryConfig()))
			{
				ConsolidationTable table = new ConsolidationTable(componentManager);
				List<string> matches = new List<string>();
				// Called with null, 10 and false as shown. With false, every match is returned:
				// 1:2 and 7:2, in that order.
				foreach (ConsolidationInfo info in componentManager.RecordLinker.RecordLinkPerson(Get(table, "1:1"), table, null, 10, false))
				{
					matches.Add(info.CombinePerson.Source.ToString());
				}
				Assert.Equal(new[] { "1:2", "7:2" }, matches);

				// With true, only the best match per database is kept, so 7:2 drops out.
				ICollection<ConsolidationInfo> best = componentManager.RecordLinker.RecordLinkPerson(Get(table, "1:1"), table, null, 10, true);
				Assert.Equal("1:2", Assert.Single(best).CombinePerson.Source.ToString());
			}
		}

		[Fact]
		public void EnhancePedigreeConsolidatesTheDuplicatesIntoComposites()
		{
			using (ComponentManager componentManager = Load(Samples.MemoryConfig()))
			{
				ConsolidationTable table = new ConsolidationTable(componentManager);
				Person william = Get(table, "3:1");
				// With the argument 1, linking 3:1 also makes composites of its parents 1:1 and
				// 2:1 and its sibling 4:1.
				componentManager.RecordLinker.EnhancePedigree(william, 1, table, null);

				string written = table.ToString();
				// This text is exact, including the value after 3:2, while the other three
				// composites are matched only up to the dash, so their values may change.
				Assert.StartsWith("<consolidationTable><composite id='3:1' sources='3:2-683' />", written);
				Assert.Contains("<composite id='1:1' sources='1:2-", written);
				Assert.Contains("<composite id='2:1' sources='2:2-", written);
				Assert.Contains("<composite id='4:1' sources='4:2-", written);

				// Looking up the absorbed id 1:2 returns the composite 1:1, which is also what its
				// consolidation info names, and its single source is 1:2.
				Person john = Get(table, "1:2");
				Assert.Equal("1:1", john.Source.ToString());
				Assert.True(table.IsConsolidated(new SourceRecord("1:2")));
				Assert.Same(john, table.GetConsolidationInfo(new SourceRecord("1:2")).CompositePerson);
				Assert.Equal("1:2", Assert.Single(table.GetSources(john)).CombinePerson.Source.ToString());

				FamilyRelation marriage = (FamilyRelation) Assert.Single(john.Marriages);
				Assert.Equal("1:1-2:1", marriage.ToString());
				// The children must come back in the order 3:1, 4:1, 5:1.
				Assert.Equal(new[] { "3:1", "4:1", "5:1" }, Array.ConvertAll(marriage.Children.ToChildRelationArray(), child => child.ToString()));
			}
		}

		[Fact]
		public void ConsolidatePedigreeWalksTheParentsWhileTheirChildrenAreMerged()
		{
			// The same Brown family in two trees; the fathers are already consolidated.
			string xml = "<table>"
				+ "<person id='11:1'><name q='1' g='Robert' s='Brown' /><date q='1' t='b' n='1820-02-02' /><marriage f='11:1' m='12:1' /></person>"
				+ "<person id='12:1'><name q='1' g='Mary' s='Miller' /><date q='1' t='b' n='1822-03-03' /><marriage f='11:1' m='12:1' /></person>"
				+ "<person id='13:1'><name q='1' g='Thomas' s='Brown' /><date q='1' t='b' n='1845-04-04' /><parent f='11:1' m='12:1' /></person>"
				+ "<person id='11:2'><name q='1' g='Robert' s='Brown' /><date q='1' t='b' n='1820-02-02' /><marriage f='11:2' m='12:2' /></person>"
				+ "<person id='12:2'><name q='1' g='Mary' s='Miller' /><date q='1' t='b' n='1822-03-03' /><marriage f='11:2' m='12:2' /></person>"
				+ "<person id='13:2'><name q='1' g='Thomas' s='Brown' /><date q='1' t='b' n='1845-04-04' /><parent f='11:2' m='12:2' /></person>"
				+ "<family q='1' f='11:1' m='12:1'><child q='1' c='13:1' /></family>"
				+ "<family q='1' f='11:2' m='12:2'><child q='1' c='13:2' /></family>"
				+ "</table>";
			using (ComponentManager componentManager = Load(Samples.MemoryConfig()))
			{
				ConsolidationTable table = LoadTable(componentManager, xml);
				table.Consolidate(Get(table, "11:1"), Get(table, "11:2"), 900);
				// Starting from child 13:1, the walk must merge 13:2 into it and then reach the
				// mothers, so 12:2 resolves to 12:1.
				componentManager.RecordLinker.ConsolidatePedigree(Get(table, "13:1"), 1, table);

				Assert.Equal("13:1", Get(table, "13:2").Source.ToString());
				Assert.Equal("12:1", Get(table, "12:2").Source.ToString());
			}
		}

		[Fact]
		public void AManAndAWomanOfTheSameNameAndDatesDoNotMatch()
		{
			string xml = "<table>"
				+ "<person id='21:1'><name q='1' g='Marion' s='Wright' /><gender q='1' g='m' /><date q='1' t='b' n='1860-05-05' /></person>"
				+ "<person id='21:2'><name q='1' g='Marion' s='Wright' /><gender q='1' g='f' /><date q='1' t='b' n='1860-05-05' /></person>"
				+ "</table>";
			using (ComponentManager componentManager = Load(Samples.MemoryConfig()))
			{
				ConsolidationTable table = LoadTable(componentManager, xml);
				// Equal names and birth dates with different genders must stay at or below the
				// linker's threshold.
				Assert.True(componentManager.ComparisonEngine.ComparePeople(table, Get(table, "21:1"), Get(table, "21:2")) <= componentManager.RecordLinker.ComparisonScoreThreshold);
			}
		}

		[Fact]
		public void NamesScoreBySoundAndUnknownNamesNotAtAll()
		{
			// Every generated record is a man born 1850-01-12, so only the names differ between
			// them.
			Func<string, string, string, string> man = (id, given, surname) => "<person id='" + id + "'><name q='1' g='" + given + "' s='" + surname + "' /><gender q='1' g='m' /><date q='1' t='b' n='1850-01-12' /></person>";
			string xml = "<table>" + man("70:1", "John", "Knowles") + man("70:2", "John", "Noles") + man("72:1", "John", "Knight") + man("72:2", "John", "Night")
				+ man("64:1", "Living", "Young") + man("64:2", "Living", "Young") + man("65:2", "living", "Young") + "</table>";
			using (ComponentManager componentManager = Load(Samples.MemoryConfig()))
			{
				ConsolidationTable table = LoadTable(componentManager, xml);
				Func<string, string, int> compare = (id1, id2) => componentManager.ComparisonEngine.ComparePeople(table, Get(table, id1), Get(table, id2));
				// A silent initial K sounds alike in both pairs.
				Assert.Equal(compare("72:1", "72:2"), compare("70:1", "70:2"));
				// 65:2 writes the given name in lower case. Both pairs must score alike, so case
				// does not change how this name counts.
				Assert.Equal(compare("64:1", "65:2"), compare("64:1", "64:2"));
			}
		}

		[Theory]
		[InlineData("ProbabilisticComparisonEngine")]
		[InlineData("FTM.Research.ContactsComparisonEngine")]
		public void GenderIsInferredFromTheGivenNameWeights(string engine)
		{
			// Jean weighs more as a woman's name than as a man's; Albert only as a man's.
			string xml = "<table><person id='66:1'><name q='1' g='Jean' s='Young' /></person><person id='67:1'><name q='1' g='Albert' s='Young' /></person></table>";
			// Neither person has a gender element, so both engines must infer the gender from the
			// given name alone.
			using (ComponentManager componentManager = Load(Samples.MemoryConfig(engine)))
			{
				ConsolidationTable table = LoadTable(componentManager, xml);
				Assert.Equal(Gender.Female, Get(table, "66:1").Gender);
				Assert.Equal(Gender.Male, Get(table, "67:1").Gender);
			}
		}

		[Fact]
		public void PlacesWithoutIdsAreOneOnlyByTheirText()
		{
			string xml = "<table><person id='68:1'><name q='1' g='Ann' s='Lee' />"
				+ "<place q='1' t='b' n='Sheldon,Franklin,Vermont,USA#1#20' /><place q='1' t='b' n='Fairfield,Franklin,Vermont,USA#1#20' />"
				+ "<place q='1' t='b' n='Sheldon,Franklin,Vermont,USA#1#20' /></person></table>";
			using (ComponentManager componentManager = Load(Samples.MemoryConfig()))
			{
				// Three birth places, two of them with the same text, collapse into two entries.
				Assert.Equal(2, LoadTable(componentManager, xml).GetPerson(new SourceRecord("68:1")).Attributes.GetAttributeList(AttributeType.BirthPlace).Count);
			}
		}

		[Fact]
		public void SimpleEngineIgnoresALowRankedNameWhateverItsPlace()
		{
			// The same names, the low-ranked Bill given first or last.
			string sources = FourteenSources;
			string xml = "<table>"
				+ "<person id='90:1'><name q='1' g='Bill' s='Lee' /><name q='1' g='William' s='Lee'>" + sources + "</name></person>"
				+ "<person id='91:1'><name q='1' g='William' s='Lee'>" + sources + "</name><name q='1' g='Bill' s='Lee' /></person>"
				+ "<person id='92:2'><name q='1' g='Bill' s='Lee' /></person>"
				+ "</table>";
			using (ComponentManager componentManager = Load(Samples.MemoryConfig("SimpleComparisonEngine")))
			{
				ConsolidationTable table = LoadTable(componentManager, xml);
				// A bare Bill Lee must score the same against 90:1 as against 91:1, so the
				// position of the unsourced Bill does not matter to this engine.
				Assert.Equal(componentManager.ComparisonEngine.ComparePeople(table, Get(table, "91:1"), Get(table, "92:2")),
					componentManager.ComparisonEngine.ComparePeople(table, Get(table, "90:1"), Get(table, "92:2")));
			}
		}

		[Theory]
		[InlineData("ProbabilisticComparisonEngine")]
		[InlineData("SimpleComparisonEngine")]
		public void SameParentsKeepOnlyTheCompositeAsTheirChild(string engine)
		{
			using (ComponentManager componentManager = Load(Samples.MemoryConfig(engine)))
			{
				ConsolidationTable table = LoadTable(componentManager, FamiliesXml);
				// All eight persons are read from the XML before any consolidation.
				Assert.Equal(8, table.PersonCacheCount);
				Person thomas = Get(table, "4:3");
				// Both Thomases are children of one family. After the merge, the family holds only
				// the composite 3:3 and 4:3 has no parents left, under either engine.
				table.Consolidate(Get(table, "3:3"), thomas, 900);

				Assert.NotNull(Family(table).FindChild(new SourceRecord("3:3")));
				Assert.Null(Family(table).FindChild(new SourceRecord("4:3")));
				Assert.Equal(0, thomas.Parents.Count);
			}
		}

		[Fact]
		public void AWrittenCacheLoadsBackWithItsPeopleAndFamilies()
		{
			using (ComponentManager componentManager = Load(Samples.MemoryConfig()))
			{
				ConsolidationTable table = LoadTable(componentManager, FamiliesXml);
				table.Consolidate(Get(table, "3:3"), Get(table, "4:3"), 900);
				StringWriter written = new StringWriter();
				XmlTextWriter writer = new XmlTextWriter(written);
				// The cache is written after the merge, so the absorbed 4:3 is not counted once
				// reloaded: 8 persons become 7.
				table.WriteCache(writer);
				// XmlTextWriter buffers, so Flush is needed before the StringWriter's text is
				// read.
				writer.Flush();

				ConsolidationTable loaded = LoadTable(componentManager, written.ToString());
				Assert.Equal(7, loaded.PersonCacheCount);
				// The reloaded 3:3 must point at the same family object that the table returns,
				// not at a copy.
				Assert.Same(Family(loaded), Assert.Single(Get(loaded, "3:3").Parents));
				Assert.Null(Family(loaded).FindChild(new SourceRecord("4:3")));
			}
		}

		[Theory]
		[InlineData("ProbabilisticComparisonEngine")]
		[InlineData("SimpleComparisonEngine")]
		public void ParentsMissingFromTheCompositeAreGivenToIt(string engine)
		{
			using (ComponentManager componentManager = Load(Samples.MemoryConfig(engine)))
			{
				ConsolidationTable table = LoadTable(componentManager, FamiliesXml);
				Person susan = Get(table, "5:3");
				Person other = Get(table, "6:3");
				// 5:3 had no parents and 6:3 had the full family. The composite 5:3 takes 6:3's
				// place in that family.
				table.Consolidate(susan, other, 900);

				Assert.Same(Family(table), Assert.Single(susan.Parents));
				Assert.Equal(0, other.Parents.Count);
				Assert.NotNull(Family(table).FindChild(new SourceRecord("5:3")));
				Assert.Null(Family(table).FindChild(new SourceRecord("6:3")));
			}
		}

		[Theory]
		[InlineData("ProbabilisticComparisonEngine")]
		[InlineData("SimpleComparisonEngine")]
		public void AParentOnlyFamilyIsReplacedByTheFullFamily(string engine)
		{
			using (ComponentManager componentManager = Load(Samples.MemoryConfig(engine)))
			{
				ConsolidationTable table = LoadTable(componentManager, FamiliesXml);
				Person ann = Get(table, "1:3");
				Person other = Get(table, "2:3");
				// The full two-parent family replaces 1:3's father-only family and then holds 1:3
				// instead of 2:3.
				table.Consolidate(ann, other, 900);

				Assert.Same(Family(table), Assert.Single(ann.Parents));
				Assert.NotNull(Family(table).FindChild(new SourceRecord("1:3")));
				Assert.Null(Family(table).FindChild(new SourceRecord("2:3")));
				Assert.Equal(0, other.Parents.Count);
			}
		}

		[Fact]
		public void SimpleCleanerDropsWhatIsRankedBelowItsWindowAndNullCleanerNothing()
		{
			// Fourteen sources rank an attribute or relation above the cleaner's minimum (600), one source far below it.
			string sources = FourteenSources;
			// Ann has a sourced name, a sourced marriage to 31:3 and a sourced child 33:3. The
			// unsourced items are a second name, a marriage to 32:3 and a child 34:3.
			string xml = "<table>"
				+ "<person id='30:3'><name q='1' g='Ann' s='Lee'>" + sources + "</name><name q='1' g='Mary' s='Fox' />"
				+ "<marriage f='31:3' m='30:3' /><marriage f='32:3' m='30:3' /></person>"
				+ "<person id='31:3'><name q='1' g='Robert' s='Lee' /><marriage f='31:3' m='30:3' /></person>"
				+ "<person id='32:3'><name q='1' g='Thomas' s='Cox' /><marriage f='32:3' m='30:3' /></person>"
				+ "<person id='33:3'><name q='1' g='Susan' s='Lee' /><parent f='31:3' m='30:3' /></person>"
				+ "<person id='34:3'><name q='1' g='James' s='Lee' /><parent f='31:3' m='30:3' /></person>"
				+ "<family q='1' f='31:3' m='30:3'>" + sources + "<child q='1' c='33:3'>" + sources + "</child><child q='1' c='34:3' /></family>"
				+ "<family q='1' f='32:3' m='30:3' />"
				+ "</table>";
			using (ComponentManager componentManager = Load(Samples.MemoryConfig()))
			{
				ConsolidationTable table = LoadTable(componentManager, xml);
				Person ann = Get(table, "30:3");
				// Low-ranked items are removed on both sides: 32:3 loses the marriage and 34:3
				// loses its parents.
				componentManager.Cleaner.CleanPerson(ann, table);

				Assert.Equal("Ann Lee", Assert.Single(ann.Attributes.GetAttributeList(AttributeType.Name)).ToString());
				FamilyRelation marriage = (FamilyRelation) Assert.Single(ann.Marriages);
				Assert.Equal("31:3-30:3", marriage.ToString());
				Assert.Equal(0, Get(table, "32:3").Marriages.Count);
				Assert.Equal("33:3", Assert.Single(marriage.Children).ToString());
				Assert.Equal(0, Get(table, "34:3").Parents.Count);
			}
			// The same table with SimpleCleaner swapped for NullCleaner, which must leave both
			// names and both marriages in place.
			using (ComponentManager componentManager = Load(Samples.Config("memory.xml", "class='SimpleCleaner'", "class='NullCleaner'")))
			{
				ConsolidationTable table = LoadTable(componentManager, xml);
				Person ann = Get(table, "30:3");
				componentManager.Cleaner.CleanPerson(ann, table);

				Assert.Equal(2, ann.Attributes.GetAttributeList(AttributeType.Name).Count);
				Assert.Equal(2, ann.Marriages.Count);
			}
		}

		[Fact]
		public void WeightsCacheIsFilledByComparisonsThatScoreAsWithoutIt()
		{
			int uncached;
			using (ComponentManager componentManager = Load(Samples.MemoryConfig()))
			{
				ConsolidationTable table = new ConsolidationTable(componentManager);
				// The score without a weights cache, kept as the reference for the cached run.
				uncached = componentManager.ComparisonEngine.ComparePeople(table, Get(table, "2:1"), Get(table, "2:2"));
			}
			// Passed to the manager's constructor; the comparison must fill it with the entry
			// checked below.
			WeightsCachingProvider cache = new WeightsCachingProvider();
			using (StreamReader reader = new StreamReader(Samples.MemoryConfig()))
			using (ComponentManager componentManager = new ComponentManager(cache, reader))
			{
				ConsolidationTable table = new ConsolidationTable(componentManager);
				Assert.Equal(uncached, componentManager.ComparisonEngine.ComparePeople(table, Get(table, "2:1"), Get(table, "2:2")));
				Assert.True(cache.Contains("Winkler_jones_jonse"));
			}
			// Disposing the manager must leave the cache no longer alive.
			Assert.False(cache.IsAlive);
		}

		[Fact]
		public void ZippedTextUnzipsToTheSameAndOtherDataIsLeftAsItIs()
		{
			byte[] text = IOUtil.StringToBytes("<person id='1:1'><name g='John' s='Smith' /></person>");
			byte[] zipped = IOUtil.ZipEncodedText(text, 6);
			// At level 6 the output starts with the two gzip header bytes.
			Assert.Equal(new byte[] { 0x1f, 0x8b }, new[] { zipped[0], zipped[1] });
			Assert.Equal(text, IOUtil.UnzipEncodedText(zipped, 6));
			// Text without that header is given back unchanged in content.
			Assert.Equal(text, IOUtil.UnzipEncodedText(text, 6));
			// Level 0 returns the very same array without compressing it.
			Assert.Same(text, IOUtil.ZipEncodedText(text, 0));
			// Cut short before its checksum (42893 bytes of text): the four whole chunks read before the failing read, each once.
			byte[] longText = IOUtil.StringToBytes(string.Concat(Enumerable.Range(1, 2000).Select(id => "<source id='" + id + ":9' />")));
			byte[] zippedLong = IOUtil.ZipEncodedText(longText, 6);
			// Dropping the 8-byte gzip trailer makes the last read fail. Only 4 × 10240 = 40960 of
			// the 42893 bytes come back, and the remaining 1933 are lost.
			Assert.Equal(longText.Take(40960), IOUtil.UnzipEncodedText(zippedLong.Take(zippedLong.Length - 8).ToArray(), 6));
		}
	}
}
