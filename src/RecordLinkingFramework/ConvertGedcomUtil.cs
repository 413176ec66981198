/*
 * Converts the "source" GEDCOM input into XML. The constructor builds the GedcomSerializer and
 * picks the output: a new or truncated file when "output" is set, and the console otherwise.
 * RunUtil parses everything and writes one "people" root holding every person and then every
 * marriage, both with sources.
 */
using System;
using System.IO;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework
{
	internal class ConvertGedcomUtil : RecordLinkingUtilBase
	{
		private GedcomSerializer serializer;
		private TextWriter textWriter = Console.Out;
		public ConvertGedcomUtil(string config, string reportingLevelString): base(config, reportingLevelString)
		{
			serializer = new GedcomSerializer(GetConfigString("source"), componentManager);
			string outPath = GetConfigString("output", null);
			if(outPath != null)
			{
				FileStream outputStream = File.Open(outPath, FileMode.Create, FileAccess.Write);
				textWriter = new StreamWriter(outputStream);
			}
		}

		protected override void RunUtil()
		{
			FamilyRelation[] marriages;
			Person[] allPeople;
			serializer.Parse(out allPeople, out marriages);
			XmlTextWriter xmlWriter = new XmlTextWriter(textWriter);
			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.QuoteChar = '\'';
			xmlWriter.IndentChar = ' ';
			xmlWriter.WriteStartElement("people");
			foreach(Person person in allPeople)
			{
				person.Write(xmlWriter, true);
			}
			foreach(FamilyRelation marriage in marriages)
			{
				marriage.Write(xmlWriter, true);
			}
			xmlWriter.WriteEndElement();
			// Both cases need the flush, but only a file writer is closed, so the console stays
			// usable.
			textWriter.Flush();
			if(textWriter != Console.Out)
				textWriter.Close();
		}
	}
}
