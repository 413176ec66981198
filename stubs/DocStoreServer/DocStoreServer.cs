// Stand-in for the OWT and member tree document stores, which can't be had here. It answers on a loopback port
// the HTTP/1.0 GETs of SingleHttpRequest: app=owt (op=walktree, op=listsecondarysources) from an OWT tree and
// app=rlg (op=walktree, op=listcitations) from member trees, read from data files. A walktree answers the person's
// p first, then the p of each person its relations reach, to the depth asked; a pid it does not hold is answered
// with a message that holds no person.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace DocStoreStandIn
{
	public class DocStoreServer : StandIn.LoopbackServer
	{
		private readonly XmlElement owt;
		private readonly XmlElement memberTrees;

		public DocStoreServer(string owtFile, string memberTreeFile)
		{
			owt = Load(owtFile);
			memberTrees = Load(memberTreeFile);
		}

		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
			new DocStoreServer(Path.Combine(AppContext.BaseDirectory, "owt.xml"), Path.Combine(AppContext.BaseDirectory, "membertree.xml")).Start(port);
			Console.WriteLine("Document store stand-in on http://127.0.0.1:{0}/", port);
			Thread.Sleep(Timeout.Infinite);
		}

		private static XmlElement Load(string file)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			return doc.DocumentElement;
		}

		protected override void Serve(TcpClient client)
		{
			NetworkStream stream = client.GetStream();
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			string requestLine = reader.ReadLine() ?? "";
			string line;
			while (!string.IsNullOrEmpty(line = reader.ReadLine()))
			{
				// headers are not needed
			}
			string[] parts = requestLine.Split(' ');
			string status = "200 OK";
			string body;
			if (parts.Length < 2 || parts[0] != "GET")
			{
				status = "400 Bad Request";
				body = "<messages><exception message='Only GET is served' /></messages>";
			}
			else
			{
				body = Answer(Query(parts[1]));
			}
			byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
			byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\nContent-Type: text/xml\r\nContent-Length: " + bodyBytes.Length + "\r\n\r\n");
			stream.Write(head, 0, head.Length);
			stream.Write(bodyBytes, 0, bodyBytes.Length);
		}

		private static Dictionary<string, string> Query(string target)
		{
			Dictionary<string, string> query = new Dictionary<string, string>();
			int start = target.IndexOf('?');
			if (start >= 0)
			{
				foreach (string pair in target.Substring(start + 1).Split('&'))
				{
					string[] nameValue = pair.Split(new char[] { '=' }, 2);
					query[Uri.UnescapeDataString(nameValue[0])] = nameValue.Length > 1 ? Uri.UnescapeDataString(nameValue[1]) : "";
				}
			}
			return query;
		}

		private string Answer(Dictionary<string, string> query)
		{
			string app, op, pid, tid, generations;
			query.TryGetValue("app", out app);
			query.TryGetValue("op", out op);
			query.TryGetValue("pid", out pid);
			query.TryGetValue("tid", out tid);
			switch (app + ":" + op)
			{
				case "owt:walktree":
					query.TryGetValue("g", out generations);
					return WalkTree(owt, pid, generations);
				case "owt:listsecondarysources":
					return Message(owt.SelectNodes("sources[@pid='" + pid + "']/s"));
				case "rlg:walktree":
					query.TryGetValue("gen", out generations);
					return WalkTree((XmlElement) memberTrees.SelectSingleNode("tree[@tid='" + tid + "']"), pid, generations);
				case "rlg:listcitations":
					return Message(memberTrees.SelectNodes("tree[@tid='" + tid + "']/citations[@pid='" + pid + "']/citation"));
			}
			return "<messages><exception message='Unknown request: " + app + " " + op + "' /></messages>";
		}

		// The person's p, then the p of each person reached through its relations, to the given depth.
		private static string WalkTree(XmlElement tree, string pid, string generations)
		{
			List<XmlNode> found = new List<XmlNode>();
			List<string> seen = new List<string>();
			List<string> level = new List<string> { pid };
			int depth = int.Parse(string.IsNullOrEmpty(generations) ? "1" : generations);
			for (int generation = 0; tree != null && generation <= depth && level.Count > 0; generation++)
			{
				List<string> next = new List<string>();
				foreach (string id in level)
				{
					XmlNode p = seen.Contains(id) ? null : tree.SelectSingleNode("p[@pid='" + id + "']");
					seen.Add(id);
					if (p != null)
					{
						found.Add(p);
						foreach (XmlElement r in p.SelectNodes("r"))
						{
							next.Add(r.GetAttribute("rid"));
						}
					}
				}
				level = next;
			}
			return Message(found);
		}

		private static string Message(System.Collections.IEnumerable nodes)
		{
			StringBuilder message = new StringBuilder("<messages><message>");
			foreach (XmlNode node in nodes)
			{
				message.Append(node.OuterXml);
			}
			return message.Append("</message></messages>").ToString();
		}
	}
}
