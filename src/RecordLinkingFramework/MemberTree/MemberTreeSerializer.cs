/*
 * Builds a Person from a tree-walk message whose first p element is the person. Its a children are
 * assertions turned into name, gender and event attributes. Its r children are relations turned
 * into spouse, child and parent families fetched from the shared ConsolidationTable. Citations
 * from a second message are grouped by assertion id once per Read and attached as sources to each
 * attribute. The later p elements describe relatives and are queried by XPath to pair a parent or
 * child with the right other spouse. All related records get the MT database id and the person's
 * group id.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using SharedUtility;

namespace RecordLinkingFramework
{
    /// <summary>
    /// MemberTree information such as relationships with middle(g) and last name(s), given(s), birth date and location, etc.
    /// </summary>
    public class MemberTreeSerializer
    {
        /// <summary>
        /// Passed into EventDate, EventPlace and FamilyId constructors.
        /// </summary>
        private ComponentManager componentManager;

        public MemberTreeSerializer(ComponentManager componentManager)
        {
            this.componentManager = componentManager;
        }

        /// <summary>
        /// The p[1] path is absolute, so only the first p of the message is the person; without it
        /// an empty Person for source is returned. Assertions and relations are handled in document
        /// order, and other child names are ignored.
        /// </summary>
        public Person Read(ConsolidationTable consolidationTable, SourceRecord source, XmlElement walkTreeMessageNode, XmlElement sourcesMessageNode)
        {
            Person person = new Person(source);

            XmlElement personElement = (XmlElement)walkTreeMessageNode.SelectSingleNode("/messages/message/p[1]");
            if (personElement != null)
            {
                Dictionary<int, UniqueList<SourceRecord>> sourceTable = ParseSources(sourcesMessageNode);

                foreach (XmlElement subElement in personElement.ChildNodes)
                {
                    switch (subElement.Name)
                    {
                        case "a":
                            ParseAssertion(consolidationTable, source.GroupId, subElement, sourceTable, person, personElement);
                            break;
                        case "r":
                            ParseRelation(consolidationTable, source.GroupId, subElement, sourceTable, person, personElement);
                            break;
                    }
                }
            }

            return person;
        }

        private void ParseRelation(ConsolidationTable consolidationTable, int groupId, XmlElement relationElement, Dictionary<int, UniqueList<SourceRecord>> sourceTable, Person person, XmlElement personElement)
        {
            // The rid attribute is the relative's id. The role code says what the relative is to
            // the person, and role 3 or any unlisted code adds nothing.
            SourceRecord relationRecord = new SourceRecord(XmlUtil.GetAttributeLong(relationElement, "rid"), SourceRecord.MT_DBID, groupId);

            int role = XmlUtil.GetAttributeInt(relationElement, "role");
            switch (role)
            {
                case 4: // husband
                    // The relative is the husband, so it takes the husband slot and the person the
                    // wife slot of the family key; role 8 swaps them.
                    AddSpouse(consolidationTable, relationRecord, person.Source, person, personElement);
                    break;
                case 8: // wife
                    AddSpouse(consolidationTable, person.Source, relationRecord, person, personElement);
                    break;
                case 16: // child
                    AddChild(consolidationTable, groupId, relationRecord, person, personElement);
                    break;
                case 1: // father
                    AddParent(consolidationTable, groupId, relationRecord, null, person, personElement);
                    break;
                case 2: // mother
                    AddParent(consolidationTable, groupId, null, relationRecord, person, personElement);
                    break;
                case 3: // other
                    //  skip
                    break;
            }
        }

        /// <summary>
        /// The spouses arrive already ordered husband then wife, and the family for that pair is
        /// added to the person's marriages.
        /// </summary>
        private void AddSpouse(ConsolidationTable consolidationTable, SourceRecord husbandId, SourceRecord wifeId, Person person, XmlElement personElement)
        {
            FamilyId spouseFamilyId = new FamilyId(husbandId, wifeId);
            FamilyRelation spouseFamilyRelation = consolidationTable.GetFamily(spouseFamilyId);
            person.Marriages.Add(spouseFamilyRelation);
        }

        private void AddWife(ConsolidationTable consolidationTable, SourceRecord spouseId, Person person, XmlElement personElement)
        {
            FamilyId spouseFamilyId = new FamilyId(person.Source, spouseId);
            FamilyRelation spouseFamilyRelation = consolidationTable.GetFamily(spouseFamilyId);
            person.Marriages.Add(spouseFamilyRelation);
        }

        private void AddChild(ConsolidationTable consolidationTable, int groupId, SourceRecord childId, Person person, XmlElement personElement)
        {
            // Finds later p elements that also list this child with role 16, and takes each one's
            // pid as a co-parent. Example: if the p with pid 20 lists child 30, the child joins
            // the family of the person and 20. With no co-parent found, the child joins a family
            // of the person and a null spouse, which is also recorded as a marriage.
            XmlNodeList otherWifeGroups = personElement.SelectNodes("following-sibling::p[r[@role='16' and @rid='" + childId.Pid.ToString() + "']]");
            if (otherWifeGroups.Count > 0)
            {
                foreach (XmlElement otherWifeGroup in otherWifeGroups)
                {
                    SourceRecord otherWifeId = new SourceRecord(XmlUtil.GetAttributeLong(otherWifeGroup, "pid"), SourceRecord.MT_DBID, groupId);
                    FamilyId parentFamilyId = new FamilyId(componentManager, person, otherWifeId);
                    FamilyRelation parentFamilyRelation = consolidationTable.GetFamily(parentFamilyId);

                    AddChild(parentFamilyRelation, childId);
                }
            }
            else
            {
                FamilyId parentFamilyId = new FamilyId(componentManager, person, null);
                FamilyRelation parentFamilyRelation = consolidationTable.GetFamily(parentFamilyId);
                person.Marriages.Add(parentFamilyRelation);

                AddChild(parentFamilyRelation, childId);
            }
        }

        /// <summary>
        /// Reads the parent's own p element for spouses (role 8 wives of a father, role 4 husbands
        /// of a mother). Only those the person also lists as mother (2) or father (1) are kept.
        /// Example: father 10 whose p lists wife 20, with a person listing mother 20, gives family
        /// (10, 20). With no match, a single-parent family is used. The person is added as child
        /// and the family to Parents.
        /// </summary>
        private void AddParent(ConsolidationTable consolidationTable, int groupId, SourceRecord fatherId, SourceRecord motherId, Person person, XmlElement personElement)
        {
            bool isFather = fatherId != null;
            bool addedParent = false;
            SourceRecord parentId = (isFather ? fatherId : motherId);

            string xpath = "following-sibling::p[@pid='" + parentId.Pid.ToString() + "']/r[@role='" + (isFather ? "8" : "4") + "']";
            XmlNodeList otherSpouseGroups = personElement.SelectNodes(xpath);
            if (otherSpouseGroups.Count > 0)
            {
                foreach (XmlElement otherSpouseGroup in otherSpouseGroups)
                {
                    SourceRecord otherSpouseId = new SourceRecord(XmlUtil.GetAttributeLong(otherSpouseGroup, "rid"), SourceRecord.MT_DBID, groupId);
                    // The other side is reassigned on each pass, so every matching spouse yields
                    // its own family.
                    if (isFather)
                    {
                        motherId = otherSpouseId;
                    }
                    else
                    {
                        fatherId = otherSpouseId;
                    }

                    xpath = "r[@role='" + (isFather ? "2" : "1") + "' and @rid='" + otherSpouseId.Pid.ToString() + "']";
                    XmlNode spouseNode = personElement.SelectSingleNode(xpath);
                    if (spouseNode != null)
                    {
                        addedParent = true;
                        FamilyId parentFamilyId = new FamilyId(fatherId, motherId);
                        FamilyRelation parentFamilyRelation = consolidationTable.GetFamily(parentFamilyId);
                        AddChild(parentFamilyRelation, person.Source);

                        person.Parents.Add(parentFamilyRelation);
                    }
                }
            }

            if (!addedParent)
            {
                FamilyId parentFamilyId = (isFather ? new FamilyId(fatherId, null) : new FamilyId(null, motherId));
                FamilyRelation parentFamilyRelation = consolidationTable.GetFamily(parentFamilyId);
                AddChild(parentFamilyRelation, person.Source);

                person.Parents.Add(parentFamilyRelation);
            }
        }

        /// <summary>
        /// An existing entry for the same record is reused, so a child reached through several
        /// relatives appears once per family.
        /// </summary>
        private ChildRelation AddChild(FamilyRelation family, SourceRecord childId)
        {  
            ChildRelation childRelation = family.FindChild(childId);
            if (childRelation == null)
            {
                childRelation = new ChildRelation(childId);
                family.Children.Add(childRelation);
            }
            return childRelation;
        }

        /// <summary>
        /// Citations are looked up by the aid attribute. An assertion without citations gets null
        /// sourceRecords, which is passed on unchanged. Tokens other than the six handled here are
        /// ignored.
        /// </summary>
        private void ParseAssertion(ConsolidationTable consolidationTable, int groupId, XmlElement assertionElement, Dictionary<int, UniqueList<SourceRecord>> sourceTable, Person person, XmlElement personElement)
        {
            int assertionID = XmlUtil.GetAttributeInt(assertionElement, "aid");
            UniqueList<SourceRecord> sourceRecords;
            sourceTable.TryGetValue(assertionID, out sourceRecords);

            string assertionToken = XmlUtil.GetAttributeValue(assertionElement, "token");
            switch (assertionToken)
            {
                case "name":
                    ParseName(assertionElement, sourceRecords, person);
                    break;
                case "gender":
                    ParseGender(assertionElement, sourceRecords, person);
                    break;
                case "birth":
                    ParseBirth(assertionElement, sourceRecords, person);
                    break;
                case "marriage":
                    ParseMarriage(consolidationTable, groupId, assertionElement, sourceRecords, person, personElement);
                    break;
                case "death":
                    ParseDeath(assertionElement, sourceRecords, person);
                    break;
                case "residence":
                    ParseResidence(assertionElement, sourceRecords, person);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads the gname and sname children of the name element, with later ones overwriting
        /// earlier ones. The attribute is added whenever a name element exists, even if both parts
        /// stay null.
        /// </summary>
        private void ParseName(XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords, Person person)
        {
            NameAttribute name = new NameAttribute();
            name.Sources.AddRange(sourceRecords);

            XmlNode nameNode = assertionElement["name"];
            if (nameNode != null)
            {
                foreach (XmlNode nameChildNode in nameNode.ChildNodes)
                {
                    switch (nameChildNode.Name)
                    {
                        case "gname":
                            name.GivenName = nameChildNode.InnerText;
                            break;
                        case "sname":
                            name.Surname = nameChildNode.InnerText;
                            break;
                    }
                }
                AddAttribute(assertionElement, person.Attributes, name, person);
            }
        }

        /// <summary>
        /// Empty text or a leading ? adds nothing; otherwise a leading m after lowercasing is male
        /// and anything else female.
        /// </summary>
        private void ParseGender(XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords, Person person)
        {
            string genderValue = assertionElement.InnerText.ToLower();
            if (genderValue.Length > 0 && genderValue[0] != '?')
            {
                GenderAttribute gender = new GenderAttribute();
                gender.Sources.AddRange(sourceRecords);
                gender.Male = (genderValue[0] == 'm');

                AddAttribute(assertionElement, person.Attributes, gender, person);
            }
        }

        /// <summary>
        /// Birth, death and residence make the same pair of calls, differing only in event type.
        /// Each may add a date, a place, both or neither.
        /// </summary>
        private void ParseBirth(XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords, Person person)
        {
            ParseDate(assertionElement, sourceRecords, person.Attributes, EventType.Birth, person);
            ParsePlace(assertionElement, sourceRecords, person.Attributes, EventType.Birth, person);
        }

        /// <summary>
        /// Needs a rid child naming the spouse and a matching r relation on the person that gives
        /// the spouse's role; without either, nothing is recorded. Role 8 (wife) makes the person
        /// the husband in the family key, and any other role puts the spouse first. Date and place
        /// go to the family's MarriageAttributes, not the person's.
        /// </summary>
        private void ParseMarriage(ConsolidationTable consolidationTable, int groupId, XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords, Person person, XmlElement personElement)
        {
            XmlNode spouseIdNode = assertionElement["rid"];
            if (spouseIdNode != null)
            {
                string spouseIdValue = XmlUtil.GetNodeValue(spouseIdNode);
                SourceRecord spouseId = new SourceRecord(long.Parse(spouseIdValue), SourceRecord.MT_DBID, groupId);

                XmlNode roleNode = personElement.SelectSingleNode("r[@rid='" + spouseIdValue + "']/@role");
                if (roleNode != null)
                {
                    int spouseRole = int.Parse(roleNode.Value);
                    FamilyId spouseFamilyId;
                    if (spouseRole == 8)
                    {
                        spouseFamilyId = new FamilyId(person.Source, spouseId);
                    }
                    else
                    {
                        spouseFamilyId = new FamilyId(spouseId, person.Source);
                    }
                    FamilyRelation spouseFamilyRelation = consolidationTable.GetFamily(spouseFamilyId);

                    ParseDate(assertionElement, sourceRecords, spouseFamilyRelation.MarriageAttributes, EventType.Marriage, person);
                    ParsePlace(assertionElement, sourceRecords, spouseFamilyRelation.MarriageAttributes, EventType.Marriage, person);
                }
            }
        }

        private void ParseDeath(XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords, Person person)
        {
            ParseDate(assertionElement, sourceRecords, person.Attributes, EventType.Death, person);
            ParsePlace(assertionElement, sourceRecords, person.Attributes, EventType.Death, person);
        }

        private void ParseResidence(XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords, Person person)
        {
            ParseDate(assertionElement, sourceRecords, person.Attributes, EventType.Residence, person);
            ParsePlace(assertionElement, sourceRecords, person.Attributes, EventType.Residence, person);
        }

        /// <summary>
        /// Only a null value skips the date. An empty string still creates an EventDate, whereas
        /// ParsePlace also requires non-empty text.
        /// </summary>
        private void ParseDate(XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords, AttributeCollection attributes, EventType eventType, Person person)
        {
            string dateValue = XmlUtil.GetNodeValue(assertionElement["date"], null);
            if (dateValue != null)
            {
                EventDate eventDate = new EventDate(componentManager, eventType, dateValue);
                eventDate.Sources.AddRange(sourceRecords);
                AddAttribute(assertionElement, attributes, eventDate, person);
            }
        }

        private void ParsePlace(XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords, AttributeCollection attributes, EventType eventType, Person person)
        {
            string placeValue = XmlUtil.GetNodeValue(assertionElement["place"], null);
            if (placeValue != null && placeValue.Length > 0)
            {
                EventPlace eventPlace = new EventPlace(componentManager, eventType, placeValue);
                eventPlace.Sources.AddRange(sourceRecords);
                AddAttribute(assertionElement, attributes, eventPlace, person);
            }
        }

        /// <summary>
        /// Always adds attribute to attributes. It also cites the person's own record as a source
        /// when the assertion has a pts timestamp whose ticks differ from the two listed values;
        /// without pts the own source is not added. DateTime.Parse throws FormatException on
        /// malformed text.
        /// </summary>
        private void AddAttribute(XmlElement assertionElement, AttributeCollection attributes, Attribute attribute, Person person)
        {
            string ptsValue = XmlUtil.GetAttributeValue(assertionElement, "pts", null);
            if (ptsValue != null)
            {
                DateTime assertionCreationTime = DateTime.Parse(ptsValue);

                long assertionCreationTicks = assertionCreationTime.Ticks;

                // hack for certain automatically generated assertions.
                if (619147584000000000 != assertionCreationTicks &&
                    630822816000000000 != assertionCreationTicks)
                {
                    attribute.Sources.Add(person.Source);
                }
            }

            attributes.Add(attribute);
        }

        /// <summary>
        /// Groups citation sources by assertion id from an absolute citation path, and skips
        /// citations whose aid reads as 0. Returns an empty table when sourcesMessageNode is null.
        /// </summary>
        private Dictionary<int, UniqueList<SourceRecord>> ParseSources(XmlElement sourcesMessageNode)
        {
            Dictionary<int, UniqueList<SourceRecord>> sourceTable = new Dictionary<int, UniqueList<SourceRecord>>();

            if (sourcesMessageNode != null)
            {
                XmlNodeList citationElements = sourcesMessageNode.SelectNodes("/messages/message/citation");
                foreach (XmlNode citationElement in citationElements)
                {
                    int assertionIndex = XmlUtil.GetNodeInt(citationElement["aid"], 0);
                    if (assertionIndex != 0)
                    {
                        SourceRecord source;
                        int dbId = XmlUtil.GetNodeInt(citationElement["dbid"], 0);
                        long pid = XmlUtil.GetNodeLong(citationElement["recid"], 0);

                        // Both values must be non-zero to name an external record. For example,
                        // dbid 5 with recid 0 falls back to the cid under the MT database.
                        if (dbId != 0 && pid != 0)
                        {
                            source = new SourceRecord(pid, dbId);
                        }
                        else
                        {
                            long cid = XmlUtil.GetNodeLong(citationElement["cid"]);
                            source = new SourceRecord(cid, SourceRecord.MT_DBID);
                        }
                        UniqueList<SourceRecord> sourceRecordsList;
                        if (!sourceTable.TryGetValue(assertionIndex, out sourceRecordsList))
                        {
                            sourceRecordsList = new UniqueList<SourceRecord>();
                            sourceTable.Add(assertionIndex, sourceRecordsList);
                        }
                        sourceRecordsList.Add(source);
                    }
                }
            }

            return sourceTable;
        }
    }
}
