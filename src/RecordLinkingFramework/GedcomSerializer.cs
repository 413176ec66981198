/*
 * Reads a GEDCOM-style text file into Person and FamilyRelation objects. Every parse routine
 * shares one cursor, currentInfo, which always holds the next unconsumed line. Each routine
 * consumes its own line and any deeper lines before returning. Parse reads the file twice: first
 * all FAM records, then all INDI records. The second pass can then link FAMC and FAMS references
 * to family objects already stored in familyTable.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RecordLinkingFramework
{
    #region Gedcom Serializer

    public class GedcomSerializer
    {
        #region LineInfo

        /// <summary>
        /// One line split into its level number, its tag or cross-reference, and the rest of the
        /// line. For example, "1 NAME John /Smith/" gives Depth 1, Command "NAME" and Data "John
        /// /Smith/".
        /// </summary>
        private class LineInfo
        {
            #region Attributes

            public Int32 Depth;
            public string Command;
            public string Data;

            #endregion Attributes

            #region Constructor

            public LineInfo(string line)
            {
                // A line with no space at all is rejected. A level that is not numeric makes
                // Int32.Parse throw.
                int firstIndex = line.IndexOf(" ");
                if (firstIndex == -1)
                {
                    throw new System.Exception(ProjectStrings.InvalidFormat + line);
                }

                Depth = Int32.Parse(line.Substring(0, firstIndex));
                int secondIndex = line.IndexOf(" ", firstIndex + 1);
                // With only one space, such as "1 BIRT", Data stays null.
                if (secondIndex == -1)
                {
                    Command = line.Substring(firstIndex + 1);
                } else
                {
                    Command = line.Substring(firstIndex + 1, secondIndex - (firstIndex + 1));
                    Data = line.Substring(secondIndex + 1);
                }
            }

            #endregion Constructor

            #region Public Methods

            /// <summary>
            /// Returns null once the stream is exhausted, which ends the record loops.
            /// </summary>
            public static LineInfo Read(StreamReader reader)
            {
                LineInfo info = null;
                string line = reader.ReadLine();

                if (line != null)
                    info = new LineInfo(line);

                return info;
            }

            #endregion Public Methods
        }

        #endregion LineInfo

        #region Attributes ##################################

        private string filename;
        /// <summary>
        /// Lookahead line shared by all parse methods. It is null after end of file.
        /// </summary>
        private LineInfo currentInfo;
        private StreamReader reader;
        private Dictionary<int, Person> personTable = new Dictionary<int, Person>();
        private Dictionary<int, FamilyRelation> familyTable = new Dictionary<int, FamilyRelation>();
        /// <summary>
        /// Upper-case three-letter month tags. Their position plus one is the month number.
        /// </summary>
        private String[] StandardMonths = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC"};
        private ComponentManager componentManager;

        #endregion Attributes

        #region Constructor ##################################

        public GedcomSerializer(string filename, ComponentManager componentManager)
        {
            if(!File.Exists(filename))
            {
                throw new System.Exception(ProjectStrings.UnknownFile + filename);
            }

            this.filename = filename;
            this.componentManager = componentManager;
        }

        #endregion Constructor

        #region Public Methods ##################################

        /// <summary>
        /// Families must be parsed before individuals, because ParseRelation only resolves family
        /// ids already in familyTable. The output arrays follow the dictionaries' enumeration
        /// order.
        /// </summary>
        public void Parse(out Person[] people, out FamilyRelation[] families)
        {
            ParseFamilies();
            ParseIndividuals();

            int personIndex = 0;
            people = new Person[personTable.Count];
            foreach(Person person in personTable.Values)
            {
                people[personIndex] = person;
                personIndex++;
            }

            int familyIndex = 0;
            families = new FamilyRelation[familyTable.Count];
            foreach(FamilyRelation relation in familyTable.Values)
            {
                families[familyIndex] = relation;
                familyIndex++;
            }
        }

        #endregion Public Methods

        #region Private Methods ##################################

        private void ParseFamilies()
        {
            // The field is reassigned so that ReadLine reads from this pass's stream. The using
            // block disposes it when the pass ends.
            reader = new StreamReader(filename);
            using (reader)
            {
                ReadLine();
                while (currentInfo != null)
                {
                    // Only record headers carry a cross-reference such as "@F3@" in the command
                    // position. Every other line is skipped one at a time until a FAM header is
                    // found.
                    if (currentInfo.Command[0] == '@')
                    {
                        string recordType = currentInfo.Data;
                        if (recordType == "FAM")
                        {
                            ParseFamily();
                        } else
                        {
                            ReadLine();
                        }
                    } else
                    {
                        ReadLine();
                    }
                }
            }
        }

        private void ParseIndividuals()
        {
            // A fresh reader restarts from the top of the file for the second pass.
            reader = new StreamReader(filename);
            using (reader)
            {
                ReadLine();
                while(currentInfo != null)
                {
                    if (currentInfo.Command[0] == '@')
                    {
                        string recordType = currentInfo.Data;
                        if (recordType == "INDI")
                        {
                            ParseIndividual();
                        } else
                        {
                            ReadLine();
                        }
                    } else
                    {
                        ReadLine();
                    }
                }
            }
        }

        private void ParseFamily()
        {
            // The header's level marks where the record ends: the loop runs while lines are deeper
            // than it.
            int depth = currentInfo.Depth;

            // ParseId also advances past the header line, so the loop starts on the first
            // subordinate line.
            int familyId = Int32.Parse(ParseId(currentInfo.Command));
            FamilyRelation relation = new FamilyRelation(new FamilyId(null, null));

            while (currentInfo.Depth > depth)
            {
                switch(currentInfo.Command)
                {
                    // Each handled case must consume at least one line, which ParseId or
                    // ParseEvent does. Otherwise the loop would not progress.
                    case "HUSB":
                        string husbandId = ParseId(currentInfo.Data);
                        // Members are recorded as the id text followed by ":0", for example "7:0".
                        relation.FamilyId.Father = new SourceRecord(husbandId + ":0");
                        break;
                    case "WIFE":
                        string wifeId = ParseId(currentInfo.Data);
                        relation.FamilyId.Mother = new SourceRecord(wifeId + ":0");
                        break;
                    case "CHIL":
                        string childId = ParseId(currentInfo.Data);
                        ChildRelation childRelation = new ChildRelation(new SourceRecord(childId + ":0"));
                        relation.Children.Add(childRelation);
                        break;
                    case "MARR":
                        ParseEvent(relation.MarriageAttributes, EventType.Marriage);
                        break;
                    default:
                        ReadLine();
                        break;
                }
            }

            // Families with neither husband nor wife are not stored. Any FAMC or FAMS pointing at
            // them is ignored later.
            if (relation.FamilyId.Father != null || relation.FamilyId.Mother != null)
            {
                familyTable.Add(familyId, relation);
            }
        }

        private void ParseIndividual()
        {
            int depth = currentInfo.Depth;

            int personID = Int32.Parse(ParseId(currentInfo.Command));

            // The person's record is built from the numeric id with a second value of 0.
            Person person = new Person(new SourceRecord(personID, 0));

            while(currentInfo.Depth > depth)
            {
                switch (currentInfo.Command)
                {
                    case "NAME":
                        ParseName(person);
                        break;
                    case "SEX":
                        ParseGender(person);
                        break;
                    case "BIRT":
                        ParseEvent(person.Attributes, EventType.Birth);
                        break;
                    case "DEAT":
                        ParseEvent(person.Attributes, EventType.Death);
                        break;
                    case "FAMC":
                        // FAMC lines link the person to the family where they are a child. FAMS
                        // lines link the families where they are a spouse.
                        ParseRelation(person.Parents);
                        break;
                    case "FAMS":
                        ParseRelation(person.Marriages);
                        break;
                    default:
                        ReadLine();
                        break;
                }
            }

            personTable.Add(personID, person);
        }

        /// <summary>
        /// Appends the referenced family only if it is present in familyTable. Unknown or dropped
        /// family ids are silently skipped. ParseId consumes the line either way.
        /// </summary>
        private void ParseRelation(RelationCollection families)
        {
            int relationFamilyID = Int32.Parse(ParseId(currentInfo.Data));
            FamilyRelation relation = null;
            if (familyTable.TryGetValue(relationFamilyID, out relation))
            {
                families.Add(relation);
            }
        }

        /// <summary>
        /// Splits on the slashes that enclose the surname. "John /Smith/" gives given name "John"
        /// and surname "Smith". "John /Smith" takes the surname to the end of the line. With no
        /// slash, the whole trimmed text becomes the given name and no surname is set.
        /// </summary>
        private void ParseName(Person person)
        {
            NameAttribute attribute = new NameAttribute();
            int firstNameEnd = currentInfo.Data.IndexOf('/');

            if (firstNameEnd != -1)
            {
                attribute.GivenName = currentInfo.Data.Substring(0, firstNameEnd).Trim();
                firstNameEnd += 1;
                int lastNameEnd = currentInfo.Data.IndexOf('/', firstNameEnd);
                if (lastNameEnd == -1)
                {
                    lastNameEnd = currentInfo.Data.Length;
                }
                attribute.Surname = currentInfo.Data.Substring(firstNameEnd, lastNameEnd - firstNameEnd).Trim();
            } else
            {
                attribute.GivenName = currentInfo.Data.Trim();
            }


            person.Attributes.Add(attribute);

            ReadLine();
        }

        private void ParseGender(Person person)
        {
            GenderAttribute attribute = new GenderAttribute();
            // Only an exact "M" counts as male, so "F", "U", lower-case "m" and a missing value
            // all give false.
            attribute.Male = currentInfo.Data == "M";
            person.Attributes.Add(attribute);

            ReadLine();
        }

        /// <summary>
        /// Reads the event line itself, then consumes every deeper line. DATE and PLAC values go
        /// into the given collection tagged with eventType, and all other sub-tags are skipped.
        /// </summary>
        private void ParseEvent(AttributeCollection attributes, EventType eventType)
        {
            int depth = currentInfo.Depth;
            ReadLine();
            while (currentInfo.Depth > depth)
            {
                switch (currentInfo.Command)
                {
                    case "DATE":
                        EventDate date = ParseDate(eventType);
                        attributes.Add(date);
                        break;
                    case "PLAC":
                        EventPlace place = ParsePlace(eventType);
                        attributes.Add(place);
                        break;
                    default:
                        ReadLine();
                        break;
                }
            }
        }

        private EventPlace ParsePlace(EventType eventType)
        {
            // The place text is passed through unchanged, together with the component manager.
            EventPlace place = new EventPlace(componentManager, eventType, currentInfo.Data);
            ReadLine();
            return place;
        }

        /// <summary>
        /// Reads up to three space-separated parts, with 0 meaning unknown. "12 MAR 1890" gives
        /// 12/3/1890, "MAR 1890" gives month 3 with day 0, and "1890" gives year only. "ABT 1890"
        /// gives year 1890 and month 0, because the month lookup fails. Four or more parts leave
        /// all three at 0. A non-numeric year makes Int32.Parse throw.
        /// </summary>
        private EventDate ParseDate(EventType eventType)
        {
            int year = 0;
            int month = 0;
            int day = 0;
            String[] pieces = currentInfo.Data.Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            if (pieces.Length == 3)
            {
                // TryParse is used for the day, so an unreadable day becomes 0 instead of failing.
                Int32.TryParse(pieces[0], out day);
                month = GetMonth(pieces[1]);
                year = Int32.Parse(pieces[2]);
            } else if (pieces.Length == 2)
            {
                month = GetMonth(pieces[0]);
                year = Int32.Parse(pieces[1]);
            } else if (pieces.Length == 1)
            {
                year = Int32.Parse(pieces[0]);
            }
            ReadLine();
            EventDate date = new EventDate(eventType, new NormalizedDate(year, month, day));

            return date;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "Mar" returns 0. "DEC" returns 12.
        /// </summary>
        private int GetMonth(string month)
        {
            for (int x = 0; x < StandardMonths.Length; x++)
            {
                if (month == StandardMonths[x])
                {
                    return x + 1;
                }
            }

            return 0;
        }

        private string ParseId(string data)
        {
            string id = data.Substring(2, data.Length - 3);
            ReadLine();
            return id;
        }

        /// <summary>
        /// Every method that finishes with a line calls this to move the shared cursor forward.
        /// </summary>
        private void ReadLine()
        {
            this.currentInfo = LineInfo.Read(reader);
        }

        #endregion Private Methods
    }

    #endregion Gedcom Serializer
}
