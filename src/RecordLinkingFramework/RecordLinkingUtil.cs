/*
 * Hosts the command-line entry point and shared helpers. Main maps the command name to a
 * RecordLinkingUtilBase subclass and runs it. The other methods format person attributes and write
 * people and their relations as XML. They also send a request over a TCP socket and read back an
 * XML reply that ends with a package closing tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework
{
	internal static class RecordLinkingUtil
	{
		// Runs a command: RecordLinkingFramework <Command> "<name=value;name=value...>" [ReportingLevel]
		public static int Main(string[] args)
		{
			// Reflection turns "ComparePerson" into RecordLinkingFramework.ComparePersonUtil. With
			// fewer than two arguments utilType stays null, so the usage text is printed.
			Type utilType = args.Length < 2 ? null : Type.GetType("RecordLinkingFramework." + args[0] + "Util");
			if(utilType == null || !typeof(RecordLinkingUtilBase).IsAssignableFrom(utilType))
			{
				Console.Error.WriteLine("Usage: RecordLinkingFramework <Command> \"<name=value;name=value...>\" [ReportingLevel]");
				Console.Error.WriteLine("Commands: ComparePerson, GetPerson, GetPartition, TestCompare, GenerateData, ConvertGedcom");
				return 1;
			}
			try
			{
				// The constructor receives the config string and the reporting level, which
				// defaults to "Info". Reflection wraps constructor failures, so GetBaseException
				// is used to print the innermost message.
				RecordLinkingUtilBase util = (RecordLinkingUtilBase) Activator.CreateInstance(utilType, args[1], args.Length > 2 ? args[2] : "Info");
				util.RunTest();
				return 0;
			}
			catch(Exception e)
			{
				Console.Error.WriteLine(e.GetBaseException().Message);
				return 1;
			}
		}

		public static string GetName(Person person)
		{
			// Falls back to the source identifier when the person has no name attribute.
			string name = person.Source.ToString();
			NameAttribute nameAttribute = (NameAttribute) person.Attributes.GetBestAttribute(AttributeType.Name);
			if(nameAttribute != null) name = nameAttribute.ToString();
			return name;
		}

		public static string GetDateAttribute(Person person, AttributeType type)
		{
			string result = string.Empty;
			EventDate eventDate = (EventDate) person.Attributes.GetBestAttribute(type);
			if(eventDate!=null && eventDate.Date !=null) 
				result = string.Format("{0}/{1}/{2}", eventDate.Date.Year, eventDate.Date.Month, eventDate.Date.Day);
			return result;
		}

		public static string GetPlaceAttribute(Person person, AttributeType type)
		{
			string result = string.Empty;
			EventPlace eventPlace = (EventPlace) person.Attributes.GetBestAttribute(type);
			if(eventPlace!=null && eventPlace.Place !=null) 
				result = eventPlace.Place.BestPlace.ToString();
			return result;
		}

		// Writes all the people in the specified group of people and their parent and marriage relations
		public static void WritePeople(ConsolidationTable consolidationTable, XmlWriter writer, ICollection<Person> people, bool includeSources)
		{
			// Relations are gathered while the people are written, so all relation elements follow
			// all person elements.
			UniqueList<FamilyRelation> marriages = new UniqueList<FamilyRelation>();
			// First write the people and collect all their relations
			foreach(Person person in people)
			{
				person.Write(writer, includeSources);
				foreach(FamilyRelation parent in person.Parents)
					marriages.Add(parent);
				foreach(FamilyRelation marriage in person.Marriages)
					marriages.Add(marriage);
			}
			// Now write all the marriages.
			foreach(FamilyRelation marriage in marriages)
				marriage.Write(writer, true);
		}
		
		private static byte[] endDelimiter = Encoding.UTF8.GetBytes("</package>");
		public static XmlElement MakeGravityRequest(Socket gravityServer, string requestMessage)
		{
			byte[] buffer = Encoding.UTF8.GetBytes(requestMessage);
			gravityServer.Send(buffer);

			StringBuilder responseBuffer = new StringBuilder();
			// Counts how many consecutive received bytes match the delimiter. A byte that does not
			// match resets the count to zero, and reading ends once the whole delimiter has
			// matched.
			int endMatchIndex = 0;
			byte[] singleByteBuffer = new byte[1];
			// The decoder keeps partial UTF-8 sequences between single-byte calls, so a multi-byte
			// character is emitted only when complete; two slots fit a surrogate pair.
			char[] receivedChars = new char[2];
			Decoder decoder = Encoding.UTF8.GetDecoder();
			while(endMatchIndex != endDelimiter.Length)
			{
				int returnedLength = gravityServer.Receive(singleByteBuffer);
				// Receiving zero bytes means the peer closed the connection before the delimiter
				// arrived.
				if(returnedLength == 0) throw new Exception(ProjectStrings.ConnectionClosedWithoutCompletingResponse);
				byte receivedByte = singleByteBuffer[0];
				endMatchIndex = receivedByte == endDelimiter[endMatchIndex] ? endMatchIndex + 1 : 0;
				responseBuffer.Append(receivedChars, 0, decoder.GetChars(singleByteBuffer, 0, 1, receivedChars, 0));
			}
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(new StringReader(responseBuffer.ToString()));
			return doc.DocumentElement;
		}

		public static Socket ConnectToGravityServer(string serverString)
		{
			int port = 50000;
			// "host:6000" gives host "host" and port 6000; without a colon the port stays 50000.
			int split = serverString.IndexOf(':');
			if(split != -1)
			{
				port = int.Parse(serverString.Substring(split + 1));
				serverString = serverString.Substring(0, split);
			}
			// Use the first ip address
			System.Net.IPAddress ipAddress = System.Net.Dns.GetHostAddresses(serverString)[0];
			System.Net.IPEndPoint serverEndPoint = new System.Net.IPEndPoint(ipAddress, port);

			Socket gravityServer = new Socket(serverEndPoint.AddressFamily, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
			gravityServer.SendTimeout = 60000;
			gravityServer.ReceiveTimeout = 180000;
			try
			{
				gravityServer.Connect(serverEndPoint);
			}
			catch
			{
				// Closing the socket before rethrowing releases it when the connection fails.
				gravityServer.Close();
				throw;
			}
			return gravityServer;
		}
	}
}
