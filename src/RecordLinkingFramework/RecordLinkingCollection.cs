namespace RecordLinkingFramework
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Xml;

    using SharedUtility;

    #endregion

    /// <summary>
    /// Abstract class for providing a collection of record linking data attributes.
    /// </summary>
    public abstract class RecordLinkingCollection
    {
        #region Protected Members

        /// <summary>
        /// One list shared by every instance of every derived collection, since it is static.
        /// </summary>
        protected static LinkedList<Attribute> EmptyList = new LinkedList<Attribute>();
        /// <summary>
        /// Counts distinct attributes only. Merging a duplicate into an existing entry leaves it
        /// unchanged.
        /// </summary>
        protected int count;
        #endregion

        #region Abstract Methods

        /// <summary>
        /// Abstract method implemented by object dervied from this class.
        /// </summary>
        /// <param name="writer">XMLWriter to write to</param>
        public abstract void Write(XmlWriter writer, bool writeSources);

        #endregion

        #region Constructors
        
        public RecordLinkingCollection()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Number of unique relations (not including duplicates).
        /// </summary>
        public int Count
        {
            get { return count; }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Adds a new attribute (and its sources) to the given attribute list.
        /// </summary>
        /// <param name="attribute">The attribute to be added.</param>
        /// <param name="attributeList">The attribute list to be added to.</param>
        protected void AddAttribute(Attribute attribute, LinkedList<Attribute> attributeList)
        {
            // Duplicates are detected with Attribute's == operator, so what counts as "the same"
            // attribute follows that operator.
            Attribute existingAttribute = FindAttribute(attribute, attributeList);
            if (existingAttribute == null)
            {
                // The new attribute is stored itself and ranked after insertion.
                attributeList.AddLast(attribute);
                attribute.Rank = CalculateScore(attribute);
                ++count;
            }
            else
            {
                // The incoming attribute is not stored. Its sources are appended to the existing
                // entry, which is re-ranked because its source count changed.
                existingAttribute.Sources.AddRange(attribute.Sources);
				existingAttribute.Rank = CalculateScore(existingAttribute);
            }
        }

        /// <summary>
        /// Removes the given attribute from the aggregate list using the given type.
        /// </summary>
        /// <param name="attribute">The attribute to remove.</param>
        /// <param name="attributeList">The attribute list to remove from.</param>
        /// <returns><see langword="true"/> if found and removed; otherwise, <see langword="false"/>.</returns>
        protected bool RemoveAttribute(Attribute attribute, LinkedList<Attribute> attributeList)
        {
            bool result = false;
            if (attributeList != null)
            {
                // LinkedList.Remove matches with Equals, not the == test used when adding. Only
                // the first match is removed.
                result = attributeList.Remove(attribute);
                if (result)
                {
                    // Only a successful removal lowers count, so count never drifts below the list
                    // size.
                    --count;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the attribute with the highest rank from the given attribute list;
        /// </summary>
        /// <param name="attributeList">The attribute list to search.</param>
        protected static Attribute GetBestAttribute(LinkedList<Attribute> attributeList)
        {
            Attribute result = null;
            int rank = -1;
            foreach( Attribute attribute in attributeList)
            {
                // The null check makes the first element win even if its rank is below -1. Ties
                // keep the earliest element. An empty list returns null.
                if (result == null || attribute.Rank > rank)
                {
                    result = attribute;
                    rank = result.Rank;
                }
            }
            return result;
        }

        /// <summary>
        /// Calculate the rank of an attribute based upon its number of sources and completeness.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Rank = 0.9 * source component + 0.1 * completeness component.
        /// </para>
        /// <para>
        /// The completeness component is the completeness value of the attribute.
        /// </para>
        /// <para>
        /// The source component grows linearly with the number of sources, capped at 20 sources.
        /// </para>
        /// </remarks>
        /// <param name="attribute">Attribute to score.</param>
        /// <returns>Score [0 to 1000]</returns>
        private static int CalculateScore(Attribute attribute)
        {
            // An attribute with zero sources scores as if it had one.
            double sourceCount = Math.Max(attribute.Sources.Count, 1);

            // Each source adds 45, capped at 20 sources (900). For example, 3 sources with
            // completeness 75 gives 135 + 7.5, truncated to 142.
            double sourceComponent = 0.9 * (Math.Min(sourceCount, 20) * 50);
            double completenessComponent = 0.1 * attribute.Completeness;

            int rank = (int)(sourceComponent + completenessComponent);
            return rank;
        }

        /// <summary>
        /// Finds the equal attribute to the given attribute in the given attribute list.
        /// </summary>
        /// <param name="attribute">The attribute to look for.</param>
        /// <param name="attributeList">The attribute list to search.</param>
        /// <returns>The attribute; otherwise, <see langword="null"/>.</returns>
        protected static Attribute FindAttribute(Attribute attribute, LinkedList<Attribute> attributeList)
        {
            Attribute result = null;
            foreach (Attribute attr in attributeList)
            {
                if (attribute == attr)
                {
                    result = attr;
                    break;
                }
            }
            return result;
        }

        #endregion
    }
}
