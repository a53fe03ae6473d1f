/*
 * Checks SessionManager's cookie store through its string interfaces. Cookies are set as a JSON
 * list or as header text, and read back as a Cookie header or as a JSON list. The third test reads
 * through a new SessionManager and still finds cookies set by another, so stored cookies outlive
 * one instance. Each test uses its own host name.
 */
using System;
using System.Linq;
using Nordalix.Data.Components.Wrapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Nordalix.Data.Tests
{
	public class SessionManagerTests
	{
		/// <summary>
		/// Builds one cookie for the JSON that SetCookies takes, with a fixed expiry in seconds.
		/// Domain defaults to the first test's parent domain and path to root.
		/// </summary>
		private static string Cookie(string name, string value, string domain = "cookies-one.test", string path = "/")
			=> $"{{\"name\":\"{name}\",\"value\":\"{value}\",\"domain\":\"{domain}\",\"path\":\"{path}\",\"expires\":4102444800,\"session\":false}}";

		[Fact]
		public void CookiesSetAsJsonAreFilteredByDomainAndPathAndSharedAsHeader()
		{
			var manager = new SessionManager();
			const string uri = "http://www.cookies-one.test/";
			// The four cookies are an exact host match, a foreign domain, a path the request URI
			// is not under, and the parent domain.
			manager.SetCookies(uri, "{\"cookies\":[" + string.Join(",",
				Cookie("sid", "1", "www.cookies-one.test"),
				Cookie("foreign", "2", "other.org"),
				Cookie("home", "3", "www.cookies-one.test", "/~user"),
				Cookie("lang", "sv")) + "]}");

			// Only sid (host) and lang (parent domain) apply to the request URI.
			var header = manager.GetCookieHeader(uri);
			Assert.Contains("sid=1", header);
			Assert.Contains("lang=sv", header);
			Assert.DoesNotContain("foreign", header);
			Assert.DoesNotContain("home", header);

			// A header-style set adds to the cookies already stored for the URI.
			manager.SetCookieHeader(uri, "theme=dark");
			Assert.Contains("theme=dark", manager.GetCookieHeader(uri));
		}

		[Fact]
		public void GetCookiesReportsNewCookiesOnceAndRemovedOnesExpired()
		{
			var manager = new SessionManager();
			const string uri = "http://cookies-two.test/";
			manager.SetCookieHeader(uri, "a=1");
			manager.SetCookieHeader(uri, "b=2");

			// The first GetCookies reports both new cookies. An immediate second call reports
			// none.
			var first = (JArray) JObject.Parse(manager.GetCookies(uri))["cookies"];
			Assert.Equal(2, first.Count);
			Assert.Empty((JArray) JObject.Parse(manager.GetCookies(uri))["cookies"]);

			manager.SetCookies(uri, "{\"cookies\":[" + Cookie("c", "3", "cookies-two.test") + "," + Cookie("d", "4", "cookies-two.test") + "]}");
			Assert.Contains("d=4", manager.GetCookieHeader(uri));
			// A JSON set holding only c drops d, which was set by the previous JSON call.
			manager.SetCookies(uri, "{\"cookies\":[" + Cookie("c", "3", "cookies-two.test") + "]}");
			Assert.Contains("c=3", manager.GetCookieHeader(uri));
			Assert.DoesNotContain("d=", manager.GetCookieHeader(uri));
		}

		[Fact]
		public void CookieExpiryTravelsAsUtcSecondsInAnyTimeZone()
		{
			// TZ is set to a zone away from UTC and cached zone data cleared, so conversions run
			// under it. The finally block restores both.
			var zone = Environment.GetEnvironmentVariable("TZ");
			Environment.SetEnvironmentVariable("TZ", "Europe/Stockholm");
			TimeZoneInfo.ClearCachedData();
			try
			{
				const string uri = "http://cookies-four.test/";
				var manager = new SessionManager();
				manager.SetCookieHeader(uri, "f=6; expires=Fri, 01 Jan 2100 00:00:00 GMT");
				manager.SetCookies(uri, "{\"cookies\":[" + Cookie("g", "7", "cookies-four.test") + "]}");
				var cookies = JObject.Parse(new SessionManager().GetCookies(uri))["cookies"];
				// An expiry from a GMT header date and one from JSON seconds come back as the same
				// seconds value, so no local offset is applied.
				Assert.Equal(4102444800, (double) cookies.Single(c => (string) c["name"] == "f")["expires"]);
				Assert.Equal(4102444800, (double) cookies.Single(c => (string) c["name"] == "g")["expires"]);
			}
			finally
			{
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
			}
		}
	}
}
