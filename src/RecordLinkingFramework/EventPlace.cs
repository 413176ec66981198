namespace RecordLinkingFramework
{
    #region Using Directives

    using System;
    using System.Xml;
    using SharedUtility;

    #endregion

    /// <summary>
    /// An attribute dealing with an event's place
    /// </summary>
    public class EventPlace : EventAttribute
    {
        #region Private Members

        /// <summary>
        /// The string representation of the place.
        /// </summary>
        private string placeString;

        /// <summary>
        /// The normalized place.
        /// </summary>
        private NormalizedPlace place;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the EventPlace class.
        /// </summary>
        /// <param name="type">The type of the event.</param>
        /// <param name="place">The place of the event.</param>
        public EventPlace(EventType type, NormalizedPlace place) : base(type, PlaceTypes)
        {
            this.place = place;
        }

        /// <summary>
        /// Initializes a new instance of the EventPlace class.
        /// </summary>
        /// <param name="sourceElement">The XmlElement to serialize from.</param>
        /// <exception cref="ArgumentException"></exception>
        public EventPlace(ComponentManager componentManager, XmlElement sourceElement) : base(sourceElement, PlaceTypes)
        {
            this.placeString = XmlUtil.GetAttributeValue(sourceElement, "v", null);
            string normalizedPlace = XmlUtil.GetAttributeValue(sourceElement, "n", null);

            if (normalizedPlace != null)
            {
                this.place = new NormalizedPlace(normalizedPlace);
            }
            else
            {
                if (this.placeString == null)
                {
                    throw new Exception(ProjectStrings.BothTheNormalizedAndTheFreeTextRepresentationOfPlaceCannotBeNull);
                }
                this.place = componentManager.Normalizer.NormalizePlace(placeString);
            }
        }

        /// <summary>
        /// Initializes a new instance of the EventPlace class.
        /// </summary>
        /// <param name="componentManager">The component manager.</param>
        /// <param name="type">The type of the event.</param>
        /// <param name="placeString">The free text place of the event.</param>
        public EventPlace(ComponentManager componentManager, EventType type, string placeString) : base(type, PlaceTypes)
        {
            this.place = componentManager.Normalizer.NormalizePlace(placeString);
            this.placeString = placeString;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Writes the attribute out to the XMLWriter
        /// </summary>
        /// <param name="writer">XMLWriter to write to</param>
        public override void Write(XmlWriter writer, bool writeSources)
        {
            writer.WriteStartElement("place");
            writer.WriteAttributeString("q", this.Rank.ToString());
            writer.WriteAttributeString("t", Attribute.GetEventTypeString(this.type));
            if (placeString != null) writer.WriteAttributeString("v", this.placeString);
            writer.WriteAttributeString("n", this.place.ToString());
            if (writeSources)
            {
                SourceRecord.WriteSources(this.Sources, writer);
            }
            writer.WriteEndElement();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a value indicating how complete the information in this attribute is.
        /// </summary>
        /// <value>A completeness value ranging from 0 to 1000.</value>
        public override int Completeness
        {
            get
            {
                int count = 0;
                PlaceInfo place = this.place.BestPlace;
                if (place != null)
                {
                    count += place.City != null ? 1 : 0;
                    count += place.County != null ? 1 : 0;
                    count += place.State != null ? 1 : 0;
                    count += place.Country != null ? 1 : 0;
                }
                return (int)(((double)count / PlaceTypes.Length) * 1000);
            }
        }

        /// <summary>
        /// Gets the string representation of the place.
        /// </summary>
        /// <value>The string representation of the place.</value>
        public string PlaceString
        {
            get { return placeString; }
        }

        /// <summary>
        /// Gets the normalized place.
        /// </summary>
        /// <value>The normalized place.</value>
        public NormalizedPlace Place
        {
            get { return place; }
        }

        #endregion

        #region Public Statics

        /// <summary>
        /// Defines the equals operator for event places.
        /// </summary>
        /// <param name="place1">The first event place.</param>
        /// <param name="place2">The second event place.</param>
        public static bool operator ==(EventPlace place1, EventPlace place2)
        {
            if (place1 as object == place2 as object) return true;
            if (place1 as object == null || place2 as object == null) return false;
            return place1.Equals(place2);
        }

        /// <summary>
        /// Defines the not equals operator for event places.
        /// </summary>
        /// <param name="place1">The first event place.</param>
        /// <param name="place2">The second event place.</param>
        public static bool operator !=(EventPlace place1, EventPlace place2)
        {
            return !(place1 == place2);
        }

        /// <summary>
        /// Determines whether the specified object is equal to this object.
        /// </summary>
        /// <param name="obj">The object to compare to.</param>
        public override bool Equals(object obj)
        {
            bool result = false;
            EventPlace eventPlace = obj as EventPlace;
            if (eventPlace != null)
            {
                result = eventPlace.place == this.place;
            }
            return result;
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return place.GetHashCode();
        }

        /// <summary>
        /// Converts this attribute to a string.
        /// </summary>
        /// <returns>A string representanig this attribute.</returns>
        public override string ToString()
        {
            return place.ToString();
        }

        #endregion

        #region Private Statics

        /// <summary>
        /// A list of attributes dealing with specific place types.
        /// </summary>
        private static AttributeType[] PlaceTypes = new AttributeType[] { AttributeType.BirthPlace, AttributeType.MarriagePlace, AttributeType.DeathPlace, AttributeType.ResidencePlace };

        #endregion
    }
}
