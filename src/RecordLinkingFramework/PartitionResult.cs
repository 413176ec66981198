/*
 * Pairs a source record with an integer score, with equality over both, plus an Info string for
 * optional ranking detail.
 */
using SharedUtility;
using System;

namespace RecordLinkingFramework
{
    /// <summary>Represents a search result (partition), that is a persistent ID, record ID and score together.
	/// </summary>
	public class PartitionResult
    {
        public readonly SourceRecord Source;
        public readonly int Score;
        /// <summary>
        /// Starts empty; GravityPartitionManager fills it only when query info is collected.
        /// </summary>
        private string info = string.Empty;

        public PartitionResult(SourceRecord source, int score)
        {
            this.Source = source;
            this.Score = score;
        }

        /// <summary>
        /// Gets a buffer to hold ranking info. This is a protoype feature that may go away.
        /// </summary>
        public string Info
        {
            get { return info; }
            set { info = value; }
        }

        public static bool operator ==(PartitionResult result1, PartitionResult result2)
        {
            // The reference checks come first, so null == null is true and a single null is false
            // without calling Equals.
            if (object.ReferenceEquals(result1, result2))
            {
                return true;
            }
            if (object.ReferenceEquals(result1, null) || object.ReferenceEquals(result2, null))
            {
                return false;
            }
            return result1.Equals(result2);
        }

        public static bool operator !=(PartitionResult result1, PartitionResult result2)
        {
            return !(result1 == result2);
        }

        public override bool Equals(object obj)
        {
            bool retVal = false;
            PartitionResult result = obj as PartitionResult;
            if (result != null)
            {
                // Info is not compared, and Source is compared with SourceRecord's == operator.
                retVal = (result.Source == this.Source && result.Score == this.Score);
            }
            return retVal;
        }

        public override int GetHashCode()
        {
            // Only Source is hashed, so results that differ only in Score share a hash, which
            // equality allows; a null Source makes this throw.
            return Source.GetHashCode();
        }

        public override string ToString()
        {
            return Source + " " + Score;
        }
    }
}
