/*
 * Minimal GravityConnector that opens a new socket for each request, to a fixed collator or
 * document store address taken from its options. The exchange itself goes through
 * RecordLinkingUtil, and the socket is closed once the request finishes. It keeps no pool, retry
 * state or shared connection, so Dispose has nothing to release.
 */
using System;
using System.Net.Sockets;
using System.Xml;

using SharedUtility;

namespace RecordLinkingFramework
{
  internal class SimpleGravityConnector : GravityConnector, IDisposable
  {
    private string documentStoreString;
    private string collatorString;

    public SimpleGravityConnector(XmlElement configElement, ComponentManager componentManager)
    {
      RecordLinkingOptions options = new RecordLinkingOptions(configElement);
      collatorString = options.GetOption("collator");
      documentStoreString = options.GetOption("documentStore");
      Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Info, "SimpleGravityConnector using collator: " + collatorString + ", docStore: " + documentStoreString);
    }

    public XmlElement MakeRequest(string requestMessage, PoolTypes poolType)
    {
      //Set the request server string based on the pool
      string serverString = null;
      // Any pool type other than Collator or DocumentStore leaves serverString null and ends in
      // the exception below.
      if (poolType == PoolTypes.Collator)
      {
        serverString = collatorString;
      }
      else if (poolType == PoolTypes.DocumentStore)
      {
        serverString = documentStoreString;
      }
      if (serverString == null)
      {
        throw new Exception("Unknown pool type requested. " + poolType.ToString());
      }

      using Socket socket = RecordLinkingUtil.ConnectToGravityServer(serverString);
      // The using declaration disposes the socket when the method returns, after the response has
      // been read.
      XmlElement package = RecordLinkingUtil.MakeGravityRequest(socket, requestMessage);
      return package;
    }

    public void Dispose()
    {
    }
  }
}
