/*
 * Turns an XML record of f field elements into a Person, with name, gender, event date and place
 * attributes plus parent, spouse and child family links. Each f element's hexadecimal id packs a
 * type, relation, event and component into bit ranges. The static decoders at the end unpack
 * these, and every parse method consults them. ReadFromPersonElement splits the top-level fields
 * into the person's own aggregate and a table of related people keyed by id. ParsePerson then runs
 * before ParseRelations, so the marriage attributes it collects are filled when they are attached
 * to spouse families. Dates and places pass through componentManager's Normalizer.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using SharedUtility;

namespace RecordLinkingFramework
{
    /// <summary>
    /// Gravity information such as relationships with middle(g) and last name(s), given(s), birth date and location, etc.
    /// </summary>
    public class GravitySerializer
    {
        /// <summary>
        /// Compared by exact value in GetRelationId as an alternative id field. It has bit 30 set,
        /// so IsComponentized returns false for it and the top-level field loops skip it.
        /// </summary>
        public const uint PersistentId = 0xC0000000;

        #region enums

        /// <summary>
        /// Type held in bits 24 to 26 of a field id. Those three bits can also yield 5 to 7, which
        /// match no member here and fall through every switch on the type.
        /// </summary>
        public enum GravityFieldType : int
        {
            name = 0,
            date = 1,
            place = 2,
            info = 3,
            aggregate = 4
        }

        /// <summary>
        /// Low-four-bit component values for aggregate fields; ReadFromPersonElement treats an
        /// aggregate as a person only when its component is person.
        /// </summary>
        public enum GravityFieldAggregateComponent : int
        {
            none = 0,
            person = 1
        }

        public enum GravityFieldNameComponent : int
        {
            none = 0,
            prefix = 1,
            given = 2,
            surname = 3,
            suffix = 4,
            middle = 5
        }

        public enum GravityFieldDateComponent : int
        {
            none = 0,
            year = 1,
            month = 2,
            day = 3
        }

        /// <summary>
        /// ParsePlace reads only country, state, county and city, so fields with any other
        /// component are dropped.
        /// </summary>
        public enum GravityFieldPlaceComponent : int
        {
            none = 0,
            country = 1,
            state = 2,
            county = 3,
            city = 4,
            township = 5,
            zip = 6,
            countryRegion = 7,
            stateRegion = 8,
            countyRegion = 9,
            continent = 10,
            street = 11,
        }

        public enum GravityFieldInfoComponent : int
        {
            none = 0,
            age = 1,
            race = 2,
            gender = 3,
            pid = 4,
            maritalStatus = 5,
            relationToHead = 6,
        }

        /// <summary>
        /// Event held in bits 4 to 13 of a field id. GetEvent clamps larger values to invalid, and
        /// none means the field is not an event.
        /// </summary>
        public enum GravityFieldEvent : int
        {
            none = 0,
            birth = 1,
            marriage = 2,
            death = 3,
            residence = 4,
            burial = 5,
            divorce = 6,
            invalid = 7,
        }

        /// <summary>
        /// Relation held in bits 14 to 23, clamped by GetRelation. Only self fields feed the
        /// person's own attributes. The relation pass maps only father, mother, spouse, child and
        /// sibling, and ignores wife, husband, parent and the rest.
        /// </summary>
        public enum GravityFieldRelation : int
        {
            none = 0,
            self = 1,
            mother = 2,
            father = 3,
            sibling = 4,
            child = 5,
            spouse = 6,
            wife = 7,
            husband = 8,
            parent = 9,
            invalid = 10
        }

        #endregion

        /// <summary>
        /// Provides the Normalizer for dates and places and is passed into FamilyId when a family
        /// is keyed on the person.
        /// </summary>
        private ComponentManager componentManager;

        public GravitySerializer(ComponentManager componentManager)
        {
            this.componentManager = componentManager;
        }


        /// <summary>
        /// The XPath is absolute, so it is resolved from the owning document's root rather than
        /// from docStoreMessageElement itself. With no d element the result is a Person holding
        /// only its source.
        /// </summary>
        public Person Read(SourceRecord source, ConsolidationTable consolidationTable, XmlElement docStoreMessageElement)
        {
            XmlElement personElement = (XmlElement)docStoreMessageElement.SelectSingleNode("/package/response/d");

            return ReadFromPersonElement(source, consolidationTable, personElement);
        }

        /// <summary>
        /// Always returns a new Person for source; a null documentElement yields one with no
        /// attributes or relations.
        /// </summary>
        public Person ReadFromPersonElement(SourceRecord source, ConsolidationTable consolidationTable, XmlElement documentElement)
        {
            Person person = new Person(source);

            if (documentElement != null)
            {
                // For the MT database the group id is read from a fixed field anywhere in the
                // document and stored on source. A missing node or non-integer text throws.
                if (source.DbId == SourceRecord.MT_DBID)
                {
                    XmlNode groupIdNode = documentElement.SelectSingleNode("//f[@id='F00039D1']/r");
                    source.GroupId = int.Parse(groupIdNode.InnerText);
                    source.Pid = (int)source.Pid;
                }

                XmlElement personElement = null;
                // Maps each related person's id to the relation; a later field with the same id
                // overwrites the earlier relation.
                Dictionary<long, GravityFieldRelation> relationTable = new Dictionary<long, GravityFieldRelation>();

                // Only direct f children are scanned, so people nested deeper are not picked up as
                // relations.
                foreach (XmlElement fieldElement in documentElement.SelectNodes("f"))
                {
                    uint fieldId = SharedUtility.XmlUtil.GetAttributeHexUint(fieldElement, "id", 0);
                    if (IsComponentized(fieldId))
                    {
                        GravityFieldType fieldType = GetType(fieldId);
                        GravityFieldRelation relation = GetRelation(fieldId);
                        // Only aggregate fields whose component is person describe people. The
                        // self one becomes the element to parse, and every other one contributes
                        // an entry to relationTable.
                        if (fieldType == GravityFieldType.aggregate && GetComponent(fieldId) == (uint)GravityFieldAggregateComponent.person)
                        {
                            if (relation == GravityFieldRelation.self)
                            {
                                personElement = fieldElement;
                                continue;
                            }

                            // A related person without a usable id (0) is dropped, since the id
                            // becomes their SourceRecord key.
                            long personPid = GetRelationId(fieldElement);
                            if (personPid != 0)
                            {
                                relationTable[personPid] = relation;
                            }
                        }
                    }
                }

                // Without a self aggregate, the whole document is treated as the person's own
                // fields.
                if (personElement == null)
                {
                    personElement = documentElement;
                }

                // start AttributeHierarchy for for this person with their attributes
                AttributeCollection marriageAttributes = new AttributeCollection();
                // Must precede ParseRelations: the person's marriage date and place fields land in
                // marriageAttributes, which ParseRelations then adds to each spouse family.
                ParsePerson(person, personElement, marriageAttributes);

                // add any additional relationships that appear in the person element
                if (relationTable.Count > 0)
                {
                    ParseRelations(consolidationTable, person.Source.DbId, person, relationTable, marriageAttributes);
                }
            }

            return person;
        }

        /// <summary>
        /// Works in two passes. The first sorts relationTable entries into capped lists (three
        /// fathers, three mothers, six marriages, sixteen children, sixteen siblings) in dictionary
        /// enumeration order, so entries past a cap are dropped. The second attaches children to
        /// spouse families and the person plus siblings to parent families. Every SourceRecord
        /// built here uses the person's dbId.
        /// </summary>
        private void ParseRelations(ConsolidationTable consolidationTable, int dbId, Person person, Dictionary<long, GravityFieldRelation> relationTable, AttributeCollection marriageAttributes)
        {
            // collect lists of parents, children, siblings, spouses
            List<SourceRecord> fathersIds = new List<SourceRecord>();
            List<SourceRecord> mothersIds = new List<SourceRecord>();
            List<ChildRelation> childrenIds = new List<ChildRelation>();
            List<ChildRelation> siblingsIds = new List<ChildRelation>();

            foreach (KeyValuePair<long, GravityFieldRelation> relationPair in relationTable)
            {
                switch (relationPair.Value)
                {
                    case GravityFieldRelation.father:
                        if (fathersIds.Count < 3)
                        {
                            fathersIds.Add(new SourceRecord(relationPair.Key, dbId));
                        }
                        break;
                    case GravityFieldRelation.mother:
                        if (mothersIds.Count < 3)
                        {
                            mothersIds.Add(new SourceRecord(relationPair.Key, dbId));
                        }
                        break;
                    case GravityFieldRelation.spouse:
                        FamilyId spouseFamilyId = new FamilyId(componentManager, person, new SourceRecord(relationPair.Key, dbId));
                        FamilyRelation spouseFamilyRelation = consolidationTable.GetFamily(spouseFamilyId);
                        // The cap counts marriages already on the person, so at most six spouse
                        // families are linked, each receiving the person's marriage attributes.
                        if (person.Marriages.Count < 6)
                        {
                            spouseFamilyRelation.MarriageAttributes.Add(marriageAttributes);
                            person.Marriages.Add(spouseFamilyRelation);
                        }
                        break;
                    case GravityFieldRelation.child:
                        if (childrenIds.Count < 16)
                        {
                            ChildRelation childRelation = new ChildRelation(new SourceRecord(relationPair.Key, dbId));
                            childrenIds.Add(childRelation);
                        }
                        break;
                    case GravityFieldRelation.sibling:
                        if (siblingsIds.Count < 16)
                        {
                            ChildRelation siblingRelation = new ChildRelation(new SourceRecord(relationPair.Key, dbId));
                            siblingsIds.Add(siblingRelation);
                        }
                        break;
                }
            }

            // create a marriage if none exists but there are children
            if (person.Marriages.Count == 0 && childrenIds.Count > 0)
            {
                // A family keyed on the person with a null spouse gives the children somewhere to
                // attach when no spouse is known.
                FamilyId spouseFamilyId = new FamilyId(componentManager, person, null);
                FamilyRelation spouseFamilyRelation = consolidationTable.GetFamily(spouseFamilyId);
                spouseFamilyRelation.MarriageAttributes.Add(marriageAttributes);
                person.Marriages.Add(spouseFamilyRelation);
            }

            // add children to all spouses
            foreach (FamilyRelation family in person.Marriages)
            {
                foreach (ChildRelation child in childrenIds)
                {
                    family.Children.Add(child);
                }
            }


            // add children to person's parent-marriages
            if (fathersIds.Count > 0)
            {
                foreach (SourceRecord fatherId in fathersIds)
                {
                    if (mothersIds.Count > 0)
                    {
                        foreach (SourceRecord motherId in mothersIds)
                        {
                            AddParent(consolidationTable, person, fatherId, motherId, siblingsIds);
                        }
                    }
                    else
                    {
                        AddParent(consolidationTable, person, fatherId, null, siblingsIds);
                    }
                }
            }
            else if (mothersIds.Count > 0)
            {
                foreach (SourceRecord motherId in mothersIds)
                {
                    AddParent(consolidationTable, person, null, motherId, siblingsIds);
                }
            }
        }

        private void AddParent(ConsolidationTable consolidationTable, Person person, SourceRecord fatherId, SourceRecord motherId, List<ChildRelation> siblings)
        {
            // FamilyId takes father then mother, either of which may be null. The person and every
            // sibling are appended to the family GetFamily supplies for that pair, and the family
            // is recorded as one of the person's parents.
            FamilyId parentFamilyId = new FamilyId(fatherId, motherId);
            FamilyRelation parentFamilyRelation = consolidationTable.GetFamily(parentFamilyId);
            parentFamilyRelation.Children.Add(new ChildRelation(person.Source));
            foreach (ChildRelation sibling in siblings)
            {
                parentFamilyRelation.Children.Add(sibling);
            }
            person.Parents.Add(parentFamilyRelation);
        }

        /// <summary>
        /// Scans all descendant fields, not just direct children, for an info field with component
        /// pid or a field equal to PersistentId. The first such field with a type 1 r child gives
        /// the id, and long.Parse throws on non-numeric text. Returns 0 when nothing matches, which
        /// the caller treats as no id.
        /// </summary>
        private long GetRelationId(XmlElement personElement)
        {
            XmlNodeList idElements = personElement.SelectNodes("descendant::f");
            foreach (XmlElement fieldElement in idElements)
            {
                uint fieldId = SharedUtility.XmlUtil.GetAttributeHexUint(fieldElement, "id", 0);
                GravityFieldType type = GetType(fieldId);
                if ((type == GravityFieldType.info && GetComponent(fieldId) == (uint)GravityFieldInfoComponent.pid) || fieldId == PersistentId)
                {
                    XmlElement element = (XmlElement)fieldElement.SelectSingleNode("r[@type = '1']");
                    if (element != null)
                    {
                        return long.Parse(SharedUtility.XmlUtil.GetNodeText(element));
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Treats the person element as an aggregate, so its nested fields are walked recursively.
        /// </summary>
        private void ParsePerson(Person person, XmlElement personElement, AttributeCollection marriageAttributes)
        {
            ParseAggregateField(person, personElement, marriageAttributes);
        }

        /// <summary>
        /// Walks the direct f children. Non-componentized and non-self fields are skipped, and
        /// non-event aggregates recurse. Non-event name and info fields fill the person's
        /// attributes, and event fields become dates and places.
        /// </summary>
        private void ParseAggregateField(Person person, XmlElement aggregateFieldElement, AttributeCollection marriageAttributes)
        {
            foreach (XmlElement fieldElement in aggregateFieldElement.SelectNodes("f"))
            {
                uint fieldId = SharedUtility.XmlUtil.GetAttributeHexUint(fieldElement, "id", 0);

                if (IsComponentized(fieldId))
                {
                    GravityFieldType type = GetType(fieldId);
                    GravityFieldRelation relation = GetRelation(fieldId);
                    GravityFieldEvent eventID = GetEvent(fieldId);

                    if (relation != GravityFieldRelation.self)
                        continue;

                    // Without an event, date and place fields have no case here and are ignored.
                    if (eventID == GravityFieldEvent.none)
                    {
                        switch (type)
                        {
                            case GravityFieldType.aggregate:
                                ParseAggregateField(person, fieldElement, marriageAttributes);
                                break;
                            case GravityFieldType.name:
                                ParseNameField(fieldElement, person.Attributes);
                                break;
                            case GravityFieldType.info:
                                ParseInfoField(fieldElement, person.Attributes);
                                break;
                        }
                    }
                    else
                    {
                        // Burial is folded into Death, and marriage goes to marriageAttributes
                        // instead of the person. Divorce, invalid and other events are skipped;
                        // the continue statements bypass the call after the switch.
                        EventType eventType;
                        switch (eventID)
                        {
                            case GravityFieldEvent.birth: eventType = EventType.Birth; break;
                            case GravityFieldEvent.death: eventType = EventType.Death; break;
                            case GravityFieldEvent.burial: eventType = EventType.Death; break;
                            case GravityFieldEvent.residence: eventType = EventType.Residence; break;
                            case GravityFieldEvent.marriage:

                                ParseEventField(fieldElement, type, EventType.Marriage, marriageAttributes);
                                continue;
                            default:
                                continue;
                        }
                        ParseEventField(fieldElement, type, eventType, person.Attributes);
                    }

                }
            }
        }

        /// <summary>
        /// Builds one NameAttribute from component fields, falling back to the element's own text
        /// form. Example: a given field John, no surname field and text John Smith give surname
        /// Smith with John kept. A name with neither part set is not added, and a null attributes
        /// collection discards it.
        /// </summary>
        private void ParseNameField(XmlElement nameElement, AttributeCollection attributes)
        {
            NameAttribute name = new NameAttribute();

            foreach (XmlElement fieldElement in nameElement.SelectNodes("f"))
            {
                uint fieldId = SharedUtility.XmlUtil.GetAttributeHexUint(fieldElement, "id", 0);
                GravityFieldType type = GetType(fieldId);
                // Fields of other types are skipped. A repeated component overwrites the earlier
                // value, while a component without a type 1 form leaves the previous value intact.
                if (type == GravityFieldType.name)
                {
                    uint component = GetComponent(fieldId);
                    switch (component)
                    {
                        case (uint)GravityFieldNameComponent.given:
                            string given = GetForm(fieldElement, 1, null);
                            if (given != null)
                            {
                                name.GivenName = given;
                            }
                            break;
                        case (uint)GravityFieldNameComponent.surname:
                            string surname = GetForm(fieldElement, 1, null);
                            if (surname != null)
                            {
                                name.Surname = surname;
                            }
                            break;
                    }
                }
            }

            // The free-text form is read only when a part is still missing, so component fields
            // take precedence.
            if (name.GivenName == null || name.Surname == null)
            {
                string textForm = GetForm(nameElement, 1, null);
                if (textForm != null)
                {
                    // parse it
                    ParseName(textForm, name);
                }
            }

            if (name.GivenName != null || name.Surname != null)
            {
                if (attributes != null)
                {
                    attributes.Add(name);
                }
            }
        }

        /// <summary>
        /// Fills only missing parts from text split on spaces. John Henry Smith with both parts
        /// null gives surname Smith and given John Henry. A single token Smith with no surname sets
        /// the surname to the whole text. With surname Smith known, John Smith gives given John.
        /// Text not ending in the known surname becomes the given name whole.
        /// </summary>
        private void ParseName(string textForm, NameAttribute name)
        {
            string[] tokens = textForm.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length > 1 && name.Surname == null)
            {
                name.Surname = tokens[tokens.Length - 1];
                if (name.GivenName == null)
                {
                    int surnameLength = (name.Surname != null ? name.Surname.Length : 0);
                    name.GivenName = textForm.Substring(0, textForm.Length - surnameLength).Trim();
                }
            }
            else if (name.Surname == null)
            {
                name.Surname = textForm;
            }
            else if (name.GivenName == null)
            {
                name.GivenName = textForm.EndsWith(name.Surname) ? textForm.Substring(0, textForm.Length - name.Surname.Length).Trim() : textForm;
            }
        }

        /// <summary>
        /// Reads only the gender component. The first field with a non-empty type 1 form decides:
        /// male when its first letter is m in either case, female otherwise. The method then
        /// returns, so later gender fields are ignored.
        /// </summary>
        private void ParseInfoField(XmlElement infoElement, AttributeCollection attributes)
        {
            foreach (XmlElement fieldElement in infoElement.SelectNodes("f"))
            {
                uint fieldId = SharedUtility.XmlUtil.GetAttributeHexUint(fieldElement, "id", 0);
                GravityFieldType type = GetType(fieldId);
                if (type == GravityFieldType.info)
                {
                    uint component = GetComponent(fieldId);
                    switch (component)
                    {
                        case (uint)GravityFieldInfoComponent.gender:
                            string genderForm = GetForm(fieldElement, 1, null);
                            if (!string.IsNullOrEmpty(genderForm))
                            {
                                GenderAttribute gender = new GenderAttribute();
                                gender.Male = Char.ToLower(genderForm[0]) == 'm';
                                if (attributes != null)
                                {
                                    attributes.Add(gender);
                                }
                                return;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// An event field may itself be the date or place, or may wrap child fields of those types.
        /// When it wraps them, each direct date or place child is parsed, so one event can add
        /// several dates.
        /// </summary>
        private void ParseEventField(XmlElement eventElement, GravityFieldType fieldType, EventType eventType, AttributeCollection attributes)
        {
            switch (fieldType)
            {
                case GravityFieldType.date:
                    ParseDate(eventElement, eventType, attributes);
                    break;
                case GravityFieldType.place:
                    ParsePlace(eventElement, eventType, attributes);
                    break;
                default:
                    {
                        foreach (XmlElement fieldElement in eventElement.SelectNodes("f"))
                        {
                            uint fieldId = SharedUtility.XmlUtil.GetAttributeHexUint(fieldElement, "id", 0);
                            GravityFieldType type = GetType(fieldId);
                            if (type == GravityFieldType.date)
                            {
                                ParseDate(fieldElement, eventType, attributes);
                            }
                            else if (type == GravityFieldType.place)
                            {
                                ParsePlace(fieldElement, eventType, attributes);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Tries three sources in order: the type 1 text form through the Normalizer, then the type
        /// 8 form taken as already normalized, then separate year, month and day components. The
        /// result is added when both it and attributes are non-null; it is returned, or null when
        /// no date is found.
        /// </summary>
        private EventDate ParseDate(XmlElement dateElement, EventType type, AttributeCollection attributes)
        {
            EventDate eventDate = null;
            string textForm;
            if ((textForm = GetForm(dateElement, 1, null)) != null)
            {
                eventDate = new EventDate(type, componentManager.Normalizer.NormalizeDate(textForm));
            }
            else if ((textForm = GetForm(dateElement, 8, null)) != null)
            {
                eventDate = new EventDate(type, new NormalizedDate(textForm));
            }
            if (eventDate == null)
            {
                string year = null;
                string month = null;
                string day = null;

                foreach (XmlElement fieldElement in dateElement.SelectNodes("f"))
                {
                    uint fieldId = SharedUtility.XmlUtil.GetAttributeHexUint(fieldElement, "id", 0);
                    GravityFieldType fieldType = GetType(fieldId);
                    if (fieldType == GravityFieldType.date)
                    {
                        string fieldForm = GetForm(fieldElement, 1, null);
                        if (fieldForm != null)
                        {
                            uint component = GetComponent(fieldId);
                            switch ((GravityFieldDateComponent)component)
                            {
                                case GravityFieldDateComponent.year:
                                    year = fieldForm;
                                    break;
                                case GravityFieldDateComponent.month:
                                    month = fieldForm;
                                    break;
                                case GravityFieldDateComponent.day:
                                    day = fieldForm;
                                    break;
                            }
                        }
                    }
                }

                // Year is required, and month then day only extend it. Year 1850, month 3, day 12
                // gives 1850-3-12, while year 1850 and day 12 without a month gives just 1850.
                if (year != null)
                {
                    textForm = year;
                    if (month != null && day != null)
                    {
                        textForm = string.Format("{0}-{1}-{2}", year, month, day);
                    }
                    else if (month != null)
                    {
                        textForm = string.Format("{0}-{1}", year, month);
                    }

                    NormalizedDate normalizeDate = componentManager.Normalizer.NormalizeDate(textForm);
                    eventDate = new EventDate(type, normalizeDate);
                }
            }
            if (eventDate != null && attributes != null)
            {
                attributes.Add(eventDate);
            }
            return eventDate;
        }

        /// <summary>
        /// Collects city, county, state and country from the type 1 forms of direct child fields,
        /// where the last field of each kind wins. Returns null and adds nothing when all four are
        /// missing.
        /// </summary>
        private EventPlace ParsePlace(XmlElement placeElement, EventType type, AttributeCollection attributes)
        {
            string country = null;
            string state = null;
            string county = null;
            string city = null;

            foreach (XmlElement fieldElement in placeElement.SelectNodes("f"))
            {
                uint fieldId = SharedUtility.XmlUtil.GetAttributeHexUint(fieldElement, "id", 0);
                GravityFieldType fieldType = GetType(fieldId);
                if (fieldType == GravityFieldType.place)
                {
                    string fieldForm = GetForm(fieldElement, 1, null);
                    if (fieldForm != null)
                    {
                        uint component = GetComponent(fieldId);
                        switch ((GravityFieldPlaceComponent)component)
                        {
                            case GravityFieldPlaceComponent.country:
                                country = fieldForm;
                                break;
                            case GravityFieldPlaceComponent.state:
                                state = fieldForm;
                                break;
                            case GravityFieldPlaceComponent.county:
                                county = fieldForm;
                                break;
                            case GravityFieldPlaceComponent.city:
                                city = fieldForm;
                                break;
                        }
                    }
                }
            }

            EventPlace eventPlace = null;
            if (country != null || county != null || state != null || city != null)
            {
                // Parts run from smallest to largest, and string.Format writes null parts as
                // empty, so city Provo and state Utah give Provo,,Utah, with the empty slots kept.
                string textForm = string.Format("{0},{1},{2},{3}", city, county, state, country);
                NormalizedPlace normalizedPlace = componentManager.Normalizer.NormalizePlace(textForm);

                eventPlace = new EventPlace(type, normalizedPlace);
                if (attributes != null)
                {
                    attributes.Add(eventPlace);
                }
            }

            return eventPlace;
        }

        /// <summary>
        /// A clear bit 30 marks an id whose remaining bits hold type, relation, event and
        /// component.
        /// </summary>
        public static bool IsComponentized(uint fieldId)
        {
            return (fieldId & (1 << 30)) == 0;
        }

        /// <summary>
        /// Example: 0x01004011 yields type 1 (date); for the same id GetRelation reads 1 (self),
        /// GetEvent 1 (birth) and GetComponent 1 (year).
        /// </summary>
        public static GravityFieldType GetType(uint fieldId)
        {
            return (GravityFieldType)((fieldId & (0x7 << 24)) >> 24);
        }

        public static GravityFieldRelation GetRelation(uint fieldId)
        {
            // Ten bits can hold up to 1023, so anything above 10 is clamped to invalid and callers
            // never see an out-of-range relation.
            GravityFieldRelation relation = (GravityFieldRelation)((fieldId & (0x3FF << 14)) >> 14);
            if (relation > GravityFieldRelation.invalid)
            {
                relation = GravityFieldRelation.invalid;
            }
            return relation;
        }

        public static GravityFieldEvent GetEvent(uint fieldId)
        {
            // Clamped to invalid above 7, as GetRelation does for relations.
            GravityFieldEvent eventID = (GravityFieldEvent)((fieldId & (0x3FF << 4)) >> 4);
            if (eventID > GravityFieldEvent.invalid)
            {
                eventID = GravityFieldEvent.invalid;
            }
            return eventID;
        }

        /// <summary>
        /// The meaning of these low four bits depends on the field type, so callers compare them
        /// against the matching component enum.
        /// </summary>
        public static uint GetComponent(uint fieldId)
        {
            return fieldId & 0x0F;
        }

        /// <summary>
        /// Returns the text of the first r child whose type attribute equals form, or defaultValue
        /// when there is none. Type 1 serves as the text form throughout, and ParseDate also tries
        /// type 8.
        /// </summary>
        public static string GetForm(XmlElement element, int form, string defaultValue)
        {
            XmlElement formElement = (XmlElement)element.SelectSingleNode("r[@type = '" + form.ToString() + "']");
            if (formElement != null)
            {
                return SharedUtility.XmlUtil.GetNodeText(formElement);
            }

            return defaultValue;
        }
    }
}
