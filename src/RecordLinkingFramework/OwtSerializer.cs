/*
 * Turns an OWT walktree reply, plus an optional secondary-sources reply, into a Person. It first
 * builds one lookup table of source records keyed by assertion ID. It then walks the person's
 * child elements: assertions become name, gender, date or place attributes, and relations become
 * parent, spouse and child links. Families are obtained from the consolidation table's GetFamily
 * by FamilyId rather than created here. The spouse or co-parent of a family is found by searching
 * the p elements that follow the person in the same message.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework{
	/// <summary>
	/// A utility class for reading person records from the OWT result
	/// walktree XML format.
	/// </summary>
	public class OwtSerializer
    {
        private ComponentManager componentManager;

		public OwtSerializer(ComponentManager componentManager)
        {
            this.componentManager = componentManager;
        }

        /// <summary> Reads a person from an OWT walktree XML message.
        /// </summary>
        public Person Read(ConsolidationTable consolidationTable, XmlElement walkTreeMessageNode, XmlElement sourcesMessageNode, int dbId)
        {
            // The XPath is absolute from the document root. The first p element is read as the
            // person, and later p siblings are consulted only by AddChild and AddParent.
            XmlElement personNode = (XmlElement)walkTreeMessageNode.SelectSingleNode("/messages/message/p[1]");
            // Built before the child walk because every assertion, and every relation that has an
            // aid, resolves it through this table.
            Hashtable sources = ParseSources(personNode, sourcesMessageNode);
            // The pid is read as an int and paired with the caller's dbId.
            SourceRecord source = new SourceRecord(XmlUtil.GetAttributeInt(personNode, "pid"), dbId);
            Person person = new Person(source);
            // Only a and r children matter; other elements are skipped.
            foreach (XmlElement node in personNode.ChildNodes)
            {
                switch (node.Name)
                {
                    case "a":
                        ParseAssertion(consolidationTable, node, sources, person);
                        break;
                    case "r":
                        ParseRelation(consolidationTable, node, sources, person, personNode);
                        break;
                    default:
                        break;
                }
            }
            return person;
        }

        private void ParseRelation(ConsolidationTable consolidationTable, XmlElement relationNode, Hashtable sourceTable, Person person, XmlElement personNode)
        {
            SourceRecord relatedPersonId = SourceRecord.ReadSourceRecordAttribute(relationNode, "rid", person.Source.DbId);
            string assertionId = XmlUtil.GetAttributeValue(relationNode, "aid", null);
            string relationType = XmlUtil.GetAttributeValue(relationNode, "r");
            UniqueList<SourceRecord> sourceRecords = null;
            // The aid is optional on relations; when present it must be in the table or the
            // relation throws, and when absent null sources are passed on.
            if (assertionId != null)
            {
                sourceRecords = (UniqueList<SourceRecord>)sourceTable[assertionId];
                if (sourceRecords == null)
                {
                    throw new Exception("Unknown assertion ID: " + assertionId);
                }
            }
            // f and m both go to AddParent with the related person placed as father or as mother
            // and the other parent left null; unknown types are ignored.
            switch (relationType)
            {
                case "s":
                    AddSpouse(consolidationTable, relatedPersonId, person, personNode, sourceRecords);
                    break;
                case "c":
                    AddChild(consolidationTable, relatedPersonId, person, personNode, sourceRecords);
                    break;
                case "f":
                    AddParent(consolidationTable, relatedPersonId, null, person, personNode, sourceRecords, sourceTable);
                    break;
                case "m":
                    AddParent(consolidationTable, null, relatedPersonId, person, personNode, sourceRecords, sourceTable);
                    break;
                default:
                    break;
            }
        }

				private void AddSpouse(ConsolidationTable consolidationTable, SourceRecord spouseId, Person person, XmlElement personNode, UniqueList<SourceRecord> sourceRecords)
				{
					// The family comes from the consolidation table by a FamilyId built from this
					// person and the spouse, and the relation's sources are merged into the
					// family's.
					FamilyRelation family = consolidationTable.GetFamily(new FamilyId(componentManager, person, spouseId));
					family.Sources.AddRange(sourceRecords);
					person.Marriages.Add(family);
				}

				private void AddChild(ConsolidationTable consolidationTable, SourceRecord childId, Person person, XmlElement personNode, UniqueList<SourceRecord> sourceRecords)
				{
					// Finds later p siblings that also list this child, and each is taken as the
					// other parent. Example: if person 5 lists child 9 and a later p with pid 6
					// also lists child 9, the child goes into the family of 5 and 6.
					XmlNodeList matchingFamilyNodes = personNode.SelectNodes("following-sibling::p[r[@r='c' and @rid='" + childId.Pid + "']]");
					if (matchingFamilyNodes.Count > 0)
					{
						foreach (XmlElement matchingFamilyNode in matchingFamilyNodes)
						{
							SourceRecord spouseId = SourceRecord.ReadSourceRecordAttribute(matchingFamilyNode, "pid", person.Source.DbId);
							FamilyRelation family = consolidationTable.GetFamily(new FamilyId(componentManager, person, spouseId));
							AddChild(family, childId, sourceRecords);
						}
					}
					else
					{
						// With no co-parent, the child goes into a family of this person with a
						// null spouse, and that family is also added to the person's marriages.
						FamilyRelation family = consolidationTable.GetFamily(new FamilyId(componentManager, person, null));
						person.Marriages.Add(family);
						AddChild(family, childId, sourceRecords);
					}
				}

        private void AddParent(ConsolidationTable consolidationTable, SourceRecord fatherId, SourceRecord motherId, Person person, XmlElement personNode, UniqueList<SourceRecord> sourceRecords, Hashtable sourceTable)
        {
            // Callers pass exactly one of fatherId and motherId as non-null, and that known one
            // decides which side the search fills in.
            bool isFatherId = (fatherId != null);
            bool familyFound = false;
            SourceRecord knownParentId = isFatherId ? fatherId : motherId;
            // Selects the spouse relations of the known parent's own p element, when that element
            // appears later in the message.
            XmlNodeList spouseNodes = personNode.SelectNodes("following-sibling::p[@pid='" + knownParentId.Pid + "']/r[@r='s']");
            if (spouseNodes.Count > 0)
            {
                foreach (XmlElement spouseNode in spouseNodes)
                {
                    SourceRecord spouseId = SourceRecord.ReadSourceRecordAttribute(spouseNode, "rid", person.Source.DbId);
                    if (isFatherId)
                    {
                        motherId = spouseId;
                    }
                    else
                    {
                        fatherId = spouseId;
                    }
                    // A spouse is accepted as the other parent only if this person also names it
                    // with the opposite parent relation. Example: the person lists f rid=10 and m
                    // rid=11, and p pid=10 has s rid=11, so the family (10, 11) is used.
                    XmlNode child = personNode.SelectSingleNode("r[@r='" + (isFatherId ? "m" : "f") + "' and @rid='" + spouseId.Pid + "']");
                    if (child != null)
                    {
                        familyFound = true;
                        // Only the unknown side is overwritten for each spouse, so the known
                        // parent stays fixed across the loop.
                        FamilyRelation family = consolidationTable.GetFamily(new FamilyId(fatherId, motherId));
                        AddChild(family, person.Source, sourceRecords);
                        // Combine spouse's sources with our own.
                        string spouseAssertionId = XmlUtil.GetAttributeValue(spouseNode, "aid", null);
                        if (spouseAssertionId != null)
                        {
                            // The parents' marriage sources join the family's sources.
                            family.Sources.AddRange((UniqueList<SourceRecord>)sourceTable[spouseAssertionId]);
                        }
                        person.Parents.Add(family);
                    }
                }
            }

            // If the family isn't in the in the family table already, create a new family.
            if (!familyFound)
            {
                FamilyId id = isFatherId ? new FamilyId(fatherId, null) : new FamilyId(null, motherId);
                FamilyRelation family = consolidationTable.GetFamily(id);
                AddChild(family, person.Source, sourceRecords);
                person.Parents.Add(family);
            }
        }

        private void AddChild(FamilyRelation family, SourceRecord childId, UniqueList<SourceRecord> sourceRecords)
        {
            // Reuses the child already in the family when FindChild finds it, so its sources grow;
            // the child is passed to Children.Add either way.
            ChildRelation child = family.FindChild(childId);
            if (child == null)
            {
                child = new ChildRelation(childId);
            }
            child.Sources.AddRange(sourceRecords);
            family.Children.Add(child);
        }

        /// <summary> Walks a person XML node in the OWT walktree format and returns a table of
        /// OWT assertions IDs and the record Ids of the assertions themselves.
        /// </summary>
        private Hashtable ParseSources(XmlElement personNode, XmlElement sourcesMessageNode)
        {
            // One table holds two kinds of entries: "sid:dbid" strings mapped to a SourceRecord,
            // and assertion IDs mapped to a UniqueList<SourceRecord>. Callers cast according to
            // the key.
            Hashtable sourceTable = new Hashtable();
            AddSources(sourceTable, personNode.SelectNodes("s"));
            if (sourcesMessageNode != null)
            {
                // The secondary-sources reply is searched for s elements at any depth, and a null
                // reply adds nothing.
                AddSources(sourceTable, sourcesMessageNode.SelectNodes("//s"));
            }
            return sourceTable;
        }

        private void AddSources(Hashtable sourceTable, XmlNodeList sourceNodes)
        {
            foreach (XmlNode sourceNode in sourceNodes)
            {
                string assertionId = XmlUtil.GetAttributeValue(sourceNode, "aid");
                string rid = XmlUtil.GetAttributeValue(sourceNode, "sid");
                string dbid = XmlUtil.GetAttributeValue(sourceNode, "dbid");
                // Example: an s element with aid a1, sid 42 and dbid 7 stores "42:7" as
                // SourceRecord(42, 7) and adds it to the list under a1, so later s elements naming
                // 42:7 reuse the same record.
                string ridDbid = rid + ":" + dbid;
                SourceRecord source = (SourceRecord)sourceTable[ridDbid];
                if (source == null)
                {
                    // The sid must parse as a long and the dbid as an int, or the parse throws.
                    source = new SourceRecord(long.Parse(rid), int.Parse(dbid));
                    sourceTable.Add(ridDbid, source);
                }
                UniqueList<SourceRecord> assertionSources = (UniqueList<SourceRecord>)sourceTable[assertionId];
                if (assertionSources == null)
                {
                    assertionSources = new UniqueList<SourceRecord>();
                    sourceTable.Add(assertionId, assertionSources);
                }
                // Repeated records within one assertion are left to UniqueList.
                assertionSources.Add(source);
            }
        }

        /// <summary>Parses an assertion element and adds the resulting attribute to the person,
        /// or to the marriage family for marriage assertions.
        /// </summary>
        private void ParseAssertion(ConsolidationTable consolidationTable, XmlElement assertionElement, Hashtable sourceTable, Person person)
        {
            string assertionId = XmlUtil.GetAttributeValue(assertionElement, "aid");
            UniqueList<SourceRecord> sourceRecords = (UniqueList<SourceRecord>)sourceTable[assertionId];
            // Checked before the type switch, so even an unrecognised assertion type throws on an
            // unknown aid.
            if (sourceRecords == null)
            {
                throw new Exception("Unknown assertion ID: " + assertionId);
            }
            SourceRecord marriageId = null;
            Attribute attribute = null;
            // Codes outside this switch leave attribute null, and nothing is added.
            switch (XmlUtil.GetAttributeValue(assertionElement, "a"))
            {
                case "n.n":
                    attribute = ParseName(assertionElement, sourceRecords);
                    break;
                case "g.a":
                    attribute = ParseGender(assertionElement, sourceRecords);
                    break;
                case "b.d":
                    attribute = ParseDate(assertionElement, sourceRecords, EventType.Birth);
                    break;
                case "b.w":
                    attribute = ParsePlace(assertionElement, sourceRecords, EventType.Birth);
                    break;
                case "d.d":
                    attribute = ParseDate(assertionElement, sourceRecords, EventType.Death);
                    break;
                case "d.w":
                    attribute = ParsePlace(assertionElement, sourceRecords, EventType.Death);
                    break;
                case "m.d":
                    attribute = ParseDate(assertionElement, sourceRecords, EventType.Marriage);
                    // Marriage dates and places carry a rid naming the spouse, which routes the
                    // attribute to the marriage family instead of the person.
                    marriageId = SourceRecord.ReadSourceRecordAttribute(assertionElement, "rid", person.Source.DbId);
                    break;
                case "m.w":
                    attribute = ParsePlace(assertionElement, sourceRecords, EventType.Marriage);
                    marriageId = SourceRecord.ReadSourceRecordAttribute(assertionElement, "rid", person.Source.DbId);
                    break;
            }
            if (marriageId != null)
            {
                FamilyRelation family = consolidationTable.GetFamily(new FamilyId(componentManager, person, marriageId));
                family.MarriageAttributes.Add(attribute);
								// The family is added to Marriages on every marriage assertion;
								// handling of repeats is left to RelationCollection.
								person.Marriages.Add(family);
            }
            else if (attribute != null)
            {
                person.Attributes.Add(attribute);
            }
        }

        private NameAttribute ParseName(XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords)
        {
            NameAttribute nameAttribute = new NameAttribute();
            nameAttribute.Sources.AddRange(sourceRecords);
            // An np child is required. The given name comes from ng and the surname from ns, and a
            // repeated element overwrites the earlier one.
            XmlNode nameElement = assertionElement["np"];
            foreach (XmlNode node in nameElement.ChildNodes)
            {
                switch (node.Name)
                {
                    case "ng":
                        nameAttribute.GivenName = node.InnerText;
                        break;
                    case "ns":
                        nameAttribute.Surname = node.InnerText;
                        break;
                    default:
                        break;
                }
            }
            return nameAttribute;
        }

        private GenderAttribute ParseGender(XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords)
        {
            GenderAttribute genderAttribute = new GenderAttribute();
            genderAttribute.Sources.AddRange(sourceRecords);
            // A case-insensitive "m" means male; any other text, including empty, gives false.
            genderAttribute.Male = (assertionElement.InnerText.ToLower() == "m");
            return genderAttribute;
        }

        private EventDate ParseDate(XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords, EventType type)
        {
            // Parts with no child in dd stay 0. Example: a dd holding only dy 1850 gives
            // NormalizedDate(1850, 0, 0). Non-numeric text makes int.Parse throw.
            int year = 0;
            int month = 0;
            int day = 0;
            XmlNode dateElement = assertionElement["dd"];
            foreach (XmlNode node in dateElement.ChildNodes)
            {
                switch (node.Name)
                {
                    case "dy":
                        year = int.Parse(node.InnerText);
                        break;
                    case "dm":
                        month = int.Parse(node.InnerText);
                        break;
                    case "da":
                        day = int.Parse(node.InnerText);
                        break;
                    default:
                        break;
                }
            }
            EventDate date = new EventDate(type, new NormalizedDate(year, month, day));
            date.Sources.AddRange(sourceRecords);
            return date;
        }

        private EventPlace ParsePlace(XmlElement assertionElement, UniqueList<SourceRecord> sourceRecords, EventType type)
        {
            StringBuilder buffer = new StringBuilder();
            XmlNode placeElement = assertionElement["wp"];
            // Parts are joined in the order ws, wy, wa, wc. Example: ws "X" and wc "Y" alone give
            // "X,Y".
            AddPlacePart(buffer, placeElement, "ws");
            AddPlacePart(buffer, placeElement, "wy");
            AddPlacePart(buffer, placeElement, "wa");
            AddPlacePart(buffer, placeElement, "wc");
            EventPlace place = new EventPlace(componentManager, type, buffer.ToString());
            place.Sources.AddRange(sourceRecords);
            return place;
        }

        private void AddPlacePart(StringBuilder buffer, XmlNode placeElement, string name)
        {
            // A missing part adds neither text nor a comma, but the wp element itself must exist.
            XmlNode child = placeElement[name];
            if (child != null)
            {
                if (buffer.Length > 0)
                {
                    buffer.Append(',');
                }
                buffer.Append(child.InnerText);
            }
        }
    }
}
