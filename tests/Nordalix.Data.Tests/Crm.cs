using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CrmStandIn;
using Nordalix.Data.Components.Wrapper;

namespace Nordalix.Data.Tests
{
	/// <summary>
	/// Starts the server stand-in in-process on a free loopback port, seeded from the tests' data file.
	/// </summary>
	public class Crm : IDisposable
	{
		public CrmServer Server { get; }
		public string Url => Server.Url + "sales";

		public Crm()
		{
			Server = new CrmServer(FreePort(), Path.Combine(Path.GetDirectoryName(typeof(Crm).Assembly.Location), "data.json"));
		}

		public static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
		}

		/// <summary>
		/// Answers every request on a free loopback port the same way until disposed.
		/// </summary>
		public static HttpListener Answer(Action<HttpListenerResponse> answer, out string url)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add(url = $"http://127.0.0.1:{FreePort()}/");
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					try
					{
						var response = listener.GetContext().Response;
						answer(response);
						response.Close();
					}
					catch (Exception) { }
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		public Session Login(out string sessionId, string user = "admin", string password = "secret")
		{
			var session = new Session { Server = Url };
			string actualServer = null, actualDatabase = null;
			sessionId = session.Login(user, password, null, "test", false, "tests", "en_us", ref actualServer, ref actualDatabase);
			return session;
		}

		public void Dispose() => Server.Dispose();
	}
}
