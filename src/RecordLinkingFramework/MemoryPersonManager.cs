/*
 * Serves person and family records from XML held in memory. At construction it indexes the config
 * element's family and person children by their IDs. GetPerson builds a Person from the stored
 * element on each call. GetFamily builds a FamilyRelation from the stored element, or an empty one
 * from the ID alone.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace RecordLinkingFramework
{
    internal class MemoryPersonManager : PersonManager
    {
        private Dictionary<SourceRecord, XmlElement> personTable = new Dictionary<SourceRecord,XmlElement>();
        private Dictionary<FamilyId, XmlElement> familyTable = new Dictionary<FamilyId, XmlElement>();
        private bool allowUnknown;
        private ComponentManager componentManager;

        public MemoryPersonManager(XmlElement configElement, ComponentManager componentManager)
        {
            // With a null config element both tables stay empty and allowUnknown stays false, so
            // GetPerson throws for any non-null source.
            if (configElement != null)
            {
                XmlNodeList children = configElement.SelectNodes("./family");
                foreach (XmlElement childElement in children)
                {
                    FamilyId familyId = new FamilyId(childElement);
                    // A duplicate family ID or person source makes Add throw during construction.
                    familyTable.Add(familyId, childElement);
                }
                XmlNodeList personNodes = configElement.SelectNodes("./person");
                foreach (XmlElement personElement in personNodes)
                {
                    SourceRecord sourceRecord = new SourceRecord(personElement);
                    personTable.Add(sourceRecord, personElement);
                }
                RecordLinkingOptions options = new RecordLinkingOptions(configElement);
                allowUnknown = options.GetOptionBool(Options.AllowUnknown, false);
                this.componentManager = componentManager;
            }
        }

        public void GetStatistics(List<ComponentStatistic> statistics)
        {
        }

        public void Dispose()
        {
        }

        public Person GetPerson(ConsolidationTable consolidationTable, SourceRecord source)
        {
            Person person = null;
            // A null source returns null without a lookup.
            if (source != null)
            {
                XmlElement personElement;
                if (personTable.TryGetValue(source, out personElement))
                {
                    // A new Person is built on each call, so two calls give different objects
                    // built from the same element.
                    person = new Person(componentManager, consolidationTable, personElement);
                }
                else if (allowUnknown)
                {
                    // With allowUnknown set, an unlisted source yields a Person holding only its
                    // source.
                    person = new Person(source);
                }
                else
                {
                    throw new Exception("Unknown person requested from the MemoryPersonManager. " + source);
                }
            }
            return person;
        }

        public FamilyRelation GetFamily(FamilyId familyId)
        {
            FamilyRelation family;
            XmlElement element;
            // An unknown family ID yields an empty family with that ID rather than an error.
            if (!familyTable.TryGetValue(familyId, out element))
            {
                family = new FamilyRelation(familyId);
            }
            else
            {
                family = new FamilyRelation(componentManager, element);
            }
            return family;
        }

        private static class Options
        {
            public const string AllowUnknown = "allowUnknown";
        }
    }
}
