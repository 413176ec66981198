using System;
using System.Xml;

namespace RecordLinkingFramework
{
	/// <summary>
	/// Summary description for ChildRelation.
	/// </summary>
	public class ChildRelation : Attribute
	{
		#region Fields
		private SourceRecord myChild;
		#endregion

		/// <summary>
		/// Create a new childRelation from the specified sourceId.
		/// </summary>
		public ChildRelation(SourceRecord child)
		{
			this.myChild = child;
		}

		/// <summary>
		/// Read in a child element from an XML document.
		/// </summary>
		public ChildRelation(XmlElement sourceElement) : 
			base(sourceElement)
		{
			this.myChild = SourceRecord.ReadSourceRecordAttribute(sourceElement, "c");
		}

		/// <summary>
		///  Write an XML record child element to the XML writer passed in.
		/// </summary>
		public override void Write(XmlWriter writer, bool writeSources)
		{
			writer.WriteStartElement("child");
			writer.WriteAttributeString("q", this.Rank.ToString());
			writer.WriteAttributeString("c", myChild.ToString());

			if (writeSources)
				SourceRecord.WriteSources(Sources, writer);

			writer.WriteEndElement();
		}

		#region Properties
		// Identify this type of Attribute (for comparison purposes).
        public override AttributeType Description
		{
            get {  return AttributeType.ChildRelation;  }
		}

		/// <summary>
		/// Return a value by which to compare where a person has more information.
		/// The value is used to set the "rank" field in persons, which allows the
		/// algorithm to choose the best attribute from partitioned persons.
		/// </summary>
		public override int Completeness
		{
			get { return 1000; }
		}

		/// <summary>
		/// The ID of the child source record.
		/// </summary>
		public SourceRecord Child
		{
			get {  return myChild;  }
			set {  myChild = value;  }
		}
		#endregion Properties

		#region Overrides of Object

		/// <summary>
		/// Equality operator for ChildRelation.
		/// </summary>
		public static bool operator ==(ChildRelation childRelation1, ChildRelation childRelation2)
		{
			if ((object)childRelation1 == (object)childRelation2)
				return true;

			if ((object)childRelation1 == null || (object)childRelation2 == null)
				return false;

			return childRelation1.Equals(childRelation2);
		}

		/// <summary>
		/// Inequality operator for ChildRelation.
		/// </summary>
		public static bool operator !=(ChildRelation childRelation1, ChildRelation childRelation2)
		{
			return !(childRelation1 == childRelation2);
		}
		
		/// <summary>
		/// Return whether the given ChildRelation is equal to this one, in case it is
		/// placed in a hash table.
		/// </summary>
		public override bool Equals(object obj)
		{
			bool equals = false;
			if (obj as ChildRelation != null)
			{
				ChildRelation compareTo = (ChildRelation) obj;
				equals = (compareTo.myChild == this.myChild);
			}
			return equals;
		}

		/// <summary>
		/// GetHashCode() is necessary, in case this is placed in a hash table.
		/// </summary>
		public override int GetHashCode()
		{
			return myChild.GetHashCode();
		}

		/// <summary>
		/// Get a string representation of this class.
		/// </summary>
		public override string ToString()
		{
			return myChild.ToString();
		}
		#endregion

	} // Class ChildRelation

} // namespace RecordLinkingFramework
