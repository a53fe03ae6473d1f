/*
 * Resolves a user's server and database through the hosting service's lookup endpoint, using a
 * base address read from the local machine registry. Lookup fills the caller's LoginRequest in
 * place and turns failures into exceptions built from HRESULT codes.
 */
using System.Net;
using System.Runtime.InteropServices;
using Nordalix.Hosting.Models;
using Nordalix.Web;
using Microsoft.Win32;

namespace Nordalix.Data.Components.Wrapper
{
	/// <summary>
	/// Helper class for accessing Hosting Service public API.
	/// </summary>
	[ComVisible(false)]
	public class HostingLookup
	{

		private readonly string _hostingServer;

		public HostingLookup()
		{
			// get hosting url
			using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Nordalix\Hosting"))
			{
				// When the key is absent the address stays null.
				if (key != null)
				{
					_hostingServer = key.GetValue("URL", "").ToString();
				}
			}
		}

		/// <summary>
		/// Lookup database on provided server address by username.
		/// </summary>
		public void Lookup(LoginRequest request)
		{
			try
			{
				var lookupRequest = new LookupRequest
					{
						UserName = request.Username,
						Workstation = request.Workstation,
						Application = request.Application
					};
				var response = new WebClient().Post<LookupResponse>(_hostingServer, "/Lime/Lookup", lookupRequest);
				// Results are copied back before Success is checked, so the request is overwritten
				// even when the lookup fails.
				request.Server = response.Server;
				request.Database = response.Database;
				request.Username = response.UserName;

				if (!response.Success)
				{
					Marshal.ThrowExceptionForHR(Session.HresultLogininvalid);
				}
			}
			catch (WebException wex)
			{
				var response = wex.Response as HttpWebResponse;
				// A 503 reply maps to the service-unavailable code; any other web failure,
				// including one with no response, maps to server-not-available.
				if (response != null && response.StatusCode == HttpStatusCode.ServiceUnavailable)
				{
					Marshal.ThrowExceptionForHR(Session.HresultServiceUnavailable);
				}
				Marshal.ThrowExceptionForHR(Session.HresultServerNotAvailable);
			}
		}
	}
}
