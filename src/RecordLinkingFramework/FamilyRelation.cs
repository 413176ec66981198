using System;
using System.Xml;
using System.IO;

namespace RecordLinkingFramework
{
	/// <summary>
	/// Summary description for FamilyRelation.
	/// </summary>
	public class FamilyRelation : Attribute
	{
		#region Fields
		private FamilyId myFamilyId;
		private RelationCollection myChildren = new RelationCollection();
		private AttributeCollection myMarriageAttributes = new AttributeCollection();
		#endregion

		/// <summary>
		/// Create a new family with the specified ID.
		/// </summary>
		public FamilyRelation(FamilyId familyId)
		{
			myFamilyId = familyId;
		}

		/// <summary>
		/// Read in all familly related details from a familyTree's element.
		/// </summary>
		public FamilyRelation(ComponentManager componentManager, XmlElement sourceElement) : 
			base(sourceElement)
		{
			myFamilyId = new FamilyId(sourceElement);

			// Loop through all the details (date ad place)
			foreach (XmlElement detailElement in sourceElement.ChildNodes)
			{
				// Only date, place and child elements are read; any other element name is skipped.
				// The foreach casts each child node to XmlElement, so a text or comment node here
				// throws InvalidCastException.
				switch (detailElement.Name)
				{
					case "date":
						myMarriageAttributes.Add(new EventDate(componentManager, detailElement));
						break;
					case "place":
						myMarriageAttributes.Add(new EventPlace(componentManager, detailElement));
						break;
					case "child":
						myChildren.Add(new ChildRelation(detailElement));
						break;
				}
			}
		} // Constructor

		/// <summary>
		/// Write an XML record family element to the XML writer passed in.
		/// </summary>
		public override void Write(XmlWriter writer, bool writeSources)
		{
			// Write out the Family Tag and its attributes.
			writer.WriteStartElement("family");
			// XmlWriter needs every attribute written before any child element, so q and the id
			// must stay ahead of the sources, details and children.
			writer.WriteAttributeString("q", this.Rank.ToString());
			this.myFamilyId.Write(writer);

			// Write out the sources.
			if (writeSources)
				SourceRecord.WriteSources(this.Sources, writer);

			// Write the details.
			this.myMarriageAttributes.Write(writer, writeSources);

			// Loop through all the children of this family, and create marriage relation elements for each one.
			foreach (ChildRelation child in this.myChildren)
				child.Write(writer, writeSources);

			writer.WriteEndElement();
		}

		#region Properties
		// Identify this type of Attribute (for comparison purposes).
        public override AttributeType Description
		{
            get {  return AttributeType.FamilyRelation;  }
		}

		/// <summary>
		/// Return a value by which to compare where a family has more information.
		/// The value is used to set the "rank" field in persons, which allows the
		/// algorithm to choose the best familyRelation from partitioned persons.
		/// Otherwise, if a singleton family is chosen when there is a complete one
		/// available, the algorithm may break, without finding a solution.
		/// </summary>
		public override int Completeness
		{
			// Worked values: both parents known gives 1000; one parent or neither gives 500. A
			// complete family therefore always outranks a partial one.
			get { return (this.myFamilyId.Father != null && this.myFamilyId.Mother != null) ? 1000 : 500; }
		}

		/// <summary>
		/// The ID of the family.
		/// </summary>
		public FamilyId FamilyId
		{
			get {  return myFamilyId;  }
		}

		/// <summary>
		/// The children of this marriage.
		/// </summary>
		public RelationCollection Children
		{
			get {  return myChildren;  }
			set {  myChildren = value;  }
		}

		/// <summary>
		/// Return a child with the specified id, from the family.
		/// </summary>
		public ChildRelation FindChild(SourceRecord source)
		{
			// Returns the first matching child, or null when none matches.
			foreach (ChildRelation pChildRelationTmp in this.myChildren)
				if (pChildRelationTmp.Child == source)
					return pChildRelationTmp;

			return null;
		}

		/// <summary>
		/// The information about the marriage, data, location, etc.
		/// </summary>
		public AttributeCollection MarriageAttributes
		{
			get {  return myMarriageAttributes;  }
			set {  myMarriageAttributes = value;  }
		}
		#endregion Properties
		#region Overrides of Object

		/// <summary>
		/// Equality operator for FamilyRelation.
		/// </summary>
		public static bool operator ==(FamilyRelation familyRelation1, FamilyRelation familyRelation2)
		{
			// The casts to object force reference comparison and keep this operator from calling
			// itself. Two nulls are equal here.
			if ((object)familyRelation1 == (object)familyRelation2)
				return true;

			if ((object)familyRelation1 == null || (object)familyRelation2 == null)
				return false;

			return familyRelation1.Equals(familyRelation2);
		}

		/// <summary>
		/// Inequality operator for FamilyRelation.
		/// </summary>
		public static bool operator !=(FamilyRelation familyRelation1, FamilyRelation familyRelation2)
		{
			return !(familyRelation1 == familyRelation2);
		}
		
		/// <summary>
		/// Return whether the given FamilyRelation or FamilyID is equal to this family.
		/// Equals is required if placed in a hashtable.
		/// </summary>
		public override bool Equals(object obj)
		{
			bool equals = false;
			if (obj != null)
			{
				if (obj is FamilyRelation)
				{
					FamilyRelation compareTo = (FamilyRelation) obj;
					// Equality looks only at the family id. Children and marriage attributes are
					// ignored. A bare FamilyId with the same value also compares equal, so lookups
					// can use either.
					equals = compareTo.myFamilyId.Equals(this.myFamilyId);
				}
				else if (obj is FamilyId)
				{
					FamilyId tmpFamilyId = (FamilyId) obj;
					equals = tmpFamilyId.Equals(this.myFamilyId);
				}
			}
			return equals;			
		}

		/// <summary>
		/// GetHashCode() is necessary, in case this is placed in a hash table.
		/// </summary>
		public override int GetHashCode()
		{
			// The hash comes from the id alone, matching Equals, so equal relations land in the
			// same bucket.
			return myFamilyId.GetHashCode();
		}

		/// <summary>
		/// Get a string representation of this class.
		/// </summary>
		public override string ToString()
		{
			return myFamilyId.ToString();
		}

		/// <summary>
		/// Get a string representation of this class.
		/// </summary>
		public string ToString(bool writeSources, bool prettyPrint)
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(sw);
			// Attribute values are quoted with single quotes rather than the default double
			// quotes.
			writer.QuoteChar = '\'';
			if (prettyPrint)
				writer.Formatting = Formatting.Indented;

			Write(writer, writeSources);
			return sw.ToString();
		}

		#endregion

	} // Class FamilyRelation

} // namespace RecordLinkingFramework
