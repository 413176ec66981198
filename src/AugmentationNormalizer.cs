/*
 * Turns free-text dates and places into normalized values for record linking. The constructor
 * reads its options and creates one DateParser, which every NormalizeDate call reuses.
 * NormalizePlace builds a fresh PlaceParserList on each call. Dates become year, month and day
 * triples. Places become a list of PlaceInfo entries whose Country, State, County and City slots
 * are filled from each best match's parent chain and then from any guesses.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Augmentation.Authorities;
using Augmentation.Authorities.DateAuthority;
using Augmentation.Authorities.PlaceAuthority;

using SharedUtility;

namespace RecordLinkingFramework
{
  internal class AugmentationNormalizer : Normalizer, IDisposable
  {
    private DateParser dateParser;

    public AugmentationNormalizer(XmlElement configElement, ComponentManager componentManager)
    {
      RecordLinkingOptions options = new RecordLinkingOptions(configElement);
      string tableDirectory = options.GetOption(Options.TableDirectory);
      // Defaults to 100000 when the option is absent; the value is only reported in the log line
      // below.
      int cacheSize = options.GetOptionInt(Options.CacheSize, 100000);

      tableDirectory = IOUtil.DetermineRequiredDirectory(tableDirectory, "Augmentation.dll", "RecordLinkingFramework.dll");

      Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Info, "AugmentationNormalizer using: " + tableDirectory + ", cache size: " + cacheSize.ToString());

      dateParser = new DateParser();
    }

    public void Dispose()
    {
    }


    public NormalizedDate NormalizeDate(string dateString)
    {
      Date date = dateParser.ParseInvariant(dateString);
      return CreateNormalizedDate(date);
    }

    public NormalizedPlace NormalizePlace(string placeString)
    {
      PlaceParserList places = new PlaceParserList(placeString);
      return CreateNormalizedPlace(places);
    }

    private NormalizedDate CreateNormalizedDate(Date date)
    {
      // Int16.MinValue marks a missing year, so it becomes 0, the same value used for a missing
      // month or day.
      int year = date.Year == Int16.MinValue ? 0 : date.Year;
      int month = date.Month == 0 ? 0 : date.Month;
      int day = date.Day == 0 ? 0 : date.Day;
      return new NormalizedDate(year, month, day);
    }

    private NormalizedPlace CreateNormalizedPlace(PlaceParserList places)
    {
      // Each best match yields its own PlaceInfo, filled first from the match and then from its
      // ancestors, so an input with two best matches gives two entries.
      List<PlaceResult> bestPlaces = places.GetMostSpecificPlaces();
      List<PlaceInfo> placeInfos = new List<PlaceInfo>(bestPlaces.Count);
      foreach (PlaceResult placeResult in bestPlaces)
      {
        PlaceInfo placeInfo = new PlaceInfo();
        AddPlaceId(placeResult.Place.Level, placeResult.Place.Name, placeResult.Place.PlaceId, placeResult.Place.Weight, placeInfo);
        for (Place parent = placeResult.Place.Parent; parent != null; parent = parent.Parent)
        {
          AddPlaceId(parent.Level, parent.Name, parent.PlaceId, parent.Weight, placeInfo);
        }
        placeInfos.Add(placeInfo);
      }
      //Kluge - we NEED a country for the guesses to count, so we'll just make one, if we need to.
      if (places.HasGuesses)
      {
        if (placeInfos.Count == 0)
        {
          placeInfos.Add(new PlaceInfo());
        }
        foreach (PlaceGuess guess in places.Guesses)
        {
          foreach (PlaceInfo placeInfo in placeInfos)
          {
            // Guesses carry id 0 and weight 0 and are written into every entry. A guess replaces
            // whatever slot at its level the parent chain filled, and a later guess at the same
            // level replaces an earlier one.
            AddPlaceId(guess.Level, guess.Word.Text, 0, 0, placeInfo);
          }
        }
      }
      return new NormalizedPlace(placeInfos);
    }

    private void AddPlaceId(PlaceLevel level, string text, int id, int weight, PlaceInfo placeInfo)
    {
      // Levels other than the four listed are ignored, leaving the PlaceInfo unchanged.
      switch (level)
      {
        case PlaceLevel.Country: placeInfo.Country = new PlacePartInfo(text, id, weight); break;
        case PlaceLevel.State: placeInfo.State = new PlacePartInfo(text, id, weight); break;
        case PlaceLevel.County: placeInfo.County = new PlacePartInfo(text, id, weight); break;
        case PlaceLevel.City: placeInfo.City = new PlacePartInfo(text, id, weight); break;
      }
    }

    static class Options
    {
      public const string TableDirectory = "tableDirectory";
      public const string CacheSize = "cacheSize";
    }
  }
}
