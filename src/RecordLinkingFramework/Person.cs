/*
 * Holds one person's source record, attribute collection, parent families and marriage families,
 * and moves them to and from XML. The XML constructor reads name, gender, date, place, marriage
 * and parent elements, fetching families from the consolidation table by FamilyId. Write emits
 * parent and marriage elements by those same names and passes the attributes to their collection.
 * ToString(bool, bool) wraps Write with a string writer.
 */
using SharedUtility;
using System.IO;
using System.Xml;

namespace RecordLinkingFramework
{
    /// <summary> Represents a person in the genealogy database, and contains a collection of assertions about that person.
    /// </summary>
    public class Person
    {
        public readonly SourceRecord Source;

        /// <summary>
        /// Gives a person with only a source and empty collections, as used for unlisted or unread
        /// records.
        /// </summary>
        public Person(SourceRecord sourceRecord)
        {
            this.Source = sourceRecord;
        }

        /// <summary>
        /// Constructs a person from the specified person element.
        /// </summary>
        /// <param name="personElement">The XML element that represents the person.</param>
        public Person(ComponentManager componentManager, ConsolidationTable consolidationTable, XmlElement personElement)
        {
            this.Source = new SourceRecord(personElement);
            // Every child node is cast to XmlElement, so the element should hold only elements;
            // unknown names are skipped.
            foreach (XmlElement propertyElement in personElement.ChildNodes)
            {
                switch (propertyElement.Name)
                {
                    case "name":
                        attributes.Add(new NameAttribute(propertyElement));
                        break;
                    case "gender":
                        attributes.Add(new GenderAttribute(propertyElement));
                        break;
                    case "date":
                        attributes.Add(new EventDate(componentManager, propertyElement));
                        break;
                    case "place":
                        attributes.Add(new EventPlace(componentManager, propertyElement));
                        break;
                    case "marriage":
                        // The person holds whatever GetFamily returns for the ID, rather than a
                        // family built here.
                        FamilyRelation marriageFamily = consolidationTable.GetFamily(new FamilyId(propertyElement));
                        marriages.Add(marriageFamily);
                        break;
                    case "parent":
                        FamilyRelation parentFamily = consolidationTable.GetFamily(new FamilyId(propertyElement));
                        parents.Add(parentFamily);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary> Writes an XML serialization of the person to the specified writer.
		/// </summary>
		public void Write(XmlWriter writer, bool writeSources)
        {
            writer.WriteStartElement("person");
            // The id is the source's ToString form, and sources are written only when writeSources
            // is set.
            writer.WriteAttributeString("id", this.Source.ToString());
            attributes.Write(writer, writeSources);
            // Parents are written before marriages, each as an element holding only the family ID.
            foreach (FamilyRelation parentFamily in parents)
            {
                writer.WriteStartElement("parent");
                parentFamily.FamilyId.Write(writer);
                writer.WriteEndElement();
            }
            foreach (FamilyRelation marriageFamily in marriages)
            {
                writer.WriteStartElement("marriage");
                marriageFamily.FamilyId.Write(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public AttributeCollection Attributes
        {
            get { return attributes; }
            set { attributes = value; }
        }

        public RelationCollection Parents
        {
            get { return parents; }
        }

        public RelationCollection Marriages
        {
            get { return marriages; }
            set { marriages = value; }
        }

        /// <summary>
        /// Kept apart from the attributes; neither constructor sets it, so it stays Unknown until
        /// assigned.
        /// </summary>
        public Gender Gender
        {
            get { return gender; }
            set { gender = value; }
        }

        /// <summary>
        /// Returns the ID of the specified (other) person 
        /// in the family specified by the specified ID (this person).
        /// </summary>
        public SourceRecord GetSpouse(FamilyId familyId)
        {
            // Returns Father unless Father equals this person's source, and then Mother. Example:
            // for family (10, 20), person 20 gets 10 and person 10 gets 20, while a person who is
            // neither parent gets Father.
            return (familyId.Father != this.Source) ? familyId.Father : familyId.Mother;
        }

        /// <summary> Returns the name of the person and the person's persistent ID.
        /// </summary>
        public override string ToString()
        {
            return RecordLinkingUtil.GetName(this) + " (" + Source.ToString() + ")";
        }

        public string ToString(bool writeSources, bool prettyPrint)
        {
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(stringWriter);
            // Attribute values use single quotes, and indentation is added only when prettyPrint
            // is set.
            writer.QuoteChar = '\'';
            if (prettyPrint)
            {
                writer.Formatting = Formatting.Indented;
            }
            Write(writer, writeSources);
            return stringWriter.ToString();
        }

        private Gender gender = Gender.Unknown;
        private AttributeCollection attributes = new AttributeCollection();
        /// <summary>
        /// Parents has no setter, so callers change it only through the collection itself.
        /// </summary>
        private RelationCollection parents = new RelationCollection();
        private RelationCollection marriages = new RelationCollection();
    }
}
