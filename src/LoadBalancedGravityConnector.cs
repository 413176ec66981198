/*
 * Sends Gravity request messages over TCP to servers drawn from two round-robin pools, collators
 * and document stores. The constructor queries the raServer host for statistics, and
 * InitializePool picks the stat entries for the configured farm and builds one ServerPool per kind
 * from their value attributes. A ServerPool hands out its GravityServer entries in turn, skipping
 * any that report unavailable. Each GravityServer owns one lazily opened socket, reconnects on
 * demand and waits a minute after a failure before trying again. Failures inside a request come
 * back as a package carrying a ServerNotAvailable exception element; only a pool with no available
 * server throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;

using SharedUtility;

namespace RecordLinkingFramework
{
  public class LoadBalancedGravityConnector : IDisposable, GravityConnector
  {
    private string raServerString;
    private string farmString;
    private int sendTimeout;
    private int receiveTimeout;
    
    private LoadBalancedGravityConnector.ServerPool collatorPool;
    private LoadBalancedGravityConnector.ServerPool docStorePool;

    public LoadBalancedGravityConnector(XmlElement configElement, ComponentManager componentManager)
    {
      RecordLinkingOptions options = new RecordLinkingOptions(configElement);
      raServerString = options.GetOption("raServer");
      farmString = options.GetOption("farm");
      // The defaults are 60000 ms for send and 180000 ms for receive, and both are applied to
      // every socket the pools open.
      this.sendTimeout = options.GetOptionInt("sendTimeout", 60000);
      this.receiveTimeout = options.GetOptionInt("receiveTimeout", 180000);

      string email = options.GetOption("email");
      string port = options.GetOption("port");

      // This connection serves only the statistics query and is closed right after. The pools open
      // their own sockets.
      GravityServer raServer = new GravityServer(raServerString, sendTimeout, receiveTimeout);
      // If this request fails, the returned error package has no statistics element, so both
      // XPaths match nothing and both pools start empty. Every later MakeRequest then throws from
      // GetNextServer.
      XmlElement raPackage = raServer.MakeRequest(
        "s<package><request command='GetStatistics'><param name='type' value='3' /></request></package>");
      raServer.Close();
      InitializePool(raPackage);

      Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Info, "LoadBalancedGravityConnector using Ra: " + raServerString + ", farm: " + farmString);
    }

    public void Dispose()
    {
      collatorPool.Close();
      docStorePool.Close();
    }

    /// <summary>
    /// Any pool type other than Collator or DocumentStore throws.
    /// </summary>
    public XmlElement MakeRequest(string requestMessage, PoolTypes poolType)
    {
      if (poolType == PoolTypes.Collator)
      {
        return collatorPool.MakeRequest(requestMessage);
      }
      else if (poolType == PoolTypes.DocumentStore)
      {
        return docStorePool.MakeRequest(requestMessage);
      }
      else
      {
        throw new Exception("Unknown pool type requested. " + poolType.ToString());
      }
    }

    public override string ToString()
    {
      return "Collators:\n" + collatorPool.ToString() + "\nDocStores:\n" + docStorePool.ToString();
    }

    private void InitializePool(XmlElement raConfigElement)
    {
      // Each matching stat node supplies a server string, either "host" or "host:port", in its
      // value attribute.
      string collatorXPath = "/package/response/statistics/statistics[@name='" + farmString + "']/stat[@name='Collator']";
      XmlNodeList collatorNodes = raConfigElement.SelectNodes(collatorXPath);
      collatorPool = new ServerPool(collatorNodes, sendTimeout, receiveTimeout);

      string docStoreXPath = "/package/response/statistics/statistics[@name='" + farmString + "']/stat[@name='DocumentStore']";
      XmlNodeList docStoreNodes = raConfigElement.SelectNodes(docStoreXPath);
      docStorePool = new ServerPool(docStoreNodes, sendTimeout, receiveTimeout);
    }

    private class ServerPool
    {
      /// <summary>
      /// Shared by all callers. AddServer, RemoveServer, Close, ToString and GetNextServer take the
      /// lock on this list before touching it.
      /// </summary>
      private LinkedList<GravityServer> servers = new LinkedList<GravityServer>();

      /// <summary>
      /// Cursor on the last server handed out. Null means the next pick starts again at the head of
      /// the list.
      /// </summary>
      private LinkedListNode<GravityServer> nextServer;

      private readonly int sendTimeout;
      private readonly int receiveTimeout;
      
      public ServerPool(XmlNodeList serverNodes, int sendTimeout, int receiveTimeout)
      {
        this.sendTimeout = sendTimeout;
        this.receiveTimeout = receiveTimeout;
        foreach (XmlNode serverNode in serverNodes)
        {
          string serverString = XmlUtil.GetAttributeValue(serverNode, "value");
          servers.AddLast(new GravityServer(serverString, sendTimeout, receiveTimeout));
        }
      }

      public XmlElement MakeRequest(string requestMessage)
      {
        // The server is chosen under the pool lock, but the request runs outside it under that
        // server's own lock, so requests to different servers can proceed at the same time.
        GravityServer nextServer = GetNextServer();
        return nextServer.MakeRequest(requestMessage);
      }
      
      public void AddServer(string serverName)
      {
        lock (servers)
        {
          if (FindServer(serverName) == null)
          {
            servers.AddLast(new GravityServer(serverName, sendTimeout, receiveTimeout));
            // Resetting the cursor keeps it from pointing into a list whose order just changed.
            this.nextServer = null;
          }
        }
      }

      public void RemoveServer(string serverName)
      {
        lock (servers)
        {
          LinkedListNode<GravityServer> node = FindServer(serverName);
          if (node != null)
          {
            servers.Remove(node);
            // The node is unlinked before its socket is closed, so no later pick can return it.
            node.Value.Close();
            this.nextServer = null;
          }
        }
      }

      public void Close()
      {
        lock (servers)
        {
          foreach (GravityServer server in servers)
          {
            server.Close();
          }
        }
      }

      public override string ToString()
      {
        StringBuilder builder = new StringBuilder();
        lock (servers)
        {
          foreach (GravityServer server in servers)
          {
            builder.AppendFormat("-{0} ({1})\n", server.ServerName, server.RequestCount);
          }
        }
        return builder.ToString();
      }

      private LinkedListNode<GravityServer> FindServer(string serverName)
      {
        // This throwaway instance only parses "host:port"; constructing it opens no socket.
        // Matching on host and port makes "a" and "a:50000" the same server.
        GravityServer server = new GravityServer(serverName);
        LinkedListNode<GravityServer> found = null;
        LinkedListNode<GravityServer> node = servers.First;
        while (node != null && found == null)
        {
          if (server.ServerName == node.Value.ServerName && server.Port == node.Value.Port)
          {
            found = node;
          }
          node = node.Next;
        }
        return found;
      }

      private GravityServer GetNextServer()
      {
        lock (servers)
        {
          GravityServer found = null;
          // The loop takes at most Count steps, starting after the last server used and wrapping
          // at the end. With A, B, C and the cursor on B, it checks C, then A, then B. Checking
          // Available may attempt a connect while the pool lock is held.
          for (int i = 0; i < servers.Count; i++)
          {
            if (this.nextServer == null || this.nextServer.Next == null)
            {
              this.nextServer = servers.First;
            }
            else
            {
              this.nextServer = this.nextServer.Next;
            }
            if (this.nextServer.Value.Available == true)
            {
              found = this.nextServer.Value;
              break;
            }
          }
          if (found == null)
          {
            // Reached when the pool is empty or no server passed its Available check.
            throw new Exception(ProjectStrings.NoGravityServersAreCurrentlyAvailableForRequests);
          }
          return found;
        }
      }
    }

    private class GravityServer
    {
      /// <summary>
      /// Minimum wait, one minute, between connection attempts after a failure.
      /// </summary>
      private static TimeSpan RetryWaitPeriod = new TimeSpan(0, 1, 0);

      public readonly string ServerName;
      public readonly int Port;

      private int requestCount = 0;
      private int sendTimeout;
      private int receiveTimeout;

      private Socket socket;
      /// <summary>
      /// Starting at 1970 lets the first Available check connect at once.
      /// </summary>
      private DateTime NextAttemptTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

      /// <summary>
      /// A response ends at the first occurrence of these bytes, which closes the root package
      /// element.
      /// </summary>
      private static byte[] endDelimiter = System.Text.Encoding.UTF8.GetBytes("</package>");

      public GravityServer(string serverName)
        : this(serverName, 60000, 180000)
      {
      }

      public GravityServer(string serverName, int sendTimeout, int receiveTimeout)
      {
        this.ServerName = serverName;
        // The port defaults to 50000 unless the name has a ":port" suffix. For example,
        // "host:6000" gives host and 6000. A non-numeric suffix throws FormatException.
        this.Port = 50000;
        this.receiveTimeout = receiveTimeout;
        this.sendTimeout = sendTimeout;

        int index = this.ServerName.IndexOf(':');
        if (index != -1)
        {
          this.Port = int.Parse(this.ServerName.Substring(index + 1));
          this.ServerName = this.ServerName.Substring(0, index);
        }
      }

      public int RequestCount
      {
        get { return requestCount; }
      }
      
      public bool Available
      {
        get
        {
          bool available = true;
          // The unlocked test is a fast path. The test is repeated under the lock because another
          // thread may have connected or closed the socket in between.
          if (this.socket == null || this.socket.Connected == false)
          {
            lock (this)
            {
              if (this.socket == null || this.socket.Connected == false)
              {
                available = false;
                // Before the retry time, the server reports unavailable without trying to connect.
                if (DateTime.Now.CompareTo(NextAttemptTime) > 0)
                {
                  try
                  {
                    ConnectToGravityServer();
                    available = true;
                  }
                  catch (Exception)
                  {
                    // A failed connect pushes the next attempt one minute out and discards any
                    // partly created socket.
                    NextAttemptTime = DateTime.Now.Add(RetryWaitPeriod);
                    Close();
                  }
                }
              }
            }
          }
          return available;
        }
      }

      public XmlElement MakeRequest(string requestMessage)
      {
        string error = "<package><response><exception type='ServerNotAvailable' message='The requested Gravity server failed to respond properly.' /></response></package>";
        XmlElement package = null;
        // The lock serializes request/response exchanges on the single socket. Available and Close
        // take the same lock again, which a Monitor allows on the same thread.
        lock (this)
        {
          requestCount++; //this is not an exact measure - if the request fails, we need to retry.
          StringBuilder responseBuilder = new StringBuilder();
          try
          {
            if (this.Available)
            {
              byte[] requestBytes = Encoding.UTF8.GetBytes(requestMessage);
              socket.Send(requestBytes);

              //read bytes until we get to the appropriate delimiter
              int delimiterPosition = 0;
              // Reading one byte at a time means nothing past the delimiter is taken from the
              // stream. The stateful decoder carries incomplete UTF-8 sequences from one byte to
              // the next, and one byte can complete at most two chars.
              byte[] buffer = new byte[1];
              char[] chars = new char[2];
              Decoder decoder = Encoding.UTF8.GetDecoder();
              while (delimiterPosition != endDelimiter.Length)
              {
                int bytesRead = this.socket.Receive(buffer);
                if (bytesRead == 0)
                {
                  throw new Exception(ProjectStrings.ConnectionClosedWithoutCompletingResponse);
                }
                byte b = buffer[0];
                // Counts consecutive bytes matching the delimiter and resets to zero on a
                // mismatch. Once all ten bytes of "</package>" have matched in a row, the loop
                // exits.
                delimiterPosition = b == endDelimiter[delimiterPosition] ? delimiterPosition + 1 : 0;
                responseBuilder.Append(chars, 0, decoder.GetChars(buffer, 0, 1, chars, 0));
              }

              string responseString = responseBuilder.ToString();
              XmlDocument document = new XmlDocument();
              document.Load(new StringReader(responseString));
              package = document.DocumentElement;
              // A response holding an exception is still returned to the caller, but the socket is
              // closed so the next use reconnects. No retry delay is set in this case.
              XmlNode exception = document.SelectSingleNode("/package/response/exception");
              if (exception != null)
              {
                Close();
              }
            }
          }
          catch (Exception e)
          {
            // Any send, receive or parse failure lands here. The message is escaped so it can sit
            // inside the attribute, and the retry delay starts.
            error = "<package><response><exception type='ServerNotAvailable' message='" + SecurityElement.Escape(e.Message) + "' /></response></package>";
            NextAttemptTime = DateTime.Now.Add(RetryWaitPeriod);
            Close();
          }
        }
        // package is also null when Available was false. In that case the generic error package
        // built at the top is returned.
        if (package == null)
        {
          XmlDocument document = new XmlDocument();
          document.Load(new StringReader(error));
          package = document.DocumentElement;
        }
        return package;
      }


      public void Close()
      {
        lock (this)
        {
          if (this.socket != null)
          {
            this.socket.Close();
            this.socket = null;
          }
        }
      }

      private void ConnectToGravityServer()
      {
        // Only the first address that DNS resolves is used.
        IPAddress ipAddress = Dns.GetHostEntry(ServerName).AddressList[0];
        IPEndPoint endpoint = new IPEndPoint(ipAddress, Port);

        this.socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        this.socket.SendTimeout = sendTimeout;
        this.socket.ReceiveTimeout = receiveTimeout;
        // A zero linger time makes Close drop the connection at once instead of waiting to flush.
        this.socket.LingerState = new LingerOption(true, 0); //0 linger period
        this.socket.Connect(endpoint);
      }
    }
  }
}
