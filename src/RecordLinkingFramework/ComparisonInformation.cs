using System;

namespace RecordLinkingFramework
{
	/// <summary>
	/// The information a comparison engine prepares from a comparison attribute
	/// (CreateComparisonInformation) and the attribute keeps for later score calculations.
	/// </summary>
	public abstract class ComparisonInformation
	{
	}
}
