// Stand-in for the SQL Server that holds the Ancestral Authority tables, which can't be had here. It speaks just
// the TDS that System.Data.SqlClient needs for AAPersonManager, on a loopback port: pre-login answered without
// encryption, any login acknowledged, and the parameterized query "SELECT xml FROM <table> WHERE pid = @pid" (sent
// as sp_executesql) answered with the rows of that table for that pid, one varbinary(max) column xml. Anything
// else is answered with an error. The tables are read from a data file.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace SqlServerStandIn
{
	/// <summary>
	/// Serve reads each client message packet by packet and dispatches on its TDS type. It answers
	/// with a response built in a Tokens stream, so one connection can carry pre-login, login and
	/// then any number of queries in turn. Rows come from the XML document loaded once in the
	/// constructor and kept in the tables field.
	/// </summary>
	public class SqlServer : StandIn.LoopbackServer
	{
		private const int PacketSize = 4096;
		private static readonly Regex Select = new Regex(@"^\s*SELECT\s+xml\s+FROM\s+(\w+)\s+WHERE\s+pid\s*=\s*@pid\s*$", RegexOptions.IgnoreCase);
		private readonly XmlElement tables;

		public SqlServer(string dataFile)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(dataFile);
			tables = doc.DocumentElement;
		}

		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
			new SqlServer(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "aa.xml")).Start(port);
			Console.WriteLine("SQL Server stand-in on 127.0.0.1,{0}", port);
			Thread.Sleep(Timeout.Infinite);
		}

		protected override void Serve(TcpClient client)
		{
			NetworkStream stream = client.GetStream();
			int type;
			byte[] message;
			while ((message = ReadMessage(stream, out type)) != null)
			{
				switch (type)
				{
					case 0x12: // PRELOGIN
						Send(stream, PreLoginResponse());
						break;
					case 0x10: // LOGIN7
						Send(stream, LoginResponse());
						break;
					case 0x03: // RPC
						Send(stream, Rpc(message));
						break;
					default:
						Send(stream, Error("Only the parameterized SELECT of AAPersonManager is served."));
						break;
				}
			}
		}

		// Reads the packets of one message; null when the connection closes.
		private static byte[] ReadMessage(Stream stream, out int type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (!ReadFully(stream, header, 8))
				{
					return null;
				}
				type = header[0];
				byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(stream, data, data.Length))
				{
					return null;
				}
				message.Write(data, 0, data.Length);
			}
			while ((header[1] & 0x01) == 0);
			return message.ToArray();
		}

		private static bool ReadFully(Stream stream, byte[] buffer, int count)
		{
			int read = 0;
			while (read < count)
			{
				int n = stream.Read(buffer, read, count - read);
				if (n == 0)
				{
					return false;
				}
				read += n;
			}
			return true;
		}

		// Sends a response message (type 4, tabular result) in packets of at most PacketSize bytes.
		private static void Send(Stream stream, byte[] message)
		{
			int offset = 0;
			byte packetId = 1;
			do
			{
				int length = Math.Min(PacketSize - 8, message.Length - offset);
				bool last = offset + length == message.Length;
				byte[] packet = new byte[length + 8];
				packet[0] = 0x04;
				packet[1] = (byte) (last ? 0x01 : 0x00);
				packet[2] = (byte) (packet.Length >> 8);
				packet[3] = (byte) packet.Length;
				packet[6] = packetId++;
				Array.Copy(message, offset, packet, 8, length);
				stream.Write(packet, 0, packet.Length);
				offset += length;
			}
			while (offset < message.Length);
		}

		private static byte[] PreLoginResponse()
		{
			// Options VERSION, ENCRYPTION (2: not supported), INSTOPT and MARS, then their data.
			return new byte[] {
				0x00, 0x00, 21, 0x00, 6,
				0x01, 0x00, 27, 0x00, 1,
				0x02, 0x00, 28, 0x00, 1,
				0x04, 0x00, 29, 0x00, 1,
				0xFF,
				15, 0, 0x07, 0xD0, 0, 0,
				0x02,
				0x00,
				0x00 };
		}

		private static byte[] LoginResponse()
		{
			Tokens tokens = new Tokens();
			byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
			tokens.Byte(0xAD).UShort(1 + 4 + 1 + name.Length + 4).Byte(1).Bytes(0x74, 0x00, 0x00, 0x04).Byte(name.Length / 2).Bytes(name).Bytes(15, 0, 0x07, 0xD0);
			tokens.EnvChange(1, BVarChar("AA"), BVarChar("master"));
			tokens.EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
			tokens.Done(0xFD, 0, 0, 0);
			return tokens.ToArray();
		}

		private byte[] Rpc(byte[] message)
		{
			string statement;
			long pid;
			if (!ReadExecuteSql(message, out statement, out pid))
			{
				return Error("Only sp_executesql with a bigint @pid is served.");
			}
			Match select = Select.Match(statement);
			XmlElement table = select.Success ? (XmlElement) tables.SelectSingleNode("table[@name='" + select.Groups[1].Value + "']") : null;
			if (table == null)
			{
				return Error("Not served: " + statement);
			}
			Tokens tokens = new Tokens();
			byte[] column = Encoding.Unicode.GetBytes("xml");
			tokens.Byte(0x81).UShort(1).UInt(0).UShort(0x0001).Byte(0xA5).UShort(0xFFFF).Byte(column.Length / 2).Bytes(column);
			int rows = 0;
			// Rows match when their pid attribute equals the decimal text of the long, so a pid
			// written as 007 in the data file is not found, unlike SQL Server, which compares the
			// numbers.
			foreach (XmlElement row in table.SelectNodes("row[@pid='" + pid + "']"))
			{
				byte[] value = Encoding.UTF8.GetBytes(row.InnerText);
				tokens.Byte(0xD1).ULong(value.Length).UInt(value.Length).Bytes(value).UInt(0);
				rows++;
			}
			tokens.Done(0xFF, 0x0010, 0x00C1, rows);
			tokens.Byte(0x79).UInt(0);
			tokens.Done(0xFE, 0, 0x00E0, 0);
			return tokens.ToArray();
		}

		// Reads an RPC request for sp_executesql: its statement and the bigint @pid.
		private static bool ReadExecuteSql(byte[] message, out string statement, out long pid)
		{
			statement = null;
			pid = 0;
			int position = BitConverter.ToInt32(message, 0); // ALL_HEADERS
			int nameLength = BitConverter.ToUInt16(message, position);
			position += 2;
			if (nameLength == 0xFFFF)
			{
				if (BitConverter.ToUInt16(message, position) != 10) // sp_executesql
				{
					return false;
				}
				position += 2;
			}
			else if (Encoding.Unicode.GetString(message, position, nameLength * 2) != "sp_executesql")
			{
				return false;
			}
			else
			{
				position += nameLength * 2;
			}
			position += 2; // option flags
			bool pidFound = false;
			while (position < message.Length)
			{
				string name = Encoding.Unicode.GetString(message, position + 1, message[position] * 2);
				position += 1 + message[position] * 2 + 1; // name, status
				byte type = message[position++];
				if (type == 0xE7) // NVARCHAR
				{
					int maxLength = BitConverter.ToUInt16(message, position);
					position += 2 + 5; // max length, collation
					string text;
					if (maxLength == 0xFFFF)
					{
						StringBuilder builder = new StringBuilder();
						position += 8;
						int chunk;
						while ((chunk = BitConverter.ToInt32(message, position)) != 0)
						{
							builder.Append(Encoding.Unicode.GetString(message, position + 4, chunk));
							position += 4 + chunk;
						}
						position += 4;
						text = builder.ToString();
					}
					else
					{
						int length = BitConverter.ToUInt16(message, position);
						text = Encoding.Unicode.GetString(message, position + 2, length);
						position += 2 + length;
					}
					if (statement == null)
					{
						statement = text;
					}
				}
				else if (type == 0x26 || type == 0x7F) // INTN, INT8
				{
					int length = type == 0x7F ? 8 : message[position + 1];
					position += type == 0x7F ? 0 : 2;
					// An @pid that is not eight bytes long, such as an int, is skipped, so the
					// call then fails, unlike SQL Server, which converts it.
					if (name == "@pid" && length == 8)
					{
						pid = BitConverter.ToInt64(message, position);
						pidFound = true;
					}
					position += length;
				}
				else
				{
					// Any parameter other than an nvarchar or an integer makes the whole call
					// fail, unlike SQL Server, which accepts other parameter types.
					return false;
				}
			}
			return statement != null && pidFound;
		}

		private static byte[] Error(string text)
		{
			Tokens tokens = new Tokens();
			byte[] message = Encoding.Unicode.GetBytes(text);
			byte[] server = Encoding.Unicode.GetBytes("stand-in");
			// Every error carries number 50000, state 1 and severity 16, unlike SQL Server, which
			// reports a number specific to each failure.
			tokens.Byte(0xAA).UShort(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4)
				.UInt(50000).Byte(1).Byte(16).UShort(message.Length / 2).Bytes(message).Byte(server.Length / 2).Bytes(server).Byte(0).UInt(1);
			tokens.Done(0xFD, 0x0002, 0, 0);
			return tokens.ToArray();
		}

		private static byte[] BVarChar(string text)
		{
			byte[] bytes = Encoding.Unicode.GetBytes(text);
			byte[] result = new byte[bytes.Length + 1];
			result[0] = (byte) text.Length;
			bytes.CopyTo(result, 1);
			return result;
		}

		// A little-endian token stream.
		private class Tokens
		{
			private readonly MemoryStream stream = new MemoryStream();

			public Tokens Byte(int value)
			{
				stream.WriteByte((byte) value);
				return this;
			}

			public Tokens Bytes(params byte[] values)
			{
				stream.Write(values, 0, values.Length);
				return this;
			}

			public Tokens UShort(int value)
			{
				return Bytes(BitConverter.GetBytes((ushort) value));
			}

			public Tokens UInt(long value)
			{
				return Bytes(BitConverter.GetBytes((uint) value));
			}

			public Tokens ULong(long value)
			{
				return Bytes(BitConverter.GetBytes((ulong) value));
			}

			public Tokens EnvChange(int type, byte[] newValue, byte[] oldValue)
			{
				return Byte(0xE3).UShort(1 + newValue.Length + oldValue.Length).Byte(type).Bytes(newValue).Bytes(oldValue);
			}

			public Tokens Done(int token, int status, int command, long rows)
			{
				return Byte(token).UShort(status).UShort(command).ULong(rows);
			}

			public byte[] ToArray()
			{
				return stream.ToArray();
			}
		}
	}
}
