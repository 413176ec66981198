using System;

namespace RecordLinkingFramework
{
	/// <summary>
	/// Possible genders of acrd data.
	/// </summary>
	public enum Gender {Male, Female, Unknown};

	/// <summary>
	/// The degree to which two items match.
	/// </summary>
	public enum MatchType
	{
		fullMatch,
		partialMatch,
		noMatch
    };

    /// <summary>
    /// Where an individual score stands against the minimum individual score.
    /// </summary>
    public enum MatchScore
    {
        ScoreBelowThreshold = -2,
        ScoreZero = 0,
        ScoreAboveThreshold = 1
    };

    /// <summary>
    /// Event type values
    /// </summary>
    public enum EventType
    {
        Birth,
        Marriage,
        Death,
        Residence
    };

    /// <summary>
    /// Identify a record attribute.
    /// </summary>
    public enum AttributeType
    {
        Name, Gender, BirthDate, MarriageDate, ResidenceDate, DeathDate,
        BirthPlace, MarriagePlace, ResidencePlace, DeathPlace, FamilyRelation, ChildRelation
    }

    /// <summary>
    /// Monitor events
    /// </summary>
    public enum MonitorEvent
    {
        Unspecified,
        PeopleCompared,
        PeopleCombined,
        PartitionMatch,
        ConsolidationMatch

    }

    public static class Options
    {
        /// <summary>
        /// MaxPartition Size
        /// </summary>
        public const string MaxPartitionSize = "maxPartitionSize";

        /// <summary>
        /// Partition Score Threshold
        /// </summary>
        public const string PartitionScoreThreshold = "partitionScoreThreshold";

        /// <summary>
        /// Comparison Score Threshold
        /// </summary>
        public const string ComparisonScoreThreshold = "comparisonScoreThreshold";
    }

    /// <summary>
    /// The different types of pools available.
    /// </summary>
    public enum PoolTypes { Collator, DocumentStore };
}
