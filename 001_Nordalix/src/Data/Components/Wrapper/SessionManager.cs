/*
 * Exchanges cookies between the system store behind CookieManager and a JSON cookie list, sending
 * only the differences. For each server authority it remembers, by name, the cookies last
 * exchanged. GetCookies reports store cookies that are new or changed, plus blanked entries for
 * ones that vanished. SetCookies writes incoming cookies that are new or changed, and expires
 * remembered JSON cookies that are no longer sent. The outer map is locked only to find or create
 * a per-authority map, which is then locked for each exchange.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace Nordalix.Data.Components.Wrapper
{
	[ClassInterface(ClassInterfaceType.None), Guid("71E12B62-C47C-4373-A7DB-20EC66920259")]
	public class SessionManager : ISessionManager
	{
		#region Private members
		/// <summary>
		/// Keyed by Uri.Authority, so the same host on another port, such as example.com:8080, gets
		/// its own map.
		/// </summary>
		private readonly IDictionary<string, IDictionary<string, Cookie>> commonCookiesPerDomain = new Dictionary<string, IDictionary<string, Cookie>>();
		#endregion

		#region Private methods
		private IDictionary<string, Cookie> GetCommonCookies(Uri serverUri)
		{
			lock (commonCookiesPerDomain)
			{
				var domain = serverUri.Authority;
				IDictionary<string, Cookie> cookies;
				if (!commonCookiesPerDomain.TryGetValue(domain, out cookies))
					commonCookiesPerDomain.Add(domain, cookies = new Dictionary<string, Cookie>());

				return cookies;
			}
		}
		#endregion

		#region Public internal methods
		[ComVisible(false)]
		internal CookiesData GetCookies(Uri serverUri)
		{
			var result = new List<Cookie>();

			var cookies = CookieManager.GetCookies(serverUri);
			var knownCookies = GetCommonCookies(serverUri);
			if (cookies.Any() || knownCookies.Any())
			{
				lock (knownCookies)
				{
					foreach (var cookie in cookies)
					{
						Cookie knownCookie;
						// A cookie whose value matches the remembered one is not reported again;
						// otherwise it is reported and remembered with Origin "system".
						if (knownCookies.TryGetValue(cookie.Name, out knownCookie) && knownCookie?.Value == cookie.Value)
							continue;
						result.Add(knownCookies[cookie.Name] = Cookie.FromSystem(cookie));
					}

					// Remembered names now missing from the store are reported once as deleted,
					// with an empty value and Expires 0, and are then forgotten.
					var removedCookies = knownCookies.Keys.Except(cookies.Select(item => item.Name)).ToList();
					foreach (var removedCookie in removedCookies)
					{
						var cookie = knownCookies[removedCookie];
						cookie.Value = "";
						cookie.Expires = 0;
						knownCookies.Remove(removedCookie);
						result.Add(cookie);
					}
				}
			}

			return new CookiesData { Cookies = result.ToArray() };
		}
		#endregion

		#region ISessionManager
		public string GetCookies(string uri)
		{
			return JsonConvert.SerializeObject(GetCookies(new Uri(uri)));
		}

		public string GetCookieHeader(string uri)
		{
			return CookieManager.GetCookieHeader(new Uri(uri));
		}

		public void SetCookieHeader(string uri, string cookie)
		{
			CookieManager.SetCookies(new Uri(uri), cookie);
		}

		[ComVisible(false)]
		internal void SetCookies(Uri serverUri, CookiesData cookieData)
		{
			var collection = new CookieCollection();

			var knownCookies = GetCommonCookies(serverUri);
			lock (knownCookies)
			{
				// Cookies whose path starts with "/~" are ignored; an empty or whitespace path
				// passes.
				var cookies = cookieData.Cookies.Where(item => string.IsNullOrWhiteSpace(item.Path) || !item.Path.StartsWith("/~")).ToList();
				foreach (var cookie in cookies)
				{
					// Accepts an empty domain or one the host ends with, for example host
					// app.example.com with domain example.com.
					if (string.IsNullOrWhiteSpace(cookie.Domain) || serverUri.Host.EndsWith(cookie.Domain))
					{
						Cookie knownCookie;
						// Expiry changes under 60 seconds are ignored. With a remembered Expires
						// of 1000, an incoming 1030 is skipped and an incoming 1060 is written.
						if (!knownCookies.TryGetValue(cookie.Name, out knownCookie) || knownCookie.Value != cookie.Value || Math.Abs(cookie.Expires - knownCookie.Expires) >= 60)
						{
							knownCookies[cookie.Name] = cookie;
							collection.Add(cookie.ToSystem(serverUri));
						}
					}
				}

				// Names dropped by the path filter also count as missing. Only cookies with a null
				// Origin, which came from JSON, are expired in the store; cookies remembered from
				// the store stay.
				var removedCookies = knownCookies.Keys.Except(cookies.Select(item => item.Name)).ToList();
				foreach (var removedCookie in removedCookies)
				{
					var cookie = knownCookies[removedCookie];
					if (cookie.Origin == null)
					{
						cookie.Value = "";
						cookie.Expires = 0;
						knownCookies.Remove(removedCookie);
						collection.Add(cookie.ToSystem(serverUri));
					}
				}
			}

			CookieManager.AddCookies(serverUri, collection);
		}

		/// <summary>
		/// Only http and https addresses are processed; any other scheme is ignored without error.
		/// </summary>
		public void SetCookies(string uri, string cookiesAsJson)
		{
			Uri wsUri = new Uri(uri);
			if (wsUri.Scheme == "http" || wsUri.Scheme == "https")
			{
				var cookieData = JsonConvert.DeserializeObject<CookiesData>(cookiesAsJson);
				SetCookies(wsUri, cookieData);
			}
		}
		#endregion
	}
}
