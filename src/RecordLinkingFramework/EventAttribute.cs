namespace RecordLinkingFramework
{
    #region Using Directives

    using System;
    using System.Xml;

    using SharedUtility;

    #endregion

    /// <summary>
    /// Base abstract class defining an event attribute for an individual (either a date or a place)
    /// </summary>
    public abstract class EventAttribute : ComparisonAttribute
    {
        #region Protected Members

        /// <summary>
        /// The type of event
        /// </summary>
        protected EventType type;

        /// <summary>
        /// The actual type of attribute
        /// </summary>
        protected AttributeType description;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the EventAttribute class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="attributeTypes">A list of attribute types to match to the event type.</param>
        public EventAttribute(EventType type, AttributeType [] attributeTypes)
        {
            this.type = type;
            this.description = attributeTypes[ (int)type ];
        }

        /// <summary>
        /// Initializes a new instance of the EventAttribute class.
        /// </summary>
        /// <param name="sourceElement">The XmlElement to serialize from.</param>
        /// <param name="attributeTypes">A list of attribute types to match to the event type.</param>
        public EventAttribute(XmlElement sourceElement, AttributeType [] attributeTypes) : base(sourceElement)
        {
            this.type = Attribute.GetEventType(XmlUtil.GetAttributeValue(sourceElement, "t"));
            this.description = attributeTypes[ (int)type ];
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public EventType Type
        {
            get { return this.type; }
        }

        /// <summary>
        /// Gets the description of the attribute.
        /// </summary>
        /// <value>The description of the attribute.</value>
        public override AttributeType Description
        {
            get { return this.description; }
        }

        #endregion
    }
}
