// Stand-in for the Gravity search server (its collators, document stores and "Ra" statistics server), which
// can't be had here. It answers on a loopback TCP port what RecordLinkingFramework asks of Gravity:
// GetDocument, DoGlobalQuery (the "(rank ...)" queries of GravityQueryGenerator) and GetStatistics (type 3),
// for the documents of a data file. A request is a pool letter ('c', 'd' or 's') and a <package> element; it is
// answered with <package><response>...</response></package>, several requests to a connection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace GravityStandIn
{
	public class GravityServer : StandIn.LoopbackServer
	{
		private readonly List<XmlElement> documents = new List<XmlElement>();
		private readonly string farm;

		public GravityServer(string documentsFile, string farm)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(documentsFile);
			foreach (XmlElement d in doc.DocumentElement.SelectNodes("d"))
			{
				documents.Add(d);
			}
			this.farm = farm;
		}

		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 50000;
			string farm = args.Length > 1 ? args[1] : "farm";
			string file = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "documents.xml");
			new GravityServer(file, farm).Start(port);
			Console.WriteLine("Gravity stand-in on 127.0.0.1:{0}, farm {1}", port, farm);
			Thread.Sleep(Timeout.Infinite);
		}

		protected override void Serve(TcpClient client)
		{
			Socket socket = client.Client;
			byte[] end = Encoding.ASCII.GetBytes("</package>");
			List<byte> request = new List<byte>();
			byte[] buffer = new byte[1];
			while (socket.Receive(buffer) == 1)
			{
				request.Add(buffer[0]);
				if (request.Count > end.Length && EndsWith(request, end))
				{
					string text = Encoding.UTF8.GetString(request.ToArray()).TrimStart();
					request.Clear();
					socket.Send(Encoding.UTF8.GetBytes("<package><response>" + Answer(text) + "</response></package>"));
				}
			}
		}

		private static bool EndsWith(List<byte> data, byte[] end)
		{
			for (int i = 0; i < end.Length; i++)
			{
				if (data[data.Count - end.Length + i] != end[i])
				{
					return false;
				}
			}
			return true;
		}

		private string Answer(string text)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(text.Substring(1));
				XmlElement request = (XmlElement) doc.SelectSingleNode("/package/request");
				string command = request == null ? null : request.GetAttribute("command");
				switch (text[0] + ":" + command)
				{
					case "d:GetDocument":
						return GetDocuments(request);
					case "c:DoGlobalQuery":
						return DoGlobalQuery(request);
					case "s:GetStatistics":
						return GetStatistics(request);
				}
				return Exception("UnknownCommand", "Unknown command: " + text[0] + " " + command);
			}
			catch (Exception e)
			{
				return Exception("BadRequest", e.Message);
			}
		}

		private static string Exception(string type, string message)
		{
			return "<exception type='" + type + "' message='" + SecurityElement.Escape(message) + "' />";
		}

		private string GetDocuments(XmlElement request)
		{
			StringBuilder response = new StringBuilder();
			foreach (XmlElement asked in request.SelectNodes("doc"))
			{
				string key = asked.HasAttribute("rec-id") ? "rec-id" : "persistent-id";
				XmlElement found = documents.Find(d => d.GetAttribute("dbid") == asked.GetAttribute("dbid") && d.GetAttribute(key) == asked.GetAttribute(key));
				if (found == null)
				{
					return Exception("DocumentNotFound", "No document " + key + " " + asked.GetAttribute(key) + " in database " + asked.GetAttribute("dbid"));
				}
				response.Append(found.OuterXml);
			}
			return response.ToString();
		}

		private string GetStatistics(XmlElement request)
		{
			if (Param(request, "type") != "3")
			{
				return Exception("UnknownStatistics", "Unknown statistics type " + Param(request, "type"));
			}
			string address = "127.0.0.1:" + Port;
			return "<statistics><statistics name='" + farm + "'><stat name='Collator' value='" + address + "' /><stat name='DocumentStore' value='" + address + "' /></statistics></statistics>";
		}

		private static string Param(XmlElement request, string name)
		{
			XmlElement param = (XmlElement) request.SelectSingleNode("param[@name='" + name + "']");
			return param == null ? null : param.GetAttribute("value");
		}

		private string DoGlobalQuery(XmlElement request)
		{
			List<object> query = (List<object>) Parse(Param(request, "query"));
			string databases = Param(request, "databases");
			string categories = Param(request, "categories");
			int minScore = int.Parse(Param(request, "min-score") ?? "0");
			int maxResults = int.Parse(Param(request, "max-results") ?? "20");
			List<KeyValuePair<XmlElement, int>> results = new List<KeyValuePair<XmlElement, int>>();
			foreach (XmlElement d in documents)
			{
				if ((databases == null || Array.IndexOf(databases.Split('|'), d.GetAttribute("dbid")) >= 0) &&
					(categories == null || Array.IndexOf(categories.Split('|'), d.GetAttribute("category")) >= 0))
				{
					int score = Score(query, d);
					if (score >= minScore)
					{
						results.Add(new KeyValuePair<XmlElement, int>(d, score));
					}
				}
			}
			results.Sort((a, b) => b.Value.CompareTo(a.Value));
			StringBuilder response = new StringBuilder();
			for (int i = 0; i < results.Count && i < maxResults; i++)
			{
				response.AppendFormat("<query-result rec-id='{0}' dbid='{1}' score='{2}' />", results[i].Key.GetAttribute("rec-id"), results[i].Key.GetAttribute("dbid"), results[i].Value);
			}
			return response.ToString();
		}

		// The share of the query's weight that the document matches, from 0 to 1000.
		private static int Score(List<object> query, XmlElement d)
		{
			double total = 0;
			double matched = 0;
			for (int i = 1; i < query.Count; i++)
			{
				List<object> term = (List<object>) query[i];
				List<object> weighted = Find(term, "weight");
				double weight = weighted == null ? 100 : double.Parse((string) weighted[1], CultureInfo.InvariantCulture);
				total += weight;
				matched += weight * Match(term, d);
			}
			return total == 0 ? 0 : (int) (1000 * matched / total);
		}

		private static double Match(List<object> term, XmlElement d)
		{
			List<object> field = Find(term, "field");
			if (field != null)
			{
				foreach (XmlElement f in Fields(d, (string) field[1]))
				{
					foreach (string word in Text(f).Split(' '))
					{
						if (string.Equals(word, (string) field[2], StringComparison.OrdinalIgnoreCase))
						{
							return 1;
						}
					}
				}
				return 0;
			}
			List<object> range = Find(term, "range");
			if (range != null)
			{
				double window = double.Parse((string) term[1], CultureInfo.InvariantCulture);
				int from = int.Parse((string) range[2]);
				int to = int.Parse((string) range[3]);
				double best = 0;
				foreach (XmlElement f in Fields(d, (string) range[1]))
				{
					Match year = Regex.Match(f.InnerText, @"\b\d{4}\b");
					if (year.Success)
					{
						int value = int.Parse(year.Value);
						int distance = value < from ? from - value : value > to ? value - to : 0;
						best = Math.Max(best, Math.Max(0, 1 - distance / window));
					}
				}
				return best;
			}
			List<object> location = Find(term, "location");
			if (location != null)
			{
				string placeId = (string) Find(location, "place-id")[1];
				foreach (XmlElement f in Fields(d, (string) location[1]))
				{
					if (f.SelectSingleNode("descendant-or-self::f[@gpid='" + placeId + "']") != null)
					{
						return 1;
					}
				}
			}
			return 0;
		}

		// The document's fields with a query field id: the document field id with its top bit set.
		private static IEnumerable<XmlElement> Fields(XmlElement d, string queryField)
		{
			uint id = Convert.ToUInt32(queryField.Split('-')[0], 16) & 0x7FFFFFFF;
			foreach (XmlElement f in d.SelectNodes("descendant::f"))
			{
				if (Convert.ToUInt32(f.GetAttribute("id"), 16) == id)
				{
					yield return f;
				}
			}
		}

		private static string Text(XmlElement f)
		{
			XmlNode form = f.SelectSingleNode("r[@type='1']");
			return form == null ? "" : form.InnerText;
		}

		// The term of the expression (or the expression itself) that starts with the name.
		private static List<object> Find(List<object> expression, string name)
		{
			if (expression.Count > 0 && (expression[0] as string) == name)
			{
				return expression;
			}
			foreach (object item in expression)
			{
				List<object> list = item as List<object>;
				List<object> found = list == null ? null : Find(list, name);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		// Parses an s-expression into nested lists of atoms.
		private static object Parse(string text)
		{
			Stack<List<object>> open = new Stack<List<object>>();
			List<object> top = new List<object>();
			foreach (Match token in Regex.Matches(text, @"\(|\)|[^\s()]+"))
			{
				if (token.Value == "(")
				{
					open.Push(top);
					top = new List<object>();
				}
				else if (token.Value == ")")
				{
					List<object> done = top;
					top = open.Pop();
					top.Add(done);
				}
				else
				{
					top.Add(token.Value);
				}
			}
			return top[0];
		}
	}
}
