using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Nordalix.Data.Components.Wrapper
{
	/// <summary>
	/// Stores port overrides for servers.
	/// </summary>
	[ComVisible(false)]
    class HttpsPortStore
    {
        protected static Dictionary<string, int> _ports = new Dictionary<string, int>();

        /// <summary>
        /// Set port number for a specific server.
        /// </summary>
        public static void SetServerPort(string server, int port)
        {
            if (_ports.ContainsKey(server.ToLower()))
            {
				_ports[server.ToLower()] = port;
            }
            else
            {
				_ports.Add(server.ToLower(), port);
            }
        }

        /// <summary>
        /// Get port number for a server or use default (443).
        /// </summary>
        public static int GetServerPort(string server)
        {
            int port = 443;

			if (_ports.ContainsKey(server.ToLower()))
            {
				port = _ports[server.ToLower()];
            }

            return port;
        }
    }
}
