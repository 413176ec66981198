namespace RecordLinkingFramework
{
    #region Using Directives

    using System;
    using System.Xml;

    using SharedUtility;

    #endregion

    /// <summary>
    /// Gender attribute.
    /// </summary>
    public class GenderAttribute : Attribute
    {
        #region Private Members

        private bool male;

        #endregion

        #region Constructors
        
        public GenderAttribute()
        {
        }
        
        /// <summary>
        /// Initializes a new sinstance of the GenderAttribute class using the given source element.
        /// </summary>
        /// <param name="sourceElement">The source element.</param>
        /// <exception cref="FormatException"></exception>
        public GenderAttribute(XmlElement sourceElement) : base(sourceElement)
        {
            this.male = String.Equals(XmlUtil.GetAttributeValue(sourceElement, "g"), "m", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Writes this object to the given content writer.
        /// </summary>
        /// <param name="writer">The writer to write to.</param>
        public override void Write(XmlWriter writer, bool writeSources)
        {
            writer.WriteStartElement("gender");
            writer.WriteAttributeString("q", this.Rank.ToString());
            writer.WriteAttributeString("g", this.male ? "m" : "f");
            if (writeSources)
            {
                SourceRecord.WriteSources(this.Sources, writer);
            }
            writer.WriteEndElement();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the description of the attribute.
        /// </summary>
        /// <value>The description of the attribute.</value>
        public override AttributeType Description
        {
            get { return AttributeType.Gender; }
        }

        /// <summary>
        /// Gets a value indicating how complete the information in this attribute is.
        /// </summary>
        /// <value>A completeness value ranging from 0 to 1000.</value>
        public override int Completeness
        {
            get { return 1000; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="GenderAttribute"/> object is Male.
        /// </summary>
        /// <value><see langword="true"/> if male; otherwise, <see langword="false"/>.</value>
        public bool Male
        {
            get { return this.male; }
            set { this.male = value; }
        }

        #endregion

        #region Public Statics

        /// <summary>
        /// Defines the equals operator for genders.
        /// </summary>
        /// <param name="gender1">The gender1.</param>
        /// <param name="gender2">The gender2.</param>
        /// <returns></returns>
        public static bool operator ==(GenderAttribute gender1, GenderAttribute gender2)
        {
            if (gender1 as object == gender2 as object) return true;
            if (gender1 as object == null || gender2 as object == null) return false;
            return gender1.Equals(gender2);
        }

        /// <summary>
        /// Defines the not equals operator for genders.
        /// </summary>
        /// <param name="gender1">The gender1.</param>
        /// <param name="gender2">The gender2.</param>
        /// <returns></returns>
        public static bool operator !=(GenderAttribute gender1, GenderAttribute gender2)
        {
            return !(gender1 == gender2);
        }

        /// <summary>
        /// Determines whether the specified object is equal to this object.
        /// </summary>
        /// <param name="obj">The object to compare to.</param>
        public override bool Equals(object obj)
        {
            bool result = false;
            GenderAttribute gender = obj as GenderAttribute;
            if (gender != null)
            {
                result = gender.male == this.male;
            }
            return result;
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return male.GetHashCode();
        }

        /// <summary>
        /// Converts this attribute to a string.
        /// </summary>
        public override string ToString()
        {
            return male ? "m" : "f";
        }

        #endregion
    }
}
