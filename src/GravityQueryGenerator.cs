/*
 * Builds a ranked query string that describes a person for a search engine. Attributes of the
 * person and, depending on the option flags, of spouses and parents are gathered into per-field
 * generators. Each generator keeps its attributes in descending rank order. The generators then
 * emit their terms in a fixed order into a shared buffer. All of them draw on one shared term
 * budget, and each also has its own per-call item limit, so fields emitted early win when the
 * budget runs short. QueryTemplate scales each term's weight and formats it into the template
 * text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RecordLinkingFramework
{
    public class GravityQueryGenerator 
    {
        /// <summary>
        /// Bit flags that are combined with |. Each value selects a group of attributes to collect.
        /// </summary>
        public enum GravityQueryOptions
        {
            None = 0,
            Name = (1 << 0),
            AllAttributes = (1 << 1),
            Relations = (1 << 2)
        }

        /// <summary>
        /// Name is not set here, but AllAttributes alone is enough to collect names.
        /// </summary>
        public const GravityQueryOptions DefaultOptions = GravityQueryOptions.AllAttributes | GravityQueryOptions.Relations;
        GravityQueryOptions options;

        public GravityQueryGenerator() : this(DefaultOptions)
        {
        }

        public GravityQueryGenerator(GravityQueryOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// maxMarriages and maxParents limit how many families are read. Because they are
        /// decremented before being tested, a value of 0 or less still lets the first family
        /// through. maxItems is passed by value to each generator, so it caps each field
        /// separately.
        /// </summary>
        public string Generate(ConsolidationTable consolidationTable, Person sourcePerson, int maxItems, int maxMarriages, int maxParents)
        {
            // Shared budget for the whole query, passed by ref to every generator and also reduced
            // by the gender keyword.
            int maxTerms = 60;

            // Each template carries a weight factor: 1.0 for the person's own attributes, 0.75 for
            // spouse names and 0.5 for parent names. The factor scales the 0–100 rank passed to
            // Format.
            QueryGenerator
                givenNames = new GivenNameQueryGenerator(AttributeType.Name,
                new QueryTemplate(" (given-name (weight {1} (field 80004002 {0})))", 1.0)),
                surnames = new SurnameQueryGenerator(AttributeType.Name,
                new QueryTemplate(" (surname (weight {1} (field 80004003 {0})))", 1.0)),

                spouseGivenNames = new GivenNameQueryGenerator(AttributeType.Name,
                new QueryTemplate(" (given-name (weight {1} (field 80018002 {0})))",
                0.75)),
                spouseSurnames = new SurnameQueryGenerator(AttributeType.Name,
                new QueryTemplate(" (surname (weight {1} (field 80018003 {0})))",
                0.75)),

                fatherGivenNames = new GivenNameQueryGenerator(AttributeType.Name,
                new QueryTemplate(" (given-name (weight {1} (field 8000c002 {0})))",
                0.5)),
                fatherSurnames = new SurnameQueryGenerator(AttributeType.Name,
                new QueryTemplate(" (surname (weight {1} (field 8000c003 {0})))",
                0.5)),

                motherGivenNames = new GivenNameQueryGenerator(AttributeType.Name,
                new QueryTemplate(" (given-name (weight {1} (field 80008002 {0})))",
                0.5)),
                motherSurnames = new SurnameQueryGenerator(AttributeType.Name,
                new QueryTemplate(" (surname (weight {1} (field 80008003 {0})))",
                0.5)),

                birthYear = new DateQueryGenerator(AttributeType.BirthDate, 
                new QueryTemplate(" (date 10 (weight {1} (range 81004010-date {0} {0})))", 1.0)),
                marriageYear = new DateQueryGenerator(AttributeType.MarriageDate,
                new QueryTemplate(" (date 10 (weight {1} (range 81004020-date {0} {0})))", 1.0)),
                deathYear = new DateQueryGenerator(AttributeType.DeathDate,
                new QueryTemplate(" (date 10 (weight {1} (range 81004030-date {0} {0})))", 1.0)),

                birthPlace = new PlaceQueryGenerator(AttributeType.BirthPlace,
                new QueryTemplate(" (place 100 (weight {1} (location 82004010-gpid (place-id {0}))))", 1.0)),
                marriagePlace = new PlaceQueryGenerator(AttributeType.MarriagePlace,
                new QueryTemplate(" (place 100 (weight {1} (location 82004020-gpid (place-id {0}))))", 1.0)),
                deathPlace = new PlaceQueryGenerator(AttributeType.DeathPlace,
                new QueryTemplate(" (place 100 (weight {1} (location 82004030-gpid (place-id {0}))))", 1.0));

            // Every term is appended inside this "(rank" group, which is closed just before
            // returning.
            StringBuilder queryBuffer = new StringBuilder("(rank");

            if ((options & GravityQueryOptions.Name) == GravityQueryOptions.Name ||
                (options & GravityQueryOptions.AllAttributes) == GravityQueryOptions.AllAttributes)
            {
                givenNames.Add(sourcePerson.Attributes);
                surnames.Add(sourcePerson.Attributes);
            }

            if ((options & GravityQueryOptions.AllAttributes) == GravityQueryOptions.AllAttributes)
            {
                birthYear.Add(sourcePerson.Attributes);
                deathYear.Add(sourcePerson.Attributes);
                birthPlace.Add(sourcePerson.Attributes);
                deathPlace.Add(sourcePerson.Attributes);
            }

            if ((options & GravityQueryOptions.Relations) == GravityQueryOptions.Relations)
            {
                // A female person's spouses' surnames also go into the person's own surname
                // generator, not just the spouse surname generator.
                var pivotGender = sourcePerson.Gender;
                foreach (FamilyRelation rel in sourcePerson.Marriages)
                {
                    // Marriage dates and places come from the marriage relation itself, not from
                    // the person's attributes.
                    marriagePlace.Add(rel.MarriageAttributes);
                    marriageYear.Add(rel.MarriageAttributes);
                    var spouseId = sourcePerson.GetSpouse(rel.FamilyId);
                    spouseGivenNames.Add(consolidationTable, spouseId);
                    spouseSurnames.Add(consolidationTable, spouseId);
                    if (pivotGender == Gender.Female)
                        surnames.Add(consolidationTable, spouseId);
                    if (--maxMarriages <= 0)
                        break;
                }
                foreach (FamilyRelation rel in sourcePerson.Parents)
                {
                    fatherGivenNames.Add(consolidationTable, rel.FamilyId.Father);
                    fatherSurnames.Add(consolidationTable, rel.FamilyId.Father);
                    motherGivenNames.Add(consolidationTable, rel.FamilyId.Mother);
                    motherSurnames.Add(consolidationTable, rel.FamilyId.Mother);
                    if (--maxParents <= 0)
                        break;
                }
            }

            // This order sets priority under the shared budget: own names first, then gender,
            // dates, places, and relatives last.
            givenNames.Generate(queryBuffer, maxItems, ref maxTerms);
            surnames.Generate(queryBuffer, maxItems, ref maxTerms);
            if (sourcePerson.Gender != Gender.Unknown)
            {
                // The gender keyword is written as 'm' or 'f' and costs one term. It is skipped
                // when the gender is Unknown.
                queryBuffer.AppendFormat(" (keyword (field 83004003 {0}))",
                    ((sourcePerson.Gender == Gender.Male) ? 'm' : 'f'));
                maxTerms--;
            }
            birthYear.Generate(queryBuffer, maxItems, ref maxTerms);
            marriageYear.Generate(queryBuffer, maxItems, ref maxTerms);
            deathYear.Generate(queryBuffer, maxItems, ref maxTerms);
            birthPlace.Generate(queryBuffer, maxItems, ref maxTerms);
            marriagePlace.Generate(queryBuffer, maxItems, ref maxTerms);
            deathPlace.Generate(queryBuffer, maxItems, ref maxTerms);
            spouseGivenNames.Generate(queryBuffer, maxItems, ref maxTerms);
            spouseSurnames.Generate(queryBuffer, maxItems, ref maxTerms);
            fatherGivenNames.Generate(queryBuffer, maxItems, ref maxTerms);
            fatherSurnames.Generate(queryBuffer, maxItems, ref maxTerms);
            motherGivenNames.Generate(queryBuffer, maxItems, ref maxTerms);
            motherSurnames.Generate(queryBuffer, maxItems, ref maxTerms);

            queryBuffer.Append(")");
            return queryBuffer.ToString();
        }

        private int CountAttributes(params object [] generators)
        {
            int n = 0;

            foreach (QueryGenerator generator in generators)
            {
                if (generator.HasAttributes)
                    n++;
            }
            return n;
        }

        /// <summary>
        /// Base class that collects attributes of one AttributeType in descending rank order.
        /// Subclasses turn one attribute into query terms and skip values they have already
        /// emitted.
        /// </summary>
        abstract class QueryGenerator
        {
            LinkedList<Attribute> attributeList = new LinkedList<Attribute>();

            AttributeType type;

            public QueryGenerator(AttributeType type)
            {
                this.type = type;
            }

            public bool HasAttributes
            {
                get { return (attributeList.Count != 0); }
            }

            public AttributeType Type
            {
                get { return type; }
            }

            public void Add(AttributeCollection attributeCollection)
            {
                ICollection<Attribute> attributes = attributeCollection.GetAttributeList(Type);
                foreach (Attribute attribute in attributes)
                {
                    // The walk passes every node with a higher rank and inserts before the first
                    // node of equal or lower rank. Adding a rank-3 attribute to ranks 5,3 gives 5,
                    // new 3, old 3.
                    var node = attributeList.First;
                    while (node != null && node.Value.Rank > attribute.Rank)
                    {
                        node = node.Next;
                    }
                    if (node != null)
                    {
                        attributeList.AddBefore(node, attribute);
                    }
                    else
                    {
                        attributeList.AddLast(attribute);
                    }
                }
            }

            public void Add(ConsolidationTable consolidationTable, SourceRecord personId)
            {
                // A null id or a person missing from the table adds nothing.
                if (personId != null)
                {
                    Person person = consolidationTable.GetPerson(personId);
                    if (person != null)
                        Add(person.Attributes);
                }
            }

            protected abstract void Generate(Attribute attribute,
                StringBuilder queryBuffer, int rank, ref int maxTerms, ref int totalTerms);

            /// <summary>
            /// Ranks are scaled against the highest one to a 0–100 value, and only values above 25
            /// are emitted. With a highest rank of 8, a rank of 2 scales to 25 and is dropped,
            /// while a rank of 3 scales to 37 and is kept. An empty list emits nothing.
            /// </summary>
            public void Generate(StringBuilder queryBuffer, int maxItems, ref int totalMaxTerms)
            {
                double highestRank = -1.0;
                foreach (Attribute a in attributeList)
                {
                    if (a.Rank > highestRank)
                        highestRank = a.Rank;
                }
                foreach (Attribute a in attributeList)
                {
                    int rank = (int)((a.Rank / highestRank) * 100.0);
                    if (rank > 25)
                    {
                        // maxItems is this generator's own copy. It and the shared budget are both
                        // reduced by the subclass, and either reaching zero ends the loop.
                        Generate(a, queryBuffer, rank, ref maxItems, ref totalMaxTerms);
                        if (maxItems <= 0)
                            break;
                        if (totalMaxTerms <= 0)
                            return;
                    }
                }
            }
        }

        class GivenNameQueryGenerator : QueryGenerator
        {
            QueryTemplate givenNameTemplate;
            List<String> givenNames = new List<string>();

            public GivenNameQueryGenerator(AttributeType type, QueryTemplate givenNameTemplate)
                : base(type)
            {
                this.givenNameTemplate = givenNameTemplate;
            }

            /// <summary>
            /// The given name is split on spaces, and each new piece becomes its own term. The
            /// pieces are checked against every piece this generator has already emitted. The loop
            /// stops partway through a name once either budget reaches zero.
            /// </summary>
            protected override void Generate(Attribute attribute, 
                StringBuilder queryBuffer, int rank, ref int maxTerms, ref int totalMaxTerms)
            {
                NameAttribute nameAttribute = (NameAttribute)attribute;
                if (nameAttribute.GivenName != null)
                {
                    String [] gnArray = nameAttribute.GivenName.Split(new char[] { ' ' });
                    foreach (String gn in gnArray)
                    {
                        if (!givenNames.Contains(gn))
                        {
                            queryBuffer.Append(givenNameTemplate.Format(gn, rank));
                            givenNames.Add(gn);
                            maxTerms--;
                            totalMaxTerms--;
                            if (maxTerms <= 0 || totalMaxTerms <= 0)
                                break;
                        }
                    }
                }
            }
        }

        class SurnameQueryGenerator : QueryGenerator
        {
            QueryTemplate surnameTemplate;
            List<String> surnames = new List<string>();

            public SurnameQueryGenerator(AttributeType type, QueryTemplate surnameTemplate)
                : base(type)
            {
                this.surnameTemplate = surnameTemplate;
            }

            /// <summary>
            /// One term per distinct surname. The check covers all attributes this generator has
            /// seen.
            /// </summary>
            protected override void Generate(Attribute attribute, 
                StringBuilder queryBuffer, int rank, ref int maxTerms, ref int totalMaxTerms)
            {
                NameAttribute nameAttribute = (NameAttribute)attribute;
                if (nameAttribute.Surname != null && !surnames.Contains(nameAttribute.Surname))
                {
                    queryBuffer.Append(surnameTemplate.Format(nameAttribute.Surname, rank));
                    surnames.Add(nameAttribute.Surname);
                    maxTerms--;
                    totalMaxTerms--;
                }
            }
        }

        class DateQueryGenerator : QueryGenerator
        {
            QueryTemplate dateTemplate;
            List<int> years = new List<int>();

            public DateQueryGenerator(AttributeType type, QueryTemplate dateTemplate)
                : base(type)
            {
                this.dateTemplate = dateTemplate;
            }

            protected override void Generate(
                Attribute attribute, StringBuilder queryBuffer, int rank,
                ref int maxTerms, ref int totalMaxTerms)
            {
                EventDate dateAttribute = (EventDate)attribute;
                // A year of -1 means the year is unknown and is skipped. Repeated years are
                // emitted only once.
                if (dateAttribute.Date.Year != -1 && !years.Contains(dateAttribute.Date.Year))
                {
                    queryBuffer.Append(dateTemplate.Format(dateAttribute.Date.Year.ToString(), rank));
                    years.Add(dateAttribute.Date.Year);
                    maxTerms--;
                    totalMaxTerms--;
                }
            }
        }

        class PlaceQueryGenerator : QueryGenerator
        {
            QueryTemplate placeTemplate;
            List<int> pids = new List<int>();

            public PlaceQueryGenerator(AttributeType type, QueryTemplate placeTemplate)
                : base(type)
            {
                this.placeTemplate = placeTemplate;
            }

            protected override void Generate(
                Attribute attribute, StringBuilder queryBuffer, int rank,
                ref int maxTerms, ref int totalMaxTerms)
            {
                EventPlace eventPlace = (EventPlace)attribute;
                // Only the state-level id of the best place is used. A missing state or an id of 0
                // adds no term, and each state id is emitted only once.
                PlaceInfo place = eventPlace.Place.BestPlace;
                if (place.State != null && place.State.Id != 0 && !pids.Contains(place.State.Id))
                {
                    queryBuffer.Append(placeTemplate.Format(place.State.Id.ToString(), rank));
                    pids.Add(place.State.Id);
                    maxTerms--;
                    totalMaxTerms--;
                }
            }
        }

        /// <summary>
        /// The query string takes the value at {0} and the scaled weight at {1}.
        /// </summary>
        class QueryTemplate
        {
            string queryString;
            double weight;

            public QueryTemplate(string queryString, double weight)
            {
                this.queryString = queryString;
                this.weight = weight;
            }

            public string Format(string value, int fieldWeight)
            {
                // The scaled weight is truncated to an int, so 0.5 × 37 = 18.5 becomes 18. A
                // result of zero or less returns an empty string instead of a term.
                fieldWeight = (int)(weight * fieldWeight);
                if (fieldWeight > 0)
                {
                    return String.Format(queryString, value, fieldWeight);
                }
                else
                    return "";
            }
        }
    }
}
