namespace RecordLinkingFramework
{
    #region Using Directives

    using System;
    using System.Xml;
    using SharedUtility;

    #endregion

    /// <summary>
    /// An attribute dealing with an event's date.
    /// </summary>
    public class EventDate : EventAttribute
    {
        #region Private Members

        /// <summary>
        /// The string representation of the date.
        /// </summary>
        private string dateString;

        /// <summary>
        /// The normalized date.
        /// </summary>
        private NormalizedDate date;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the EventDate class.
        /// </summary>
        /// <param name="type">The type of the event.</param>
        /// <param name="date">The date.</param>
        public EventDate(EventType type, NormalizedDate date) : base(type, DateTypes)
        {
            this.date = date;
        }

        /// <summary>
        /// Initializes a new instance of the EventDate class.
        /// </summary>
        /// <param name="componentManager">The component manager.</param>
        /// <param name="type">The type of the event.</param>
        /// <param name="dateString">The free text date.</param>
        public EventDate(ComponentManager componentManager, EventType type, string dateString) : base(type, DateTypes)
        {
            this.date = componentManager.Normalizer.NormalizeDate(dateString);
            this.dateString = dateString;
        }

        /// <summary>
        /// Initializes a new instance of the EventDate class.
        /// </summary>
        /// <param name="sourceElement">The XmlElement to serialize from.</param>
        /// <exception cref="ArgumentException"></exception>
        public EventDate(ComponentManager componentManager, XmlElement sourceElement) : base(sourceElement, DateTypes)
        {
            this.dateString = XmlUtil.GetAttributeValue(sourceElement, "v", null);
            string normalizedDate = XmlUtil.GetAttributeValue(sourceElement, "n", null);

            if (normalizedDate != null)
            {
                this.date = new NormalizedDate(normalizedDate);
            }
            else
            {
                if (this.dateString == null)
                {
                    throw new Exception(ProjectStrings.BothTheNormalizedAndTheFreeTextRepresentationOfDateCannotBeNull);
                }
                this.date = componentManager.Normalizer.NormalizeDate(dateString);
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Writes the attribute out to the XMLWriter
        /// </summary>
        /// <param name="writer">XMLWriter to write to</param>
        public override void Write(XmlWriter writer, bool writeSources)
        {
            writer.WriteStartElement("date");
            writer.WriteAttributeString("q", this.Rank.ToString());
            writer.WriteAttributeString("t", Attribute.GetEventTypeString(this.type));
            if (dateString != null) writer.WriteAttributeString("v", this.dateString);
            writer.WriteAttributeString("n", this.date.ToString());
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
                return ((this.date.Year != 0) ? 334 : 0) +
                    ((this.date.Month != 0) ? 333 : 0) +
                    ((this.date.Day != 0) ? 333 : 0);
            }
        }

        /// <summary>
        /// Gets the string representation of the date.
        /// </summary>
        /// <value>The string representation of the date.</value>
        public string DateString
        {
            get { return dateString; }
        }

        /// <summary>
        /// Gets the normalized date.
        /// </summary>
        /// <value>The normalized date.</value>
        public NormalizedDate Date
        {
            get { return date; }
        }

        #endregion

        #region Public Statics

        #region BestAttribute Accessors

        /// <summary>
        /// Gets the best "year" value among the possible date attributes.
        /// </summary>
        /// <param name="attributes">The attributes to search.</param>
        /// <param name="type">Type of attribute desired.</param>
        /// <returns>The year of the best date; otherwise, 0.</returns>
        public static int GetBestYear(AttributeCollection attributes, AttributeType type)
        {
            int year = 0;
            EventDate ed = (EventDate) attributes.GetBestAttribute(type);
            if (ed != null)
            {
                year = ed.Date.Year;
            }
            return year;
        }
        #endregion

        /// <summary>
        /// Defines the equals operator for event dates.
        /// </summary>
        /// <param name="date1">The date1.</param>
        /// <param name="date2">The date2.</param>
        /// <returns></returns>
        public static bool operator ==(EventDate date1, EventDate date2)
        {
            if (date1 as object == date2 as object) return true;
            if (date1 as object == null || date2 as object == null) return false;
            return date1.Equals(date2);
        }

        /// <summary>
        /// Defines the not equals operator for event dates.
        /// </summary>
        /// <param name="date1">The date1.</param>
        /// <param name="date2">The date2.</param>
        /// <returns></returns>
        public static bool operator !=(EventDate date1, EventDate date2)
        {
            return !(date1 == date2);
        }

        /// <summary>
        /// Determines whether the specified object is equal to this object.
        /// </summary>
        /// <param name="obj">The object to compare to.</param>
        public override bool Equals(object obj)
        {
            bool result = false;
            EventDate eventDate = obj as EventDate;
            if (eventDate != null)
            {
                result = eventDate.date == this.date;
            }
            return result;
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return date.GetHashCode();
        }

        /// <summary>
        /// Converts this attribute to a string.
        /// </summary>
        /// <returns>A string representing this attribute.</returns>
        public override string ToString()
        {
            return date.ToString();
        }

        #endregion

        #region Private Statics

        /// <summary>
        /// A list of attribute types which deal with specific events.
        /// </summary>
        private static AttributeType[] DateTypes = new AttributeType[] { AttributeType.BirthDate, AttributeType.MarriageDate, AttributeType.DeathDate, AttributeType.ResidenceDate };

        #endregion
    }
}
