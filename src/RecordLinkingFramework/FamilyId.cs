using System;
using System.Xml;

namespace RecordLinkingFramework
{
	/// <summary>
	/// Summary description for FamilyID.
	/// </summary>
	public class FamilyId
	{
		public SourceRecord Father;
		public SourceRecord Mother;

		/// <summary>
		/// Create a new FamilyID based on the given person and the specified spouse.
		/// </summary>
		public FamilyId(ComponentManager componentManager, Person person, SourceRecord spouse)
		{
			if (person.Gender == Gender.Unknown)
				person.Gender = componentManager.ComparisonEngine.InferGender(null, person);

			if (person.Gender == Gender.Male)
			{
				Father = person.Source;
				Mother = spouse;
			}
			else
			{
				Father = spouse;
				Mother = person.Source;
			}
		}

		/// <summary>
		/// Create a FamilyId from the husband and wife of the family.
		/// </summary>
		public FamilyId(SourceRecord father, SourceRecord mother)
		{
			Father = father;
			Mother = mother;
		}

		/// <summary>
		/// Copy constructor.  Copy the nonNull values from the original.  Replace 
		/// old value with new values.
		/// </summary>
		public FamilyId(SourceRecord newSpouse, SourceRecord replaceSpouse,
						FamilyId originalFamilyId)
		{
			if (originalFamilyId.Father == replaceSpouse)
			{
				Father = newSpouse;
				Mother = originalFamilyId.Mother;
			}
			else if (originalFamilyId.Mother == replaceSpouse)
			{
				Father = originalFamilyId.Father;
				Mother = newSpouse;
			}
			else
				throw new System.Exception(ProjectStrings.ReplaceSpouse + replaceSpouse + ProjectStrings.NotFoundInFamilyID + originalFamilyId);
		}

		/// <summary>
		/// Create a familyID from the params specified at the top of the element passed in.
		/// </summary>
		public FamilyId(XmlElement sourceElement)
		{
			// Read in the pID (pPerson) and the database (pDatabaseID) of the record with the fID.
			Father = SourceRecord.ReadSourceRecordAttribute(sourceElement, "f");
			Mother = SourceRecord.ReadSourceRecordAttribute(sourceElement, "m");

			if (Father == null && Mother == null)
				throw new FormatException(ProjectStrings.AFamilyIdCannotHaveBothParentsSetToNull);
		}

		/// <summary>
		/// Return the spouse of the passed in id.
		/// </summary>
		public SourceRecord GetSpouse(SourceRecord spouse)
		{
			if (Father == spouse)
				return Mother;

			if (Mother == spouse)
				return Father;

			throw new System.Exception(spouse + ProjectStrings.IsNotParentOfFamily + this);
		}

		/// <summary>
		/// Write out in XML the details of this familyID.
		/// </summary>
		public void Write(XmlWriter writer)
		{
			// Write out the pID (pPerson) and the database (pDatabaseID) of the record with the fID.
			if (Father != null)
				writer.WriteAttributeString("f", Father.ToString());
			if (Mother != null)
				writer.WriteAttributeString("m", Mother.ToString());
		}

		/// <summary>
		/// Equality operator for FamilyID.
		/// </summary>
		public static bool operator ==(FamilyId familyId1, FamilyId familyId2)
		{
			if ((object)familyId1 == (object)familyId2)
				return true;

			if ((object)familyId1 == null || (object)familyId2 == null)
				return false;

			return familyId1.Equals(familyId2);
		}

		/// <summary>
		/// Inequality operator for FamilyID.
		/// </summary>
		public static bool operator !=(FamilyId familyId1, FamilyId familyId2)
		{
			return !(familyId1 == familyId2);
		}

		/// <summary>
		/// Return whether the given FamilyID is equal to this one.  FamilyID must
		/// implement Equals(), in case they are put in a hash table.
		/// </summary>
		public override bool Equals(object obj)
		{
		   bool equals = false;
		   if (obj as FamilyId != null)
		   {
			   FamilyId compareTo = (FamilyId) obj;

			   equals = (compareTo.Father == this.Father) && (compareTo.Mother == this.Mother);
		   }

		   return equals;
		}

		/// <summary>
		/// GetHashCode() is necessary, in case this is placed in a hash table.
		/// </summary>
		public override int GetHashCode()
		{
			int retVal = 0;
			if (Father != null)
				retVal = Father.GetHashCode();
			if (Mother != null)
				retVal += Mother.GetHashCode();

			return retVal;
		}

		/// <summary>
		/// Return a string representing this FamilyId.
		/// </summary>
		public override string ToString()
		{
			return ((Father != null) ? Father.ToString() : "") + "-" + ((Mother != null) ? Mother.ToString() : "");
		}
	} // class FamilyId

} // namespace RecordLinkingFramework
