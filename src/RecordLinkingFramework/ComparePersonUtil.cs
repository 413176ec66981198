/*
 * Compares one person record against others and prints each comparison score. The "people" option
 * is either the path of an existing file, where each non-empty line is a '+'-separated list, or
 * itself such a list. Each list goes to Run, which uses its own new ConsolidationTable.
 */
using System;
using System.IO;
using SharedUtility;

namespace RecordLinkingFramework
{
	internal class ComparePersonUtil : RecordLinkingUtilBase
	{
		public ComparePersonUtil(string config, string reportingLevelString): base(config, reportingLevelString)
		{
		}

		protected override void RunUtil()
		{
			string peopleString = GetConfigString("people");
			// A value that names an existing file is read line by line; any other value is treated
			// as the list itself, and only that form prints timing.
			if(File.Exists(peopleString))
			{
				FileStream stream = File.OpenRead(peopleString);
				using StreamReader reader = new StreamReader(stream);
				string line;
				while((line = reader.ReadLine()) != null)
				{
					if(line.Length > 0)
						Run(line.Split('+'), false);
				}
			}
			else
			{
				Run(peopleString.Split('+'), true);
			}
		}

		private void Run(string[] peopleStrings, bool displayTime)
		{
			ConsolidationTable consolidationTable = new ConsolidationTable(componentManager);
            DateTime profileStartTime = DateTime.Now;
			Person firstPerson = consolidationTable.GetPerson(new SourceRecord(peopleStrings[0]));
            // The first record is the anchor: for "a+b+c" it is compared with b and then with c,
            // which prints two lines. A first person with no attributes, marriages or parents is
            // reported as not found instead.
            if (firstPerson.Attributes.Count != 0 || firstPerson.Marriages.Count != 0 || firstPerson.Parents.Count != 0)
            {
                for (int personNum = 1; personNum < peopleStrings.Length; personNum++)
                {
                    Person secondPerson = consolidationTable.GetPerson(new SourceRecord(peopleStrings[personNum]));
                    int probability = componentManager.ComparisonEngine.ComparePeople(consolidationTable, firstPerson, secondPerson);
                    Console.WriteLine(firstPerson.ToString() + " " + secondPerson.ToString() + " = " + probability.ToString());
                }
            }
            else
            {
                Console.WriteLine(peopleStrings[0] + ProjectStrings.WasNotFoundOrContainsNoInformation);
            }

			if(displayTime)
				PrintTime("Profile", profileStartTime, 1);
		}
	}
}
