namespace RecordLinkingFramework
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Xml;
    using SharedUtility;

    #endregion

    /// <summary>
    /// A collection of attributes, stored as a dictionary of linked lists of attributes keyed by attribute type.
    /// </summary>
    public class AttributeCollection : RecordLinkingCollection, ICollection<Attribute>
    {
        #region Private Members

        /// <summary>
        /// The dictionary mapping attribute types to linked lists with the actual attributes.
        /// </summary>
        private Dictionary<AttributeType, LinkedList<Attribute>> attributeTable = new Dictionary<AttributeType, LinkedList<Attribute>>();

        #endregion

        #region Constructors

        /// <summary>
        /// Creates an empty collection; lists are created per type on first add.
        /// </summary>
        public AttributeCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the AttributeCollection class.
        /// </summary>
        /// <param name="sourceElement">The XmlElement to read from.</param>
        public AttributeCollection(ComponentManager componentManager, XmlElement sourceElement)
        {
            // Only name, gender, date and place child elements are read; any other element is
            // ignored. Within each type, attributes keep document order.
            foreach (XmlElement el in sourceElement.SelectNodes("*"))
            {
                switch (el.Name)
                {
                    case "name":
                        Add(new NameAttribute(el));
                        break;
                    case "gender":
                        Add(new GenderAttribute(el));
                        break;
                    case "date":
                        Add(new EventDate(componentManager, el));
                        break;
                    case "place":
                        Add(new EventPlace(componentManager, el));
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
            // Output is grouped by attribute type in dictionary order, so it need not match the
            // order the attributes were read.
            foreach (LinkedList<Attribute> attributeList in this.attributeTable.Values)
            {
                foreach (Attribute attr in attributeList)
                {
                    attr.Write(writer, writeSources);
                }
            }
        }

        #endregion

        #region Public Instance Methods

        /// <summary>
        /// Adds the given attributes from the given attribute collection to this one.
        /// </summary>
        /// <param name="attributeCollection">attributes to be added</param>
        public void Add(ICollection<Attribute> attributeCollection)
        {
            foreach (Attribute attr in attributeCollection)
            {
                Add(attr);
            }
        }

        #region ICollection<Attribute> Members

        /// <summary>
        /// Adds a new attribute (and its sources) to this table.
        /// </summary>
        /// <param name="attribute">The attribute to be added.</param>
        public void Add(Attribute attribute)
        {
            // Lists are keyed by attribute.Description, and a list is created the first time its
            // type is added.
            LinkedList<Attribute> attributeList = FindAttributeList(attribute.Description, true);
            AddAttribute(attribute, attributeList);
        }

        /// <summary>
        /// Removes the given attribute from the aggregate list using the given type.
        /// </summary>
        /// <param name="attribute">The attribute to remove.</param>
        /// <returns><see langword="true"/> if found and removed; otherwise, <see langword="false"/>.</returns>
        public bool Remove(Attribute attribute)
        {
            // When no list exists for the type, RemoveAttribute receives null.
            LinkedList<Attribute> attributeList = FindAttributeList(attribute.Description, false);
            return RemoveAttribute(attribute, attributeList);
        }

        /// <summary>
        /// Clears this table.
        /// </summary>
        public void Clear()
        {
            // The base count is reset together with the table so Count stays consistent; later
            // adds create fresh lists.
            attributeTable.Clear();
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
            LinkedList<Attribute> attributeList = FindAttributeList(attribute.Description, false);
            // Membership uses LinkedList.Contains, so it depends on Attribute's Equals.
            return attributeList != null && attributeList.Contains(attribute);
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

        #region Attribute Accessors

        /// <summary>
        /// Gets the attribute lists in this collection.
        /// </summary>
        public Dictionary<AttributeType, LinkedList<Attribute>>.ValueCollection AttributeLists
        {
            // A live view over the stored lists, not a copy. Changing the dictionary while
            // enumerating it throws.
            get { return this.attributeTable.Values; }
        }

        #region AttributeList Accessors

        /// <summary>
        /// Gets the attribute list from the aggregate list using the given type.
        /// </summary>
        /// <param name="type">What type of attribute to get.</param>
        public ICollection<Attribute> GetAttributeList(AttributeType type)
        {
            LinkedList<Attribute> attributeList;
            if (!attributeTable.TryGetValue(type, out attributeList))
            {
                // A missing type returns the shared RecordLinkingCollection.EmptyList instead of
                // null, so callers can count or enumerate without a null check.
                attributeList = RecordLinkingCollection.EmptyList;
            }
            return attributeList;
        }

        #endregion

        #region BestAttribute Accessors

        /// <summary>
        /// Gets the best attribute from the aggregate list using the given type.
        /// </summary>
        /// <param name="type">What type of attribute to get.</param>
        /// <returns>The best attribute; otherwise, <see langword="null"/>.</returns>
        public Attribute GetBestAttribute(AttributeType type)
        {
            Attribute result = null;
            LinkedList<Attribute> attributeList;
            if (attributeTable.TryGetValue(type, out attributeList))
            {
                result = RecordLinkingCollection.GetBestAttribute(attributeList);
            }
            return result;
        }

        /// <summary>
        /// Gets a list of the best attributes from the aggregate list using the given type.
        /// </summary>
        /// <param name="type">What type of attribute to get.</param>
        public ICollection<Attribute> GetBestAttributes(AttributeType type)
        {
            // Uses threshold 0 and window 100: every attribute within 100 rank of the best is
            // kept.
            return GetBestAttributes(type, 0, 100);
        }

        /// <summary>
        /// Gets a list of the best attributes from the aggregate list using the given type.
        /// </summary>
        /// <param name="type">What type of attribute to get.</param>
        /// <param name="minExcludeThreshold">If the best attribute's rank is below this value, all attributes of the type are returned.</param>
        /// <param name="includeWindow">Amount under the best attribute's rank to include in the returned list.</param>
        public ICollection<Attribute> GetBestAttributes(AttributeType type, int minExcludeThreshold, int includeWindow)
        {
            List<Attribute> bestAttributes = new List<Attribute>();
            LinkedList<Attribute> attributeList;
            // A missing or empty list gives an empty result.
            if (attributeTable.TryGetValue(type, out attributeList) && attributeList.First != null)
            {
                // Builds the cutoff from the best rank. With best rank 250, threshold 0 and window
                // 100, ranks of 150 and above are kept. A best rank below the threshold sets the
                // cutoff to -1, keeping every attribute ranked -1 or higher.
                int rank = RecordLinkingCollection.GetBestAttribute(attributeList).Rank;

                if (rank < minExcludeThreshold)
                {
                    rank = -1;
                }
                else
                {
                    rank -= includeWindow;
                }

                // Results keep the list's own order, not rank order.
                for (LinkedListNode<Attribute> i = attributeList.First; i != null; i = i.Next)
                {
                    if (i.Value.Rank >= rank)
                    {
                        bestAttributes.Add(i.Value);
                    }
                }
            }

            return bestAttributes;
        }

        #endregion


        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Finds the attribute list.
        /// </summary>
        /// <param name="type">The type to find.</param>
        /// <param name="create">If <c>true</c> then create if not present; otherwise, return <see langword="null"/>.</param>
        /// <returns>The attribute list</returns>
        private LinkedList<Attribute> FindAttributeList(AttributeType type, bool create)
        {
            LinkedList<Attribute> attributeList = null;
            // With create false, a missing type returns null instead of adding an entry.
            if (!attributeTable.TryGetValue(type, out attributeList) && create)
            {
                attributeList = new LinkedList<Attribute>();
                attributeTable.Add(type, attributeList);
            }
            return attributeList;
        }

        #endregion

        #region IEnumerable<Attribute> Members

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public IEnumerator<Attribute> GetEnumerator()
        {
            return new AttributeCollectionEnumerator(this.attributeTable);
        }

        /// <summary>
        /// Flattens the per-type lists into one sequence, list by list.
        /// </summary>
        class AttributeCollectionEnumerator : IEnumerator<Attribute>
        {
            Dictionary<AttributeType, LinkedList<Attribute>> attributeTable;
            Dictionary<AttributeType, LinkedList<Attribute>>.ValueCollection.Enumerator tableEnumerator;
            LinkedList<Attribute>.Enumerator listEnumerator;

            public AttributeCollectionEnumerator(Dictionary<AttributeType, LinkedList<Attribute>> attributeTable)
            {
                this.attributeTable = attributeTable;
                this.Reset();
            }

            #region IEnumerator<Attribute> Members

            public Attribute Current
            {
                get { return listEnumerator.Current; }
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                // Both inner enumerators are disposed, since they are struct enumerators held by
                // value.
                this.tableEnumerator.Dispose();
                this.listEnumerator.Dispose();
            }

            #endregion

            #region IEnumerator Members

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>
            /// Reset already placed the table enumerator on the first list, so the while loop
            /// continues from the second list and skips empty ones. The Count check keeps MoveNext
            /// off the default list enumerator, which is the only one an empty table ever has.
            /// </summary>
            public bool MoveNext()
            {
                if (attributeTable.Count > 0)
                {
                    if (!listEnumerator.MoveNext())
                    {
                        while (tableEnumerator.MoveNext())
                        {
                            listEnumerator = tableEnumerator.Current.GetEnumerator();
                            if (listEnumerator.MoveNext())
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Positions on the first list immediately, which is why MoveNext works on
            /// listEnumerator before it advances the table.
            /// </summary>
            public void Reset()
            {
                this.tableEnumerator = attributeTable.Values.GetEnumerator();
                if (tableEnumerator.MoveNext())
                {
                    listEnumerator = tableEnumerator.Current.GetEnumerator();
                }
            }
            #endregion
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return new AttributeCollectionEnumerator(this.attributeTable);
        }

        #endregion
    }
}
