using System;
using System.Collections.Generic;
using System.Xml;

using SharedUtility;

namespace RecordLinkingFramework
{
  /// <summary>
  /// This class represents a full name as a given name and a surname. The first and last part of the given name make up 
  /// the first and middle parts of the name, anything else is ignored.  The last name represents the surname.
  /// </summary>
  public class NameAttribute : ComparisonAttribute
  {
    /// <summary>
    /// CleanName drops these titles when a name has more than one part. They are matched in lower
    /// case after punctuation is removed.
    /// </summary>
    private static string[] InvalidNamesList = { "president", "mr", "miss", "mister", "king", "queen", "prince", "princess", "baron", "duke" };
    /// <summary>
    /// Used as a set. Every value is null and only the keys matter.
    /// </summary>
    private static Dictionary<string, string> InvalidNames;
    private static readonly char[] SpaceChars = { ' ', '-' };

    private string givenName;
    private string surname;

    /// <summary>
    /// Int32.MinValue means completeness is not computed yet. Both name setters reset it to this
    /// value.
    /// </summary>
    private int completeness = Int32.MinValue;

    static NameAttribute()
    {
      InvalidNames = new Dictionary<string, string>();
      foreach (string name in InvalidNamesList)
        InvalidNames.Add(name, null);
    }

    /// <summary>
    /// Create an empty name
    /// </summary>
    public NameAttribute()
    {
    }

    /// <summary>
    /// Create a name based on the Xml contained in this element.
    /// </summary>
    /// <param name="sourceElement"></param>
    public NameAttribute(XmlElement sourceElement)
      : base(sourceElement)
    {
      this.GivenName = XmlUtil.GetAttributeValue((XmlNode)sourceElement, "g", null);
      this.Surname = XmlUtil.GetAttributeValue((XmlNode)sourceElement, "s", null);
    }

    public override void Write(XmlWriter writer, bool writeSources)
    {
      writer.WriteStartElement("name");
      writer.WriteAttributeString("q", Rank.ToString());
      if (givenName != null)
        writer.WriteAttributeString("g", givenName);
      if (surname != null)
        writer.WriteAttributeString("s", surname);

      if (writeSources)
				SourceRecord.WriteSources(Sources, writer);
      
      writer.WriteEndElement();
    }

    /// <summary>
    /// This is the given name of the person.
    /// </summary>
    public string GivenName
    {
      get { return givenName; }
      // Null or empty becomes null. CleanName can also return null, e.g. for ".".
      set { givenName = ((value == null) || (value.Length == 0)) ? null : CleanName(value); completeness = Int32.MinValue; }
    }

    /// <summary>
    /// This is the surname of the person.
    /// </summary>
    public string Surname
    {
      get { return surname; }
      set { surname = ((value == null) || (value.Length == 0)) ? null : CleanName(value); completeness = Int32.MinValue; }
    }

    /// <summary>
    /// Compares two name attributes based on surnames and given names (and middle initials). 
    /// </summary>
    public static bool operator ==(NameAttribute name1, NameAttribute name2)
    {
      if ((object)name1 == (object)name2)
        return true;
      if ((object)name1 == null || (object)name2 == null)
        return false;
      return name1.Equals(name2);
    }

    /// <summary>
    /// Compares two name attributes based on surnames and given names (and middle initials). 
    /// </summary>
    public static bool operator !=(NameAttribute name1, NameAttribute name2)
    {
      return !(name1 == name2);
    }

    /// <summary>
    /// Compares two name attributes based on surnames and given names (and middle initials). 
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object obj)
    {
      bool retValue = false;
      NameAttribute name = obj as NameAttribute;
      if (name != null)
        retValue = (name.surname == surname) &&
                   (name.givenName == givenName);
      return retValue;
    }

    public override int GetHashCode()
    {
      // Hashes only the surname. Names that are Equal share a surname, so they always hash alike.
      return surname == null ? 0 : surname.GetHashCode();
    }

    /// <summary>
    /// This functions returns this form of a name: givenName + ' ' + surname.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      if ((givenName != null) && (surname != null))
        return givenName + " " + surname;
      if (givenName != null)
        return givenName;
      return surname;
    }

    public override AttributeType Description
    {
      get { return AttributeType.Name; }
    }

    public override int Completeness
    {
      get
      {
        // Each of surname and given name adds 500, for at most 1000. A given name under 4
        // characters scores only if one space-separated part has more than one character: "J R"
        // gives 0, "Al" gives 500.
        if (completeness == Int32.MinValue)
        {
          completeness = 0;

          if (givenName != null)
          {
            bool addScore = true;

            if (givenName.Length < 4)
            {
              addScore = false;
              string[] s = givenName.Split(' ');

              foreach (string t in s)
              {
                if (t.Trim().Length > 1)
                {
                  addScore = true;
                  break;
                }
              }
            }
            if (addScore)
              completeness += 500;
          }

          if (surname != null)
            completeness += 500;
        }
        return completeness;
      }
    }


    /// <summary>
    /// Remove any punctuation or reserved characters from the name.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    private string CleanName(string name)
    {
      // clean reserved characters (space and hyphens) out of the name
      string[] names = name.Split(NameAttribute.SpaceChars, StringSplitOptions.RemoveEmptyEntries);

      // take all but the junk out of the names
      System.Text.StringBuilder oneName = new System.Text.StringBuilder();
      System.Text.StringBuilder fullName = new System.Text.StringBuilder();

      // Splits on spaces and hyphens, strips punctuation and rejoins with single spaces. "Mr.
      // John-Paul" becomes "John Paul".
      foreach (string nm in names)
      {
        oneName.Length = 0;
        foreach (char c in nm)
        {
          // remove punctuation
          if (Char.IsPunctuation(c))
            continue;

          oneName.Append(c);
        }

        if (oneName.Length > 0)
        {
          string s = oneName.ToString();
          // names.Length counts the raw parts before punctuation is removed. So "King" alone is
          // kept, but "Mr Smith" loses "Mr".
          if ((names.Length == 1) || (!NameAttribute.InvalidNames.ContainsKey(s.ToLower())))
          {
            // put this back together
            if (fullName.Length > 0)
              fullName.Append(' ');
            fullName.Append(oneName.ToString());
          }
        }
      }

      // Nothing left after cleaning gives null, never an empty string.
      if (fullName.Length <= 0)
        return null;

      return fullName.ToString();
    }
  }
}
