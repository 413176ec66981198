using System;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework
{
	/// <summary>
	/// Store a particular record in the databases.  This 
	/// contains a combination of SSID, i.e. so a lookup may be done in the
	/// Global Collator and dbid to identify the database
	/// </summary>
	public class SourceRecord : IComparable
	{
		/// <summary>
		/// The database ID of the ownerwithtree database. This 
		/// is used for accessing the associated global collator.
		/// </summary>
		public const int OWT_DBID = 7438;
		// <summary>
		// The database ID of the MormonTree database.
		// </summary>
		public const int MT_DBID = 1030;
		// <summary>
		// The database ID of the PrivateMormonTree database.
		// </summary>
		public const int PRIVATEMT_DBID = 1006;
		// <summary>
		// The database ID of the Ancestral Authority database.
		// </summary>
		public const int AA_DBID = 5;

		#region Fields
		// The source ID of the file. 
		public long Pid;
		
		// The sortOrder of this person.
		public int GroupId;
		
		// The database ID of the source.
		public int DbId;
		#endregion

		#region Constructor

		/// <summary>
		/// Create a new record source.
		/// </summary>
		public SourceRecord(long pid, int dbId)
		{
			Pid = pid;
			DbId = dbId;
		}

		/// <summary>
		/// Create a new record source with its group ID set
		/// </summary>
		public SourceRecord(long pid, int dbId, int groupId)
		{
			Pid = pid;
			DbId = dbId;
			GroupId = groupId;
		}
		/// <summary>
		/// Create a new sourceId from the XML source element.
		/// </summary>
		public SourceRecord(XmlElement sourceElement) : 
			this(XmlUtil.GetAttributeValue(sourceElement, "id"))
		{
		}

		/// <summary>
		/// Create a new sourceId from the sourceIDString.
		/// </summary>
		public SourceRecord(string sourceString)
		{
			// The expected form is "pid:dbid" or "pid:dbid:groupid", e.g. "12:7438:3". Fewer than
			// two parts throws. GroupId is set only when there are exactly three parts, so four or
			// more leave it 0. A non-numeric part makes Parse throw.
			string[] parts = sourceString.Split(new char[] {':'});

			if (parts.Length < 2)
				throw new System.Exception(ProjectStrings.IllegalSourceStringGivenForSourceRecord + sourceString);

			Pid = long.Parse(parts[0]);
			DbId = int.Parse(parts[1]);

			if (parts.Length == 3)
				GroupId = int.Parse(parts[2]);
		}
		#endregion

		/// <summary>
		/// Write out in XML this SourceRecord ID, contained by the specified writer.
		/// </summary>
		public void Write(XmlWriter writer)
		{
			// Write out this record ID.
			writer.WriteStartElement("source");
			// The id is written with ToString, in the same form the string constructor parses.
			writer.WriteAttributeString("id", ToString());
			writer.WriteEndElement();
		}

		/// <summary>
		/// Write out the sources as XML.
		/// </summary>
		public static void WriteSources(UniqueList<SourceRecord> sources, XmlWriter writer)
		{
			foreach (SourceRecord sourceRecord in sources)
				sourceRecord.Write(writer);
		} // WriteSources().
		
		/// <summary>
		/// Read in a SourceRecord XML element and create and return a SourceRecord.
		/// </summary>
		public static SourceRecord ReadSourceRecordAttribute(XmlElement sourceElement, string attributeName)
		{
			SourceRecord sourceRecord = null;
			// A missing attribute yields null instead of an exception.
			string attributeValue = XmlUtil.GetAttributeValue(sourceElement, attributeName, null);
			if (attributeValue != null)
				sourceRecord = new SourceRecord(attributeValue);

			return sourceRecord;
		}

		/// <summary>
		/// Read in the SourceRecord XML element and return a SourceRecord.
		/// </summary>
		public static SourceRecord ReadSourceRecordAttribute(XmlElement sourceElement, string attributeName, int dbId)
		{
            SourceRecord sourceRecord = null;
            string attributeValue = XmlUtil.GetAttributeValue(sourceElement, attributeName, null);
            if (attributeValue != null)
                sourceRecord = new SourceRecord(long.Parse(attributeValue), dbId);

            return sourceRecord;
		}

		/// <summary>
		/// Return whether the given sourceID is equal to this one, in case it is
		/// placed in a hash table.
		/// </summary>
		public override bool Equals(object obj)
		{
			bool equals = false;
			if (obj as SourceRecord != null)
			{
				SourceRecord compareTo = (SourceRecord) obj;
				// All three fields must match, GroupId included, so "12:7438" and "12:7438:3" are
				// different records.
				equals = (compareTo.DbId == this.DbId) && (compareTo.Pid == this.Pid) && compareTo.GroupId == this.GroupId;
			}
			return equals;
		}

		/// <summary>
		/// GetHashCode() is necessary, in case this is placed in a hash table.
		/// </summary>
		public override int GetHashCode()
		{
			// The cast keeps only the low 32 bits of Pid. Example: Pid 12, DbId 7438, GroupId 3
			// gives 7453. Equal records always hash alike.
			return (int) Pid + DbId +  GroupId;
		} // GetHashCode().

		/// <summary>
		/// Equality operator.
		/// </summary>
		public static bool operator ==(SourceRecord sourceRecord1, SourceRecord sourceRecord2)
		{
			if ((object)sourceRecord1 == (object)sourceRecord2)
				return true;

			if ((object)sourceRecord1 == null || (object)sourceRecord2 == null)
				return false;

			return sourceRecord1.Equals(sourceRecord2);
		}

		/// <summary>
		/// Inequality operator.
		/// </summary>
		public static bool operator !=(SourceRecord sourceRecord1, SourceRecord sourceRecord2)
		{
			return !(sourceRecord1 == sourceRecord2);
		}

		/// <summary>
		/// Return a string representation of this SourceID.
		/// </summary>
		public override string ToString()
		{
			// GroupId 0 is left out, so the string constructor reads the text back into equal
			// fields.
			if (GroupId == 0)
				return Pid.ToString() + ":" + DbId.ToString();
			else
				return Pid.ToString() + ":" + DbId.ToString() + ":" + GroupId.ToString();
		} // ToString().

		/// <summary>
		/// Required for IComparable.
		/// </summary>
		public int CompareTo(object obj)
		{
			SourceRecord otherRecord = obj as SourceRecord;
			// The order is DbId, then Pid, then GroupId. obj must be a non-null SourceRecord;
			// anything else throws at this line.
			int compareVal = this.DbId - otherRecord.DbId;
			if (compareVal == 0)
			{
				compareVal = Pid.CompareTo(otherRecord.Pid);
				
				if (compareVal == 0)
					return GroupId - otherRecord.GroupId;
			}
			return compareVal;
		}
	}// Class SourceRecord.
} // namespace RecordLinkingFramework
