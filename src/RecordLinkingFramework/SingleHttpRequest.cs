/*
 * Fetches XML from an HTTP server over a raw TCP socket. The constructor resolves the host once
 * and keeps its first address. ExecuteXmlRequest sends an HTTP/1.0 GET, and ReadResponse collects
 * the reply until EndFound sees the full Content-Length or the server closes. GetBodyElement then
 * parses everything after the header's blank line as XML.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using SharedUtility;

namespace RecordLinkingFramework
{
	public class SingleHttpRequest
	{
		private IPEndPoint serverEndPoint;
		private string serverName;
		private int port;

		public SingleHttpRequest(string serverName, int port)
		{
			this.serverName = serverName;
			this.port = port;
			IPAddress ipAddress = Dns.GetHostAddresses(serverName)[0];
			serverEndPoint = new IPEndPoint(ipAddress, port);
		}

		public XmlElement ExecuteXmlRequest(string url)
		{
			return ExecuteSocketRequest(url);
		}

		private XmlElement ExecuteWebRequest(string url)
		{
			XmlElement result = null;
			UriBuilder ub = new UriBuilder(Uri.UriSchemeHttps, serverName, port, url);
			string fullUrl = ub.Uri.AbsoluteUri;
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create(fullUrl);
			request.KeepAlive = false;
			request.Method = "GET";
			using(HttpWebResponse response = (HttpWebResponse) request.GetResponse())
			{
				if(response.StatusCode == HttpStatusCode.OK)
				{
					int bytesRead;
					byte[] buffer = new byte[10*1024];
					MemoryStream memoryStream = new MemoryStream();
					Stream responseStream = response.GetResponseStream();
					while((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) != 0)
					{
						memoryStream.Write(buffer, 0, bytesRead);
					}
					memoryStream.Position = 0;
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load(new StreamReader(memoryStream));
					result = doc.DocumentElement;
				}
			}
			if(result == null || result.SelectSingleNode("/messages/exception") != null)
				throw new Exception("Web request to failed. " + fullUrl);
			return result;
		}

		private XmlElement ExecuteSocketRequest(string url)
		{
			// now that we have the parameters, we execute the request
			string response = null;
			string scriptRequestString = string.Format("GET {0} HTTP/1.0\r\nAccept: text/xml\r\nUser-Agent: TaldaTor/2.0\r\nHost: {1}\r\n\r\n", url, this.serverName);
			byte[] requestBuffer = Encoding.UTF8.GetBytes(scriptRequestString);
			using(Socket socket = new Socket(serverEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
			{
				try
				{
					socket.SendTimeout = 30000;
					socket.ReceiveTimeout = 30000;
					// Linger on with a zero timeout makes Close drop the connection at once
					// instead of waiting to send unsent data.
					socket.LingerState = new LingerOption(true, 0);
				
					socket.Connect(serverEndPoint);
					socket.Send(requestBuffer);
					response = ReadResponse(socket);
				}
				finally
				{
					socket.Close();
				}
			}
			// A null response, or one without a blank line after the headers, gives a null element
			// rather than an exception.
			XmlElement body = GetBodyElement(response);
			return body;
		}

		private XmlElement GetBodyElement(string response)
		{
			XmlElement body = null;
			if(response != null)
			{
				int bodyStart = response.IndexOf("\r\n\r\n");
				if(bodyStart != -1)
				{
					string bodyString = response.Substring(bodyStart + 4);
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.XmlResolver = null;
					xmlDocument.Load(new StringReader(bodyString));
					body = xmlDocument.DocumentElement;
				}
			}
			return body;
		}

		private string ReadResponse(Socket socket)
		{
			StringBuilder response = new StringBuilder();
			byte[] receiveBuffer = new byte[10 * 1024];
			// The char buffer matches the byte buffer length because UTF-8 never yields more chars
			// than bytes; the decoder carries split sequences over between reads.
			char[] receiveChars = new char[receiveBuffer.Length];
			Decoder decoder = Encoding.UTF8.GetDecoder();
			int receiveLength;
			while((receiveLength = socket.Receive(receiveBuffer)) != 0)
			{
				response.Append(receiveChars, 0, decoder.GetChars(receiveBuffer, 0, receiveLength, receiveChars, 0));
				// Checking after every read stops as soon as the body is complete, without waiting
				// for the server to close the connection.
				if(EndFound(response.ToString())) break;
				// A response over 1,240,000 characters is abandoned by returning null.
				if(response.Length > 1240000) return null;
			}
			return response.ToString();
		}

		private bool EndFound(string data)
		{
			int contentLengthStart = data.IndexOf("Content-Length: ");
			int headerLength = data.IndexOf("\r\n\r\n");
			if(contentLengthStart != -1 & headerLength != -1)
			{
				contentLengthStart += "Content-Length: ".Length;
				int lineEnd = data.IndexOf("\r\n", contentLengthStart);
				string lengthString = data.Substring(contentLengthStart, lineEnd - contentLengthStart);
				int contentLength = int.Parse(lengthString);
				// The header end index, plus the four separator characters, plus the content
				// length must equal the text length. With the blank line at index 100 and
				// Content-Length 50, the reply is complete at 154 characters.
				if(data.Length == headerLength + "\r\n\r\n".Length + contentLength)
					return true;
			}
			return false;
		}
	}
}
