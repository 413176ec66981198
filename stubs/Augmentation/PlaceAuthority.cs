// Stand-in for Augmentation.dll's place authority (outside code that can't be had here): parses
// comma-separated places against the small place table Places.txt shipped beside this assembly,
// with only the members that AugmentationNormalizer calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace Augmentation.Authorities
{
	/// <summary>
	/// A word of the parsed text.
	/// </summary>
	public class Word
	{
		public readonly string Text;

		public Word(string text)
		{
			Text = text;
		}
	}
}

namespace Augmentation.Authorities.PlaceAuthority
{
	public enum PlaceLevel { Country, State, County, City }

	/// <summary>
	/// A place of the place table, with the place it belongs to as its Parent.
	/// </summary>
	public class Place
	{
		public string Name;
		public PlaceLevel Level;
		public int PlaceId;
		public int Weight;
		public Place Parent;

		public bool IsWithin(Place place)
		{
			for (Place ancestor = this; ancestor != null; ancestor = ancestor.Parent)
			{
				if (ancestor == place)
				{
					return true;
				}
			}
			return false;
		}
	}

	public class PlaceResult
	{
		public readonly Place Place;

		public PlaceResult(Place place)
		{
			Place = place;
		}
	}

	/// <summary>
	/// A part of the place text that the table does not know, with the level it was found at.
	/// </summary>
	public class PlaceGuess
	{
		public readonly PlaceLevel Level;
		public readonly Augmentation.Authorities.Word Word;

		public PlaceGuess(PlaceLevel level, string text)
		{
			Level = level;
			Word = new Augmentation.Authorities.Word(text);
		}
	}

	/// <summary>
	/// Parses a place from its last (most general) part to its first, matching each part against the
	/// places within those matched so far.
	/// </summary>
	public class PlaceParserList
	{
		private static List<Place> table;
		private List<Place> matches = new List<Place>();
		private List<PlaceGuess> guesses = new List<PlaceGuess>();

		public PlaceParserList(string placeString)
		{
			string[] parts = (placeString ?? "").Split(',');
			int level = -1;
			for (int i = parts.Length - 1; i >= 0; i--)
			{
				string part = parts[i].Trim();
				if (part.Length == 0)
				{
					continue;
				}
				List<Place> found = new List<Place>();
				int foundLevel = -1;
				foreach (Place place in Table)
				{
					if (place.Name.Equals(part, StringComparison.OrdinalIgnoreCase) && (matches.Count == 0 || matches.Exists(match => place != match && place.IsWithin(match))))
					{
						found.Add(place);
						foundLevel = Math.Max(foundLevel, (int) place.Level);
					}
				}
				if (found.Count > 0)
				{
					matches = found;
					level = foundLevel;
				}
				else
				{
					level = Math.Min(level + 1, (int) PlaceLevel.City);
					guesses.Add(new PlaceGuess((PlaceLevel) level, part));
				}
			}
		}

		public List<PlaceResult> GetMostSpecificPlaces()
		{
			return matches.ConvertAll(place => new PlaceResult(place));
		}

		public bool HasGuesses
		{
			get { return guesses.Count > 0; }
		}

		public List<PlaceGuess> Guesses
		{
			get { return guesses; }
		}

		private static List<Place> Table
		{
			get
			{
				lock (typeof(PlaceParserList))
				{
					if (table == null)
					{
						table = ReadTable(Path.Combine(Path.GetDirectoryName(typeof(PlaceParserList).Assembly.Location), "Places.txt"));
					}
					return table;
				}
			}
		}

		// Each line: name, level, id, weight and the parent's id (0 for none), separated by tabs.
		private static List<Place> ReadTable(string fileName)
		{
			List<Place> places = new List<Place>();
			Dictionary<int, Place> byId = new Dictionary<int, Place>();
			Dictionary<Place, int> parentIds = new Dictionary<Place, int>();
			foreach (string line in File.ReadAllLines(fileName))
			{
				string[] columns = line.Split('\t');
				if (columns.Length < 5)
				{
					continue;
				}
				Place place = new Place();
				place.Name = columns[0];
				place.Level = (PlaceLevel) Enum.Parse(typeof(PlaceLevel), columns[1]);
				place.PlaceId = int.Parse(columns[2]);
				place.Weight = int.Parse(columns[3]);
				places.Add(place);
				byId[place.PlaceId] = place;
				parentIds[place] = int.Parse(columns[4]);
			}
			foreach (Place place in places)
			{
				byId.TryGetValue(parentIds[place], out place.Parent);
			}
			return places;
		}
	}
}
