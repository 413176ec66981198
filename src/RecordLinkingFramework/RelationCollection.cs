namespace RecordLinkingFramework
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Xml;
    using SharedUtility;

    #endregion

    /// <summary>
    /// A linked list of relation attributes.
    /// </summary>
    public class RelationCollection : RecordLinkingCollection, ICollection<Attribute>
    {
        #region Private Members

        /// <summary>
        /// The unordered list of attributes.  Ordered based upon the order the attributes are read in.
        /// </summary>
        private LinkedList<Attribute> attributeList = new LinkedList<Attribute>();

        #endregion

        #region Constructors

        public RelationCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RelationCollection class.
        /// </summary>
        /// <param name="sourceElement">The XmlElement to read from.</param>
        public RelationCollection(ComponentManager componentManager, XmlElement sourceElement)
        {
            // The foreach casts each child to XmlElement, so a text or comment child throws
            // InvalidCastException.
            foreach (XmlElement el in sourceElement.ChildNodes)
            {
                // Elements with any other name are skipped without error.
                switch (el.Name)
                {
                    // Both family and marriage elements become a FamilyRelation.
                    case "family":
                    case "marriage":
                        // Goes through Add, so duplicates read from the XML are merged into one
                        // entry.
                        Add(new FamilyRelation(componentManager, el));
                        break;
                    case "child":
                        Add(new ChildRelation(el));
                        break;
                }
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Writes this list out to the Xml writer.
        /// </summary>
        /// <param name="writer">Writer to write to.</param>
        public override void Write(XmlWriter writer, bool writeSources)
        {
            // Written in insertion order, and merged duplicates appear once.
            foreach (Attribute attr in this.attributeList)
            {
                attr.Write(writer, writeSources);
            }
        }

        #endregion

        #region Public Instance Methods

        /// <summary>
        /// Adds the given relations from the given relation collection to this one.
        /// </summary>
        /// <param name="relationCollection">relations to be added</param>
        public void Add(RelationCollection relationCollection)
        {
            // Each relation goes through the merge logic, so matching entries here gain the other
            // collection's sources instead of being added twice.
            foreach (Attribute attr in relationCollection)
            {
                Add(attr);
            }
        }

        #region ICollection<Attribute> Members

        /// <summary>
        /// Adds a new attribute (and its sources) to this collection.
        /// </summary>
        /// <param name="attribute">The attribute to be added.</param>
        public void Add(Attribute attribute)
        {
            this.AddAttribute(attribute, attributeList);
        }

        /// <summary>
        /// Removes the given attribute from this collection.
        /// </summary>
        /// <param name="attribute">The attribute to remove.</param>
        /// <returns><see langword="true"/> if found and removed; otherwise, <see langword="false"/>.</returns>
        public bool Remove(Attribute attribute)
        {
            return RemoveAttribute(attribute, attributeList);
        }

        /// <summary>
        /// Clears this collection.
        /// </summary>
        public void Clear()
        {
            attributeList.Clear();
            // count lives in the base class and must be reset alongside the list, or Count would
            // keep reporting the old size.
            count = 0;
        }

        /// <summary>
        /// Determines whether this collection contains the specified attribute.
        /// </summary>
        /// <param name="attribute">The attribute to check for.</param>
        /// <returns>
        /// 	<see langword="true"/> if contains the specified attribute; otherwise, <see langword="false"/>.
        /// </returns>
        public bool Contains(Attribute attribute)
        {
            // Uses Equals, which can disagree with the == test Add uses to find duplicates.
            return attributeList.Contains(attribute);
        }

        /// <summary>
        /// Copies to.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="arrayIndex">Index of the array.</param>
        public void CopyTo(Attribute[] array, int arrayIndex)
        {
            throw new System.Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        public bool IsReadOnly
        {
            get { return false; }
        }
        #endregion

        /// <summary>
        /// Gets the best relation from this collection.
        /// </summary>
        /// <returns>The best attribute; otherwise, <see langword="null"/>.</returns>
        public Attribute GetBestRelation()
        {
            // Returns null when the collection is empty.
            return RecordLinkingCollection.GetBestAttribute(attributeList);
        }

        #region GetAttributeList Accessors

        /// <summary>
        /// Gets the relation list of this collection.
        /// </summary>
        public ICollection<Attribute> GetRelationList()
        {
            // Returns the internal list itself. Adding or removing through it bypasses merging,
            // ranking and the count behind Count.
            return attributeList;
        }

        #endregion


        #endregion

        #region IEnumerable<Attribute> Members

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>The enumerator.</returns>
        public IEnumerator<Attribute> GetEnumerator()
        {
            // Changing the collection during enumeration makes the enumerator throw
            // InvalidOperationException.
            return attributeList.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return attributeList.GetEnumerator();
        }

        #endregion


        public FamilyRelation[] ToFamilyRelationArray()
        {
            int i = 0;
            FamilyRelation[] arr = new FamilyRelation[attributeList.Count];
            // Each element is cast to FamilyRelation, so any element of another type throws
            // InvalidCastException. Call this only when every entry is a FamilyRelation.
            foreach(FamilyRelation fr in attributeList)
            {
                arr[i] = fr;
                i++;
            }

            return arr;
        }

        public ChildRelation[] ToChildRelationArray()
        {
            int i = 0;
            ChildRelation[] arr = new ChildRelation[attributeList.Count];
            // Same cast rule as above. Every entry must be a ChildRelation or this throws
            // InvalidCastException.
            foreach (ChildRelation fr in attributeList)
            {
                arr[i] = fr;
                i++;
            }

            return arr;
        }
    }
}
