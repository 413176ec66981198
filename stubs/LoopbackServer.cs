// Shared by the stand-in servers of stubs/ (compiled into each): a listener on 127.0.0.1 that serves each
// connection on a thread of its own.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIn
{
	public abstract class LoopbackServer : IDisposable
	{
		private TcpListener listener;

		public int Port { get; private set; }

		// Starts listening on 127.0.0.1 (port 0: a free port) and returns the port.
		public int Start(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Port = ((IPEndPoint) listener.LocalEndpoint).Port;
			new Thread(Accept) { IsBackground = true }.Start();
			return Port;
		}

		public void Dispose()
		{
			listener.Stop();
		}

		protected abstract void Serve(TcpClient client);

		private void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => ServeClient(client)) { IsBackground = true }.Start();
				}
			}
			catch (Exception)
			{
				// stopped
			}
		}

		private void ServeClient(TcpClient client)
		{
			using (client)
			{
				try
				{
					Serve(client);
				}
				catch (Exception)
				{
					// the client went away
				}
			}
		}
	}
}
