/*
 * Loads an AugmentationNormalizer through ComponentManager.LoadComponent with its tables taken
 * from the test output folder, and checks the dates and places it normalizes, compared as text.
 * Each test builds its own normalizer. The assembly attribute here turns off parallel runs for all
 * test classes. Samples.Run needs this because it swaps the process-wide console writers and
 * resets Monitor.Handler.
 */
using System;
using System.Xml;
using RecordLinkingFramework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecordLinkingFramework.Tests
{
	public class NormalizerTests
	{
		private static Normalizer LoadNormalizer()
		{
			XmlDocument doc = new XmlDocument();
			// The folder path is spliced into an XML attribute, and no owner is passed as the
			// second argument.
			doc.LoadXml("<normalizer class='AugmentationNormalizer'><option name='tableDirectory' value='" + AppContext.BaseDirectory + "' /></normalizer>");
			return (Normalizer) ComponentManager.LoadComponent(doc.DocumentElement, null);
		}

		[Fact]
		public void DatesAreNormalizedFromFreeText()
		{
			Normalizer normalizer = LoadNormalizer();
			Assert.Equal("1850-01-12", normalizer.NormalizeDate("12 JAN 1850").ToString());
			Assert.Equal("1850-01-12", normalizer.NormalizeDate("1850-01-12").ToString());
			// A qualified month and year keeps only the year and the month.
			Assert.Equal("1850-03", normalizer.NormalizeDate("abt Mar 1850").ToString());
			// Empty input gives an empty date instead of an error.
			Assert.Equal("", normalizer.NormalizeDate("").ToString());
		}

		[Fact]
		public void KnownPlaceGivesItsWholeChain()
		{
			PlaceInfo place = LoadNormalizer().NormalizePlace("Provo, Utah").BestPlace;
			Assert.Equal("Provo#1000#80,Utah#100#60,Utah#10#45,USA#1#20", place.ToString());
		}

		[Fact]
		public void UnknownPartIsKeptAsAGuessBelowTheKnownParts()
		{
			PlaceInfo place = LoadNormalizer().NormalizePlace("Springville, Utah, Utah, USA").BestPlace;
			// The unknown town is kept as bare text, while the recognized parts keep their #
			// suffixes.
			Assert.Equal("Springville,Utah#100#60,Utah#10#45,USA#1#20", place.ToString());
			Assert.Equal("Narnia", LoadNormalizer().NormalizePlace("Narnia").BestPlace.Country.Text);
			// Empty input still yields four empty parts joined by commas.
			Assert.Equal(",,,", LoadNormalizer().NormalizePlace("").BestPlace.ToString());
		}
	}
}
