using System;
using System.Xml;

using SharedUtility;

namespace RecordLinkingFramework
{
	public abstract class Attribute
	{
    private int rank;
		private UniqueList<SourceRecord> sources = new UniqueList<SourceRecord>();

    public abstract void Write(XmlWriter writer, bool writeSources);
    public abstract AttributeType Description {get;}
    public abstract int Completeness { get; }

    /// <summary>
		/// Create a new attribute.
		/// </summary>
    protected Attribute() 
    { 
      this.rank = 0; 
    }

		/// <summary>
		/// Create an Attribute with the informatino from this Xml element.
		/// </summary>
		/// <param name="sourceElement">Xml element that contains the data needed to create this Attribute.</param>
		protected Attribute(XmlElement sourceElement)
		{
      Rank = XmlUtil.GetAttributeInt(sourceElement, "q");

			foreach (XmlElement child in sourceElement.ChildNodes)
			{
        // Child elements with any other name are skipped. Duplicate sources are removed by
        // UniqueList.Add.
        if (child.Name == "source")
          sources.Add(new SourceRecord(child));
			}
		}

    /// <summary>
    /// Probability attribute is accurate.
    /// </summary>
    public int Rank
    {
      get { return rank; }
      set { rank = value; }
    }

    public UniqueList<SourceRecord> Sources
    {
      get { return sources; }
    }

    public static bool operator ==(Attribute attribute1, Attribute attribute2)
    {
      // A reference check comes first, so the same instance or two nulls are equal without calling
      // Equals, which the base class throws from.
      if ((object)attribute1 == (object)attribute2)
        return true;
      // The casts to object keep this from calling the operator again. A null on only one side is
      // unequal.
      if ((object)attribute1 == null || (object)attribute2 == null)
        return false;
      // This goes to the derived override, so every concrete subclass must override Equals or this
      // line throws.
      return attribute1.Equals(attribute2);
    }

    public static bool operator !=(Attribute attribute1, Attribute attribute2)
    {
      return !(attribute1 == attribute2);
    }

    /// <summary>
    /// Compares two Attribute objects for equals based on only the values within the attribute. For example, Name.Given == Name.Given and Name.Surname == Name.Surname.
    /// This method can't do it's work as the derived class will take care of this.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object obj)
    {
      // Derived attributes must override this. Both == and != end up here when they are not
      // overridden.
      throw new Exception(ProjectStrings.EqualsShouldNeverBeCalledOnTheBaseAttributeClass);
    }

    public override int GetHashCode()
    {
      throw new Exception(ProjectStrings.GetHashCodeShouldNeverBeCalledOnTheBaseAttributeClass);
    }

    protected static string GetEventTypeString(EventType type)
    {
      // Each code is one lowercase letter that GetEventType reads back, so keep both switches in
      // step.
      switch (type)
      {
        case EventType.Birth:
          return "b";
        case EventType.Marriage:
          return "m";
        case EventType.Death:
          return "d";
        case EventType.Residence:
          return "r";
        default:
          throw new Exception(ProjectStrings.UnknownType + type.ToString());
      }   
    }

    protected static EventType GetEventType(string type)
    {
      // Only the first character is read, and case is ignored, so "Birth" and "b" both give Birth.
      // An empty string fails on the index before the switch.
      switch (Char.ToLower(type[0]))
      {
        case 'b':
          return EventType.Birth;
        case 'm':
          return EventType.Marriage;
        case 'd':
          return EventType.Death;
        case 'r':
          return EventType.Residence;
        default:
          throw new Exception(ProjectStrings.UnknownType + type);
      }
    }
  }

  public abstract class ComparisonAttribute : Attribute
  {
    protected ComparisonInformation comparisonInformation;

    public ComparisonAttribute()
      : base()
    { }

    public ComparisonAttribute(XmlElement sourceElement)
      : base(sourceElement)
    { }

    public ComparisonInformation ComparisonInformation
    {
      get { return comparisonInformation; }
      set { comparisonInformation = value; }
    }
  }
}
