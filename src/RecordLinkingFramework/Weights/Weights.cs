using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FTM.Shared.GlobalCachingProvider;
using SharedUtility;

namespace RecordLinkingFramework
{
	/// <summary>
	/// This class is responsible for the weights tables.  It reads the table files which contain the weights
	/// of names, places and dates, and it hands out these weights when records are compared.
	/// </summary>
	internal class Weights
	{
		public static int defaultWeight = 70;

		// The positions of the name parts compared: the surname, the first given name, then the middle names.
		public const int lastNameCompareIndex = 0;
		public const int firstNameCompareIndex = 1;
		public const int firstMiddleNameCompareIndex = 2;

		private static bool initialized = false;
		private static int charactersPerEntry = 45;


		// In the event that a name is not found in the table, assign it these negative weights.
		private static WeightSet defaultNameWeight = new WeightSet(new int[] { -160, -160, -160, -160, -160, -160, -160 });
		/// <summary>
		/// Place sets have eight columns, one per distinct PlaceWeightType value; name sets have
		/// seven, one per NameWeightType.
		/// </summary>
		private static WeightSet defaultPlaceWeight = new WeightSet(new int[] { -70, -70, -70, -70, -70, -70, -70, -70 });

		private static ICachingProvider _cachingProvider = null;

		// The hashtables containing the weights of all of the names, places, nicknames, and name prefixes.
		private static Hashtable nameTable;
		private static Hashtable level1NameTable;
		private static Hashtable level2NameTable;
		private static Hashtable level3NameTable;
		private static Hashtable level4NameTable;
		private static Hashtable doubleMetaphoneNameTable;
		private static Hashtable placeTable;
		public static Hashtable NickNames = null;
		public static Hashtable NamePrefixes = null;

		public enum NameWeightType { Last, FemaleFirst, MaleFirst, FemaleMiddle, MaleMiddle, UnknownFirst, UnknownMiddle }
		/// <summary>
		/// MarriageCity..MarriageCountry reuse the values 4-7 of DeathCity..DeathCountry. A
		/// marriage place therefore reads the same columns of a place weight set as a death place,
		/// and the two names are equal at run time.
		/// </summary>
		public enum PlaceWeightType { BirthCity, BirthCounty, BirthState, BirthCountry, DeathCity, DeathCounty, DeathState, DeathCountry, MarriageCity = 4, MarriageCounty = 5, MarriageState = 6, MarriageCountry = 7 }
		public enum WeightTableType { Name, Place }

		public static int NumberWeightTables = 5;
		/// <summary>
		/// Indexed by year - 1, so positions 1..2050 are storable. Months hold 1..12 and days 1..31
		/// the same way.
		/// </summary>
		private static int[] birthYearTable = new int[2050];
		private static int[] birthMonthTable = new int[12];
		private static int[] birthDayTable = new int[31];

		private static int[] deathYearTable = new int[2050];
		private static int[] deathMonthTable = new int[12];
		private static int[] deathDayTable = new int[31];

		private static int[] marriageYearTable = new int[2050];
		private static int[] marriageMonthTable = new int[12];
		private static int[] marriageDayTable = new int[31];

		/// <summary>
		/// Highest position actually read from each year file. Years above it get defaultYearWeight
		/// instead of the zeros left in the unread slots.
		/// </summary>
		private static int maxBirthYear, maxDeathYear, maxMarriageYear;
		private static int defaultYearWeight;

		public enum DateWeightType { BirthYear, BirthMonth, BirthDay, DeathYear, DeathMonth, DeathDay, MarriageYear, MarriageMonth, MarriageDay };
		public static DateWeightType[] YearWeightTables = new DateWeightType[] { DateWeightType.BirthYear, DateWeightType.MarriageYear, DateWeightType.DeathYear };
		public static DateWeightType[] MonthWeightTables = new DateWeightType[] { DateWeightType.BirthMonth, DateWeightType.MarriageMonth, DateWeightType.DeathMonth };
		public static DateWeightType[] DayWeightTables = new DateWeightType[] { DateWeightType.BirthDay, DateWeightType.MarriageDay, DateWeightType.DeathDay };



		/// <summary>
		/// The tables are static and load once per process, until Cleanup. The caching provider is
		/// replaced on every construction, even when the tables are already loaded.
		/// </summary>
		public Weights(string weightTableLocation, ICachingProvider cachingProvider)
		{
			_cachingProvider = cachingProvider;
			// These thread-static fields are set only for the constructing thread. Other threads
			// create their own buffers lazily through ??= in the lookup helpers.
			_commonChars = new StringBuilder();
			_observedPositions = new HashSet<int>();

			// Only initialize once, so that we are thread safe.
			lock (typeof(Weights))
			{
				if (!initialized)
				{
					//read in the tables
					nameTable = ReadNameWeights(System.IO.Path.Combine(weightTableLocation, "NameTable"));
					level1NameTable = ReadNameWeights(System.IO.Path.Combine(weightTableLocation, "TLevel1NameTable"));
					level2NameTable = ReadNameWeights(System.IO.Path.Combine(weightTableLocation, "TLevel2NameTable"));
					level3NameTable = ReadNameWeights(System.IO.Path.Combine(weightTableLocation, "TLevel3NameTable"));
					level4NameTable = ReadNameWeights(System.IO.Path.Combine(weightTableLocation, "TLevel4NameTable"));
					doubleMetaphoneNameTable = ReadNameWeights(System.IO.Path.Combine(weightTableLocation, "DoubleMetaphoneNameTable"));
					placeTable = ReadPlaceWeights(System.IO.Path.Combine(weightTableLocation, "PlaceTable"));

					maxBirthYear = ReadArrayWeights(System.IO.Path.Combine(weightTableLocation, "BirthYear"), birthYearTable, birthYearTable.Length);
					ReadArrayWeights(System.IO.Path.Combine(weightTableLocation, "BirthMonth"), birthMonthTable, birthMonthTable.Length);
					ReadArrayWeights(System.IO.Path.Combine(weightTableLocation, "BirthDay"), birthDayTable, birthDayTable.Length);

					maxDeathYear = ReadArrayWeights(System.IO.Path.Combine(weightTableLocation, "DeathYear"), deathYearTable, deathYearTable.Length);
					ReadArrayWeights(System.IO.Path.Combine(weightTableLocation, "DeathMonth"), deathMonthTable, deathMonthTable.Length);
					ReadArrayWeights(System.IO.Path.Combine(weightTableLocation, "DeathDay"), deathDayTable, deathDayTable.Length);

					maxMarriageYear = ReadArrayWeights(System.IO.Path.Combine(weightTableLocation, "MarriageYear"), marriageYearTable, marriageYearTable.Length);
					ReadArrayWeights(System.IO.Path.Combine(weightTableLocation, "MarriageMonth"), marriageMonthTable, marriageMonthTable.Length);
					ReadArrayWeights(System.IO.Path.Combine(weightTableLocation, "MarriageDay"), marriageDayTable, marriageDayTable.Length);

					NickNames = ReadNickNames(System.IO.Path.Combine(weightTableLocation, "NickNames"));

					// Create the default list of name prefixes.
					String[] prefix = new string[] { "MC", "VAN", "VON", "VER", "MAC", "LA", "DE", "DA", "DI", "DU", "ST", "SAINT", "DER", "LE" };
					NamePrefixes = new Hashtable();

					foreach (string s in prefix)
					{
						NamePrefixes.Add(s.ToLower(), s);
					}

					// Calculate the default year weight for an unseen date.
					defaultYearWeight = Math.Min(birthYearTable[maxBirthYear - 1], deathYearTable[maxDeathYear - 1]);
					defaultYearWeight = Math.Min(defaultYearWeight, marriageYearTable[maxMarriageYear - 1]);

					// Set last, so an exception while reading leaves this false and the next
					// constructor reads every table again.
					initialized = true;
				}
			}
		}

		/// <summary>
		/// Reads the weight table into a hashtable.
		/// </summary>
		/// <returns></returns>
		private Hashtable ReadNameWeights(string filename)
		{
			// Relative table paths resolve under the module directory. Path.Combine returns the
			// second argument unchanged when it is absolute.
			filename = System.IO.Path.Combine(IOUtil.GetModuleDirectory(null), filename);
			FileInfo file = new FileInfo(filename);
			long numberChars = file.Length;

			// Get the expected number of entries to make sure enough memory is allocated for it.  Use the load factor to allocated more memory
			// if the load factor is exceeded.
			int expectedEntries = (int)(numberChars / charactersPerEntry);

			Hashtable ht = new Hashtable(expectedEntries, 0.75F);
			using (StreamReader reader = new StreamReader(filename))
			{
				string line;

				while ((line = reader.ReadLine()) != null)
				{
					// Fields are split on single spaces, so a double space yields an empty field
					// and Int32.Parse throws. More than seven numbers overflow values; fewer leave
					// trailing zeros.
					string[] data = line.Split(' ');
					string name = data[0];
					int[] values = new int[7];
					WeightSet newEntry;

					// There are seven entries per line, but the first entry is a name, and we already grabbed that.
					for (int i = 1; i < data.Length; i++)
					{
						values[i - 1] = Int32.Parse(data[i]);
					}
					newEntry = new WeightSet(values);

					// Keys are stored as written, but lookups lower-case the name, so only
					// lower-case names in the file can ever be found. A duplicate name throws
					// ArgumentException.
					ht.Add(name, newEntry);
				}
			}

			return ht;
		}

		/// <summary>
		/// Reads the weight table into a hashtable.
		/// </summary>
		/// <returns></returns>
		private Hashtable ReadPlaceWeights(string filename)
		{
			filename = System.IO.Path.Combine(IOUtil.GetModuleDirectory(null), filename);
			FileInfo file = new FileInfo(filename);
			long numberChars = file.Length;

			// Get the expected number of entries to make sure enough memory is allocated for it.  Use the load factor to allocated more memory
			// if the load factor is exceeded.
			int expectedEntries = (int)(numberChars / charactersPerEntry);

			Hashtable ht = new Hashtable(expectedEntries, 0.75F);
			using (StreamReader reader = new StreamReader(filename))
			{
				string line;

				while ((line = reader.ReadLine()) != null)
				{
					string[] data = line.Split(' ');
					string name = data[0];
					int[] values = new int[8];
					WeightSet newEntry;

					// There are eight entries per line, but the first entry is a name, and we already grabbed that.
					for (int i = 1; i < data.Length; i++)
					{
						values[i - 1] = Int32.Parse(data[i]);
					}
					newEntry = new WeightSet(values);

					// Dashes in the file stand for blanks in the place name.
					name = name.Replace('-', ' ');

					ht.Add(name, newEntry);
				}
			}

			return ht;
		}

		/// <summary>
		/// Reads the weight values from the text file and puts it into the in-memory iweights array, and returns the max array value.
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="iweights"></param>
		/// <returns></returns>
		private int ReadArrayWeights(string filename, int[] iweights, int maxvalue)
		{
			int arrayvalue = 0;
			string[] divstrings;
			string ins;


			filename = System.IO.Path.Combine(IOUtil.GetModuleDirectory(null), filename);
			using (StreamReader reader = new StreamReader(filename))
			{
				while ((ins = reader.ReadLine()) != null)
				{
					// Tab-separated: column 1 is the weight, column 2 the one-based position, and
					// column 0 is ignored. Lines with fewer than three fields are skipped.
					divstrings = ins.Split('\t');
					if (divstrings.Length >= 3)
					{
						int readvalue = Int32.Parse(divstrings[1]);
						int arraypos = Int32.Parse(divstrings[2]);

						// Valid positions run from 1 to the array length; zero, negative or larger
						// values abort loading.
						if (arraypos > iweights.Length || arraypos <= 0)
						{
							throw (new Exception("ReadArrayWeights found values out of range - array length: " + iweights.Length.ToString()));
						}

						// Returns the highest position seen, not a count. Gaps below it keep
						// whatever the array held, zero on first load.
						if (arraypos > arrayvalue)
						{
							arrayvalue = arraypos;
						}

						// A later line with the same position overwrites the earlier weight.
						iweights[arraypos - 1] = readvalue;
					}
				}
			}

			return arrayvalue;
		}

		/// <summary>
		/// Returns the Weightset for the given name.  If it hasn't been seen, return the appropriate default value.
		/// </summary>
		/// <returns></returns>
		public WeightSet GetWeightSet(WeightTableType tableType, string name, int level)
		{
			// Try the table, and use the default values if it's not found.
			WeightSet weights = null;

			switch (tableType)
			{
				case WeightTableType.Name:
					// Levels outside 0-4 leave weights null and fall through to the default name
					// weight.
					switch (level)
					{
						case 0:
							// A null name throws here, and after Cleanup the tables are null until
							// another Weights is constructed.
							weights = (WeightSet)nameTable[name.ToLower()];
							break;
						case 1:
							weights = (WeightSet)level1NameTable[name.ToLower()];
							break;
						case 2:
							weights = (WeightSet)level2NameTable[name.ToLower()];
							break;
						case 3:
							weights = (WeightSet)level3NameTable[name.ToLower()];
							break;
						case 4:
							weights = (WeightSet)level4NameTable[name.ToLower()];
							break;
					}
					if (weights == null)
					{
						weights = defaultNameWeight;
					}
					break;
				case WeightTableType.Place:
					{
						weights = (WeightSet)placeTable[name.ToLower()];
						if (weights == null)
						{
							weights = defaultPlaceWeight;
						}
						break;
					}
			}


			return weights;
		}

		/// <summary>
		/// Zero or negative parts weigh 0. Years above the highest read position get
		/// defaultYearWeight, while months and days past the table length get 0.
		/// </summary>
		public int GetDateWeight(int datePart, DateWeightType dateType)
		{
			int weight = 0;

			switch (dateType)
			{
				case DateWeightType.BirthYear:
					if (datePart > 0 && datePart <= maxBirthYear)
					{
						weight = birthYearTable[datePart - 1];
					}
					else if (datePart > 0)
					{
						weight = defaultYearWeight;
					}
					break;
				case DateWeightType.BirthMonth:
					if (datePart > 0 && datePart <= birthMonthTable.Length)
					{
						weight = birthMonthTable[datePart - 1];
					}
					break;
				case DateWeightType.BirthDay:
					if (datePart > 0 && datePart <= birthDayTable.Length)
					{
						weight = birthDayTable[datePart - 1];
					}
					break;
				case DateWeightType.DeathYear:
					if (datePart > 0 && datePart <= maxDeathYear)
					{
						weight = deathYearTable[datePart - 1];
					}
					else if (datePart > 0)
					{
						weight = defaultYearWeight;
					}
					break;
				case DateWeightType.DeathMonth:
					if (datePart > 0 && datePart <= deathMonthTable.Length)
					{
						weight = deathMonthTable[datePart - 1];
					}
					break;
				case DateWeightType.DeathDay:
					if (datePart > 0 && datePart <= deathDayTable.Length)
					{
						weight = deathDayTable[datePart - 1];
					}
					break;
				case DateWeightType.MarriageYear:
					if (datePart > 0 && datePart <= maxMarriageYear)
					{
						weight = marriageYearTable[datePart - 1];
					}
					else if (datePart > 0)
					{
						weight = defaultYearWeight;
					}
					break;
				case DateWeightType.MarriageMonth:
					if (datePart > 0 && datePart <= marriageMonthTable.Length)
					{
						weight = marriageMonthTable[datePart - 1];
					}
					break;
				case DateWeightType.MarriageDay:
					if (datePart > 0 && datePart <= marriageDayTable.Length)
					{
						weight = marriageDayTable[datePart - 1];
					}
					break;
			}

			return weight;
		}


		/// <summary>
		/// Takes a partType and whether the name is a name or place and returns the score that is to be attributed
		/// to that partType.  If the weights are the same sign, return the lowest score.  If they are opposite signs,
		/// return the positive number.
		/// </summary>
		public static int CalculateScore(int partType1, WeightSet weightSet1, int partType2, WeightSet weightSet2)
		{
			int score = 0;

			int weight1, weight2;

			weight1 = weightSet1.GetWeight(partType1);
			weight2 = weightSet2.GetWeight(partType2);

			if (weight1 >= 0 && weight2 >= 0)
			{
				score = Math.Min(weight1, weight2);
			}
			else if (weight1 < 0 && weight2 < 0)
			{
				score = Math.Min(-weight1, -weight2);
			}
			else if (weight1 >= 0)
			{
				score = weight1;
			}
			else
			{
				score = weight2;
			}

			return score;
		}



		/// <summary>
		/// Jaro-Winkler similarity from 0 to 1, rewarding a shared prefix. It is 0 when nothing is
		/// in common, which includes either string being empty.
		/// </summary>
		public static double Winkler(string string1, string string2)
		{
			// Return it immediately if they've been seen before (with caching)
			string hash = null;
			if (_cachingProvider != null)
			{
				// Argument order is part of the key, so (a, b) and (b, a) are cached separately.
				hash = String.Format("Winkler_{0}_{1}", string1, string2);
				if (ContainsCachingValue(hash))
				{
					return (double)GetCachingValue(hash);
				}
			}

			int l1 = string1.Length;
			int l2 = string2.Length;
			double dweight = 0;


			// Takes the max length from string two then divides it by 2 so that we find the number of letters and then add one
			// the 1 that we add at the end is so that even (2) digit strings like '12' can use 1 character comparisons that's half
			// of the length or adding the one gives us one character comparison. eg. len 1 then 1/2 would be 0 but add one and it's 1.
			// len 5 it would be 5/2 = 2 + 1
			int halflength = Math.Max(l2, l1) / 2 + 1;

			//Get all of the common characters in both words
			string common1 = FindCommonCharacters_OptimizedImpl(string1, string2, halflength);
			string common2 = FindCommonCharacters_OptimizedImpl(string2, string1, halflength);

			int n1 = common1.Length; //dim
			// The two common strings can differ in length; transpositions are counted only over
			// the shorter one.
			if (common1.Length != common2.Length)
			{
				n1 = Math.Min(common1.Length, common2.Length);
			}

			// If there are any common characters
			if (common1.Length != 0)
			{
				double transpositions = 0;
				// Count the number of transpositions
				for (int i = 0; i < n1; i++)
				{
					if (common1[i] != common2[i])
					{
						transpositions++;
					}
				}
				transpositions /= 2;

				int n2 = Math.Min(l1, l2);
				int n3 = 0;

				// Get the number of characters from the start of each string that are the same
				n3 = 0;		// default to 0, i.e. it's possible there are no same starting characters
				for (; n3 < n2; n3++)
				{
					if (string1[n3] != string2[n3])
					{
						break;
					}
				}
				// The prefix bonus counts at most four characters, at 0.1 each.
				if (n3 > 4)
				{
					n3 = 4;
				}

				// Calculate the winkler weight
				double sum = (common1.Length / (double)l1 + common2.Length / (double)l2 + (common1.Length - transpositions) / common1.Length) / 3.0;
				dweight = sum + (n3 * 0.1f * (1.0 - sum));
			}

			if (_cachingProvider != null)
			{
				AddCachingValue(hash, dweight);
			}

			return dweight;
		}

		/// <summary>
		/// Same measure, but the bonus goes to a shared suffix, and the final score is not cached
		/// (only the common characters are).
		/// </summary>
		public static double WinklerReversed(string string1, string string2)
		{
			int l1 = string1.Length;
			int l2 = string2.Length;
			double dweight = 0;


			// Takes the max length from string two then divides it by 2 so that we find the number of letters and then add one
			// the 1 that we add at the end is so that even (2) digit strings like '12' can use 1 character comparisons that's half
			// of the length or adding the one gives us one character comparison. eg. len 1 then 1/2 would be 0 but add one and it's 1.
			// len 5 it would be 5/2 = 2 + 1
			int halflength = Math.Max(l2, l1) / 2 + 1;

			//Get all of the common characters in both words
			string common1 = FindCommonCharactersReverse_OptimizedImpl(string1, string2, halflength);
			string common2 = FindCommonCharactersReverse_OptimizedImpl(string2, string1, halflength);


			int n1 = common1.Length; //dim
			if (common1.Length != common2.Length)
			{
				n1 = Math.Min(common1.Length, common2.Length);
			}

			// If there are any common characters
			if (common1.Length != 0)
			{
				double transpositions = 0;
				// Count the number of transpositions
				for (int i = 0; i < n1; i++)
				{
					if (common1[i] != common2[i])
					{
						transpositions++;
					}
				}
				transpositions /= 2;

				int n2 = Math.Min(l1, l2);
				int n3 = 0;

				// Get the number of characters from the end of each string that are the same
				int pos1 = l1 - 1;
				int pos2 = l2 - 1;
				n3 = 0;		// default to 0, i.e. it's possible there are no same ending characters
				// Walks both strings from their last character, e.g. JOHNSON and JONSON share the
				// suffix NSON, so n3 = 4.
				while (n3 < n2)
				{
					if (string1[pos1] != string2[pos2])
					{
						break;
					}
					n3++;
					pos1--;
					pos2--;
				}
				if (n3 > 4)
				{
					n3 = 4;
				}

				// Calculate the winkler weight
				double sum = (common1.Length / (double)l1 + common2.Length / (double)l2 + (common1.Length - transpositions) / common1.Length) / 3.0;
				dweight = sum + (n3 * 0.1f * (1.0 - sum));
			}

			return dweight;
		}

		/// <summary>
		/// Reads in the nickname table to a hashtable.
		/// </summary>
		/// <param name="filename"></param>
		private Hashtable ReadNickNames(string filename)
		{
			filename = System.IO.Path.Combine(IOUtil.GetModuleDirectory(null), filename);
			Hashtable namePairs = new Hashtable();

			using (StreamReader reader = new StreamReader(filename))
			{
				string line;

				while ((line = reader.ReadLine()) != null)
				{
					// Tab-separated pairs: the first column is lowered as the key, and the second
					// is stored unchanged. A line without a tab or a repeated first name throws.
					string[] names = line.Split('\t');
					string name1 = names[0];
					string name2 = names[1];
					namePairs.Add(name1.ToLower(), name2);
				}
			}

			return namePairs;
		}
		private static string FindCommonCharacters(string string1, string string2, int halfLength)
		{
			// Cache the value and check first if this was odne previously
			string hash = null;
			if (_cachingProvider != null)
			{
				hash = String.Format("{0}_{1}_{2}", string1, string2, halfLength);
				if (ContainsCachingValue(hash))
				{
					return (string)GetCachingValue(hash);
				}
			}

			string commonString = "";

			for (int i = 0; i < string1.Length; i++)
			{
				//character index where you will start looking
				int start = Math.Max(0, i - halfLength);
				//character index where you will stop looking
				int end = Math.Min(i + halfLength, string2.Length);

				if (start > end)
				{
					start = end;
				}
				// If the character i matches position j within the halflength, do this...
				int pos = string2.IndexOf(string1[i], start);
				if (pos >= end)
				{
					pos = -1;
				}
				if (pos > -1)
				{
					commonString += string1[i]; // add the character, since they both have the same character in close proximity
					//replace the character that matches with a * character so that it doesn't double up when it's X characters - this is to keep the math correct in calculating the weight
					string2 = string2.Substring(0, pos) + "*" + string2.Substring(pos + 1, string2.Length - pos - 1);

				}
			}

			if (_cachingProvider != null)
			{
				AddCachingValue(hash, commonString);
			}

			return commonString;
		}


		// _commonChars and _observedPositions are static (one pair per thread) on purpose.  They are resued repeatedly by all Weights instances to save
		// further memory allocations.  It is quicker to clear StringBuilder and a HashSet instead of create a new one.
		[ThreadStatic] private static StringBuilder _commonChars = null;
		[ThreadStatic] private static HashSet<int> _observedPositions = null;

		private static string FindCommonCharacters_OptimizedImpl(string string1, string string2, int halfLength)
		{
			// Caches the value and checks first if this was done previously
			string hash = null;
			if (_cachingProvider != null)
			{
				// Both callers derive halfLength from the two lengths, so the key can leave it
				// out. The "Winkler_" and "Reverse_" keys share the same cache.
				hash = String.Format("{0}_{1}", string1, string2);
				if (ContainsCachingValue(hash))
				{
					return (string)GetCachingValue(hash);
				}
			}

			(_commonChars ??= new StringBuilder()).Clear();
			(_observedPositions ??= new HashSet<int>()).Clear();

			// get input lengths
			var l1 = string1.Length;
			var l2 = string2.Length;

			// Aggregate the common strings
			for (int i = 0; i < l1; i++)
			{
				//character index where you will start looking
				int start = Math.Max(0, i - halfLength);
				//character index where you will stop looking
				int end = Math.Min(i + halfLength, l2);

				// Happens when string1 runs past string2, e.g. i = 10, halfLength 3, length 5
				// gives start 7 > end 5. The count becomes 0 and nothing matches.
				if (start > end)
				{
					start = end;
				}

				// If the character i matches position j within the halflength, do this...
				char s = string1[i];
				int pos = -1;
				int nextStart = start;
				do
				{
					// The count keeps IndexOf inside the window. Retrying past already-matched
					// positions makes each string2 position count once.
					pos = string2.IndexOf(s, nextStart, end - nextStart);
					if (pos >= end)
					{
						pos = -1;
						break;
					}
					nextStart = pos + 1;

				} while (pos != -1 && _observedPositions.Contains(pos));

				if (pos > -1)
				{
					_commonChars.Append(s); // add the character, since they both have the same character in close proximity
					_observedPositions.Add(pos);
				}
			}

			var commonString = _commonChars.ToString();
			if (_cachingProvider != null)
			{
				AddCachingValue(hash, commonString);
			}
			return commonString;
		}


		private static string FindCommonCharactersReverse_OptimizedImpl(string string1, string string2, int halfLength)
		{
			// Caches the value and checks first if this was done previously
			string hash = null;
			if (_cachingProvider != null)
			{
				hash = String.Format("Reverse_{0}_{1}", string1, string2);
				if (ContainsCachingValue(hash))
				{
					return (string)GetCachingValue(hash);
				}
			}

			(_commonChars ??= new StringBuilder()).Clear();
			(_observedPositions ??= new HashSet<int>()).Clear();

			// Get input lengths
			var l1 = string1.Length;
			var l2 = string2.Length;


			// Aggregate the common strings
			for (int i = 0; i < l1; i++)
			{
				//character index where you will start looking
				int start = Math.Max(0, i - halfLength);
				//character index where you will stop looking
				int end = Math.Min(i + halfLength, l2);

				if (start > end)
				{
					start = end;
				}


				//reversed i position - this starts off at the end and would reverse
				int rid = l1 - i - 1;
				//reverse start position
				int rstart = l2 - start - 1;
				//reverse end position
				int rend = l2 - end - 1;

				// If the character i matches position j within the halflength, do this...
				char s = string1[rid];
				int pos = -1;
				int nextStart = rstart;

				do
				{
					// Negative when string2 is empty, or after a match at position 0 was rejected
					// as already used.
					if (nextStart < 0)
					{
						pos = -1;
						break;
					}
					// The count is nextStart + 1, so the search runs from nextStart down to 0.
					// Hits at or below rend are rejected next.
					pos = string2.LastIndexOf(s, nextStart, l2 - (l2 - nextStart) + 1);

					// the last index of did not return anything to do anyway
					if (pos <= rend)
					{
						pos = -1;
						break;
					}

					nextStart = pos - 1;

				} while (pos != -1 && _observedPositions.Contains(pos));

				if (pos > -1)
				{
					_commonChars.Append(s); // add the character, since they both have the same character in close proximity
					_observedPositions.Add(pos);
				}

			}

			var commonString = _commonChars.ToString();
			if (_cachingProvider != null)
			{
				AddCachingValue(hash, commonString);
			}
			return commonString;
		}
		private static bool ContainsCachingValue(string key)
		{
			// With a dead provider lookups miss and adds are skipped, so values are simply
			// computed each time.
			return _cachingProvider != null && _cachingProvider.IsAlive && _cachingProvider.Contains(key);
		}
		private static object GetCachingValue(string key)
		{
			if (_cachingProvider != null && _cachingProvider.IsAlive)
			{
				return _cachingProvider.GetItem(key);
			}

			return null;
		}
		private static void AddCachingValue(string key, object value)
		{

			// The first value stored under a key is kept; later adds for that key are ignored.
			if (_cachingProvider != null && _cachingProvider.IsAlive && !_cachingProvider.Contains(key))
			{
				_cachingProvider.AddItem(key, value);
			}
		}

		/// <summary>
		/// Cleanup after a recordlinker execution.  
		/// This will clean up any leftovers from initialize weights and will also clean up the hash table.
		/// </summary>
		public void Cleanup()
		{
			_commonChars = null;

			_observedPositions = null;

			if (nameTable != null)
			{
				nameTable.Clear();
			}

			nameTable = null;

			if (level1NameTable != null)
			{
				level1NameTable.Clear();
			}

			level1NameTable = null;

			if (level2NameTable != null)
			{
				level2NameTable.Clear();
			}

			level2NameTable = null;

			if (level3NameTable != null)
			{
				level3NameTable.Clear();
			}

			level3NameTable = null;

			if (level4NameTable != null)
			{
				level4NameTable.Clear();
			}

			level4NameTable = null;

			if (doubleMetaphoneNameTable != null)
			{
				doubleMetaphoneNameTable.Clear();
			}

			doubleMetaphoneNameTable = null;

			if (placeTable != null)
			{
				placeTable.Clear();
			}

			placeTable = null;

			if (NickNames != null)
			{
				NickNames.Clear();
			}

			NickNames = null;

			if (NamePrefixes != null)
			{
				NamePrefixes.Clear();
			}

			NamePrefixes = null;

			initialized = false;

		}


		/// <summary>
		/// Serves as the actual weight data once it's been read from the hashtable.
		/// </summary>
		internal class WeightSet
		{
			int[] weightSet;

			/// <summary>
			/// The array is held by reference, and the default sets are single shared instances.
			/// PutWeight on a set returned for an unknown name therefore changes it for every later
			/// unknown lookup.
			/// </summary>
			public WeightSet(int[] weights)
			{
				weightSet = weights;
			}

			public int GetWeight(int weightOffset)
			{
				// No bounds check: an offset past the set length throws, while PutWeight ignores
				// such offsets.
				return weightSet[weightOffset];
			}

			public void PutWeight(int weightOffset, int weight)
			{
				if (weightOffset >= 0 && weightOffset < weightSet.Length)
				{
					weightSet[weightOffset] = weight;
				}
			}

		}
	}
}
