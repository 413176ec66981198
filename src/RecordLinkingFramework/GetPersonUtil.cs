/*
 * Loads each '+'-separated record in the "people" option into one ConsolidationTable. It then
 * writes them to the console as indented XML, with their parent and marriage relations. The
 * "sources" option, read with bool.Parse and defaulting to false, controls whether source details
 * are included.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework
{
	internal class GetPersonUtil : RecordLinkingUtilBase
	{
		private string peopleString;
		private bool includeSources;

		public GetPersonUtil(string config, string reportingLevelString): base(config, reportingLevelString)
		{
			peopleString = GetConfigString("people");
			includeSources = GetConfigBool("sources", false);
		}

		protected override void RunUtil()
		{
            List<Person> people = new List<Person>();
			ConsolidationTable consolidationTable = new ConsolidationTable(componentManager);
			string[] peopleStrings = peopleString.Split('+');
			foreach(string sourceString in peopleStrings)
			{
				Person person = consolidationTable.GetPerson(new SourceRecord(sourceString));
				people.Add(person);
			}
			XmlTextWriter xmlWriter = new XmlTextWriter(Console.Out);
			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.QuoteChar = '\'';
			RecordLinkingUtil.WritePeople(consolidationTable, xmlWriter, people, includeSources);
		}
	}
}
