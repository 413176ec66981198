/*
 * Holds name/value options read from the "option" child elements of an XML configuration element,
 * given either as an element or as XML text. Lookups return a default when a name is absent. The
 * typed getters parse the stored text and throw on malformed values.
 */
using System.Xml;
using SharedUtility;
using System.Collections.Generic;
using System.IO;

namespace RecordLinkingFramework
{
	public class RecordLinkingOptions
	{
		private Dictionary<string, string> options = new Dictionary<string,string>();

		public RecordLinkingOptions(string optionsString)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(new StringReader(optionsString));
			LoadOptions(doc.DocumentElement);
		}

		public RecordLinkingOptions(XmlElement optionElement)
		{
			LoadOptions(optionElement);
		}

		private void LoadOptions(XmlElement optionsElement)
		{
			XmlNodeList optionList = optionsElement.SelectNodes("./option");
			foreach(XmlElement optionElement in optionList)
			{
				string name = XmlUtil.GetAttributeValue(optionElement, "name");
				string val = XmlUtil.GetAttributeValue(optionElement, "value");
				// Dictionary.Add throws on a repeated name, so each option may appear only once.
				options.Add(name, val);
			}
		}

		public string GetOption(string name)
		{
			string val = GetOption(name, null);
			// This single-argument overload is the required form: a missing name throws instead of
			// returning null.
			if(val == null) throw new System.Exception(ProjectStrings.RequiredOption + name + ProjectStrings.WasNotFoundInTheConfiguration);
			return val;
		}

		public string GetOption(string name, string defaultValue)
		{
			string val;
			if(!options.TryGetValue(name, out val)) val = defaultValue;
			return val;
		}
		
		public int GetOptionInt(string name, int defaultValue)
		{
			int val = defaultValue;
			string strVal = GetOption(name, null);
			if(strVal != null) val = int.Parse(strVal);
			return val;
		}

		public bool GetOptionBool(string name, bool defaultValue)
		{
			bool val = defaultValue;
			string strVal = GetOption(name, null);
			if(strVal != null) val = bool.Parse(strVal);
			return val;
		}
	}
}
