using System;
using System.Xml;

namespace RecordLinkingFramework
{
	/// <summary>
	/// Provides ability for making the actual requests to the database.
	/// </summary>
	public interface GravityConnector : IDisposable
	{
		/// <summary>
		/// Perform the actual request from the database.
		/// </summary>
		XmlElement MakeRequest(string requestMessage, PoolTypes poolType);
	}
}
