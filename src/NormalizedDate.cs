/*
 * Value types for normalized dates and places, parsed from and written back to compact strings.
 * NormalizedDate reads "year-month-day", possibly truncated and possibly followed by a time after
 * 'T', with any absent part stored as zero. NormalizedPlace holds a '|'-separated list of
 * PlaceInfo entries. Each PlaceInfo has exactly four comma-separated parts (city, county, state,
 * country), and each part is a PlacePartInfo written as "text#id#weight". Each class overrides ==,
 * != and Equals to compare by value with uniform null handling, and NormalizedPlace compares only
 * its first place.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RecordLinkingFramework
{
  public class NormalizedDate
  {
    private int month;
    private int day;
    private int year;

    public NormalizedDate(int year, int month, int day)
    {
      this.year = year;
      this.month = month;
      this.day = day;
    }

    public NormalizedDate(string normalizedString)
    {
      // Any time part is dropped, so "2001-02-03T10:00" becomes "2001-02-03".
      int index = normalizedString.IndexOf('T');
      if (index != -1)
      {
        normalizedString = normalizedString.Substring(0, index);
      }

      // Empty entries are removed, so "1900" gives month and day 0, while "1900--05" gives month 5
      // and day 0. Non-numeric parts throw.
      string[] parts = normalizedString.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
      if (parts.Length > 0)
      {
        year = int.Parse(parts[0]);
        if (parts.Length > 1)
        {
          month = int.Parse(parts[1]);
          if (parts.Length > 2)
          {
            day = int.Parse(parts[2]);
          }
        }
      }
    }
    public int Month { get { return month; } }
    public int Day { get { return day; } }
    public int Year { get { return year; } }

    public static bool operator ==(NormalizedDate date1, NormalizedDate date2)
    {
      // The reference check also covers both sides being null.
      if (Object.ReferenceEquals(date1, date2)) { return true; }
      if (((object)date1 == null) || ((object)date2 == null)) { return false; }
      return date1.Equals(date2);
    }

    public static bool operator !=(NormalizedDate date1, NormalizedDate date2)
    {
      return !(date1 == date2);
    }

    public override bool Equals(object obj)
    {
      bool equals = false;
      NormalizedDate date = obj as NormalizedDate;
      if (date != null)
      {
        equals = date.year == this.year && date.month == this.month && date.day == this.day;
      }
      return equals;
    }

    public override int GetHashCode()
    {
      // Equal dates have equal sums, which keeps the hash consistent with Equals.
      return year + month + day;
    }

    public override string ToString()
    {
      // Zero stands for an unknown part. Thus (1900,0,0) prints "1900" and (1900,5,0) prints
      // "1900-05", but (1900,0,3) prints "1900-00-03".
      if (day == 0 && month == 0 && year == 0)
      {
        return "";
      }
      if (day == 0 && month == 0)
      {
        return string.Format("{0:d4}", year);
      }
      if (day == 0)
      {
        return string.Format("{0:d4}-{1:d2}", year, month);
      }
      return string.Format("{0:d4}-{1:d2}-{2:d2}", year, month, day);
    }
  }

  public class PlaceInfo
  {
    public PlacePartInfo Country;
    public PlacePartInfo State;
    public PlacePartInfo County;
    public PlacePartInfo City;

    public PlaceInfo()
    {
    }

    public PlaceInfo(string placeString)
    {
      string[] parts = placeString.Split(new char[] { ',' });
      // Empty entries are kept so that positions hold. For example, ",,Utah,USA" gives a null city
      // and county. Exactly three commas are required.
      if (parts.Length != 4)
      {
        throw new Exception(ProjectStrings.InvalidPlaceString);
      }
      City = CreatePlacePart(parts[0]);
      County = CreatePlacePart(parts[1]);
      State = CreatePlacePart(parts[2]);
      Country = CreatePlacePart(parts[3]);
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append(GetString(City));
      builder.Append(',');
      builder.Append(GetString(County));
      builder.Append(',');
      builder.Append(GetString(State));
      builder.Append(',');
      builder.Append(GetString(Country));
      return builder.ToString();
    }

    public static bool operator ==(PlaceInfo place1, PlaceInfo place2)
    {
      if (Object.ReferenceEquals(place1, place2)) { return true; }
      if (((object)place1 == null) || ((object)place2 == null)) { return false; }
      return place1.Equals(place2);
    }

    public static bool operator !=(PlaceInfo place1, PlaceInfo place2)
    {
      return !(place1 == place2);
    }

    public override bool Equals(object obj)
    {
      bool equals = false;
      PlaceInfo pi = obj as PlaceInfo;
      if (pi != null)
      {
        // These comparisons use PlacePartInfo's ==, so a null part equals only another null part.
        equals = City == pi.City && County == pi.County && State == pi.State && Country == pi.Country;
      }
      return equals;
    }

    public override int GetHashCode()
    {
      // Parts without an id add nothing to the sum.
      return GetPlaceId(Country) + GetPlaceId(State) + GetPlaceId(County) + GetPlaceId(City);
    }

    private string GetString(PlacePartInfo placePart)
    {
      if (placePart != null)
      {
        return placePart.ToString();
      }
      return "";
    }

    private int GetPlaceId(PlacePartInfo placePart)
    {
      if (placePart != null)
      {
        return placePart.Id;
      }
      return 0;
    }

    private PlacePartInfo CreatePlacePart(string placePartString)
    {
      // Empty parts become null so ToString writes them back as nothing between commas.
      if (placePartString != null && placePartString.Length > 0)
      {
        return new PlacePartInfo(placePartString);
      }
      return null;
    }
  }

  public class PlacePartInfo
  {
    public readonly string Text;
    public readonly int Id;
    public readonly int Weight;

    public PlacePartInfo(string text, int id, int weight)
    {
      this.Text = text;
      this.Id = id;
      this.Weight = weight;
    }

    public PlacePartInfo(string placeString)
    {
      // "Paris#12#3" gives Text Paris, Id 12 and Weight 3. Missing pieces stay 0, and a
      // non-numeric id or weight throws.
      string[] parts = placeString.Split(new char[] { '#' });
      this.Text = parts[0];
      if (parts.Length > 1)
      {
        this.Id = int.Parse(parts[1]);
        if (parts.Length > 2)
        {
          this.Weight = int.Parse(parts[2]);
        }
      }
    }

    public static bool operator ==(PlacePartInfo place1, PlacePartInfo place2)
    {
      if (Object.ReferenceEquals(place1, place2)) { return true; }
      if (((object)place1 == null) || ((object)place2 == null)) { return false; }
      return place1.Equals(place2);
    }

    public static bool operator !=(PlacePartInfo place1, PlacePartInfo place2)
    {
      return !(place1 == place2);
    }

    public override bool Equals(object obj)
    {
      bool equals = false;
      PlacePartInfo ppi = obj as PlacePartInfo;
      if (ppi != null)
      {
        // A shared nonzero id decides equality. Otherwise the texts are compared ignoring case, so
        // two parts with different ids but the same text still count as equal.
        if (this.Id != 0 && this.Id == ppi.Id)
        {
          equals = true;
        }
        else if (this.Text.Equals(ppi.Text, StringComparison.OrdinalIgnoreCase))
        {
          equals = true;
        }
      }
      return equals;
    }

    public override int GetHashCode()
    {
      if (this.Id != 0)
      {
        return this.Id;
      }
      return this.Text.GetHashCode();
    }

    public override string ToString()
    {
      // Weight is written only when Id is nonzero, matching the order in which the parsing
      // constructor reads the pieces.
      if (this.Id != 0)
      {
        if (Weight != 0)
        {
          return string.Format("{0}#{1}#{2}", Text, Id, Weight);
        }
        return string.Format("{0}#{1}", Text, Id);
      }
      return Text;
    }
  }

  public class NormalizedPlace
  {
    /// <summary>
    /// Shared placeholder with all parts null, returned by BestPlace when the list is empty.
    /// </summary>
    private static PlaceInfo EmptyPlace = new PlaceInfo();

    private List<PlaceInfo> places;

    public NormalizedPlace(List<PlaceInfo> places)
    {
      this.places = places;
    }

    public NormalizedPlace(string normalizedString)
    {
      // Empty entries are removed, so an empty string yields no places and BestPlace falls back to
      // the placeholder.
      string[] parts = normalizedString.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

      places = new List<PlaceInfo>(parts.Length);
      foreach (string part in parts)
      {
        places.Add(new PlaceInfo(part));
      }
    }

    public PlaceInfo BestPlace
    {
      get
      {
        if (places.Count > 0)
        {
          return places[0];
        }
        return EmptyPlace;
      }
    }

    /// <summary>
    /// Returns the instance's own list, so changes made through it also change BestPlace and
    /// equality.
    /// </summary>
    public ICollection<PlaceInfo> AllPlaces
    {
      get { return places; }
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      foreach (PlaceInfo place in places)
      {
        if (builder.Length > 0)
        {
          builder.Append('|');
        }
        builder.Append(place.ToString());
      }
      return builder.ToString();
    }

    public static bool operator ==(NormalizedPlace place1, NormalizedPlace place2)
    {
      if (Object.ReferenceEquals(place1, place2)) { return true; }
      if (((object)place1 == null) || ((object)place2 == null)) { return false; }
      return place1.Equals(place2);
    }

    public static bool operator !=(NormalizedPlace place1, NormalizedPlace place2)
    {
      return !(place1 == place2);
    }

    public override bool Equals(object obj)
    {
      bool equals = false;
      NormalizedPlace np = obj as NormalizedPlace;
      if (np != null)
      {
        // Only the first places are compared; any further alternatives are ignored.
        equals = this.BestPlace == np.BestPlace;
      }
      return equals;
    }

    public override int GetHashCode()
    {
      return this.BestPlace.GetHashCode();
    }
  }
}
