using System;

namespace RecordLinkingFramework
{
	/// <summary>
	/// Summary description for Normalizer.
	/// </summary>
	public interface Normalizer : IDisposable
	{
		/// <summary>
		/// Read in a date string, and return a normalized version of that date.
		/// </summary>
		NormalizedDate NormalizeDate(string dateString);

		/// <summary>
		/// Read in a place string, and return a normalized version of that place.
		/// </summary>
		NormalizedPlace NormalizePlace(string placeString);
	}
}
