using System.Linq;
using System.Runtime.InteropServices;
using Nordalix.Hosting.Models;
using Microsoft.Win32;

namespace Nordalix.Data.Components.Wrapper
{
	/// <summary>
	/// Helper class to split up login username and dbname.
	/// </summary>
	[ComVisible(false)]
	internal class LoginHelper
	{

		private const string HostingTargetsKey = @"Software\Nordalix\Lime\Login\hosting";
		private const string HostingUserKey = @"Software\Nordalix\Lime\Login\hosting\Nordalix";
		private const string HostingUserName = "UserName";
		private const string TargetServer = "TargetServer";
		private const string TargetDatabase = "TargetDatabase";

		public delegate string LoginDelegate(LoginRequest request);

		public static bool Lookup(LoginRequest request, bool force, out string server, out string database)
		{
			var lookupRequest = new LookupRequest();
			lookupRequest.UserName = request.Username;
			var lookup = new Nordalix.Data.Components.Wrapper.HostingLookup();
			if (force || GetCachedHostingUser() != request.Username || !GetHostingTargets(request))
			{
				lookup.Lookup(request);
			}
			database = request.Database;
			server = request.Server;
			return true;
		}

		/// <summary>
		/// Get cached registry values if these exist.
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		private static bool GetHostingTargets(LoginRequest request)
		{
			request.Server = request.Database = string.Empty;
			using (var key = Registry.CurrentUser.OpenSubKey(HostingTargetsKey))
			{
				if (key != null)
				{
					request.Server = key.GetValue(TargetServer, "") as string;
					request.Database = key.GetValue(TargetDatabase, "") as string;
				}
			}
			return request.Server.Length > 0 && request.Database.Length > 0;
		}

		/// <summary>
		/// Get cached registry user name if exists.
		/// </summary>
		/// <returns></returns>
		private static string GetCachedHostingUser()
		{
			using (var key = Registry.CurrentUser.OpenSubKey(HostingUserKey))
			{
				if (key != null)
				{
					var userName = key.GetValue(HostingUserName, "") as string;
					var lookupRequest = new LookupRequest { UserName = userName };
					string dbName;
					if (lookupRequest.ExtractSystemUser(out dbName))
					{
						userName = lookupRequest.UserName;
					}

					return userName;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Save server and database to registry.
		/// (This info is gathered from response to Hosting lookup).
		/// 
		/// This info enables login to be done without doig 
		/// a request when the same user does a login again.
		/// <para>Registry key: HKCU/Software/Nordalix/Lime/Login/hosting (Targets)</para>
		/// <para>Registry key: HKCU/Software/Nordalix/Lime/Login/hosting/Nordalix (User)</para>
		/// </summary>
		/// <param name="server"></param>
		/// <param name="database"></param>
		public static void SaveHostingTargets(string server, string database)
		{
			using (var key = Registry.CurrentUser.CreateSubKey(HostingTargetsKey))
			{
				if (key != null)
				{
					key.SetValue(TargetServer, server);
					key.SetValue(TargetDatabase, database);
				}
			}
		}
	}
}
