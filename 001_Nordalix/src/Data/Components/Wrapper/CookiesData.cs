/*
 * Converts cookies between System.Net.Cookie and a JSON shape whose expiry is a count of seconds
 * since the Unix epoch, with 0 meaning already expired and -1 meaning a session cookie. FromSystem
 * fills the JSON shape from a system cookie and sets Origin to "system". ToSystem rebuilds a
 * system cookie for a given server address. Origin is never serialized, so cookies read from JSON
 * keep it null, and that null is how callers tell the two sources apart.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace Nordalix.Data.Components.Wrapper
{
	internal class CookiesData
	{
		#region JSON properties
		[JsonProperty(PropertyName = "cookies")]
		public Cookie[] Cookies { get; set; }
		#endregion
	}

	internal class Cookie
	{
		#region JSON properties
		[JsonIgnore]
		public string Origin;

		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }

		[JsonProperty(PropertyName = "value")]
		public string Value { get; set; }

		[JsonProperty(PropertyName = "domain")]
		public string Domain { get; set; }

		[JsonProperty(PropertyName = "path")]
		public string Path { get; set; }

		[JsonProperty(PropertyName = "expires")]
		public double Expires { get; set; }

		[JsonProperty(PropertyName = "httpOnly")]
		public bool HttpOnly { get; set; }

		[JsonProperty(PropertyName = "secure")]
		public bool Secure { get; set; }

		[JsonProperty(PropertyName = "session")]
		public bool Session { get; set; }
		#endregion

		private static readonly DateTime unixEpoch = new DateTime(1970, 1, 1);

		/// <summary>
		/// Expired takes precedence and gives 0. An Expires of DateTime.MinValue gives -1 and
		/// Session true. Otherwise the time is shifted to UTC and counted from the epoch, so
		/// 1970-01-01 00:01:40 UTC yields 100.
		/// </summary>
		public static Cookie FromSystem(System.Net.Cookie cookie)
		{
			return new Cookie
			{
				Name = cookie.Name,
				Value = cookie.Value,
				Domain = cookie.Domain,
				Path = cookie.Path,
				HttpOnly = cookie.HttpOnly,
				Session = cookie.Expires == DateTime.MinValue,
				Expires = cookie.Expired
					? 0
					: cookie.Expires == DateTime.MinValue
					? -1
					: (cookie.Expires.ToUniversalTime().Subtract(unixEpoch).TotalSeconds),
				Secure = cookie.Secure,
				Origin = "system",
			};
		}

		public System.Net.Cookie ToSystem(Uri origin)
		{
			var result = new System.Net.Cookie(Name, Value, Path)
			{
				Secure = Secure,
				HttpOnly = HttpOnly,
				Expires = DateTime.MinValue,
				Expired = false,
				Discard = Session,
			};
			// When the cookie's domain equals the origin's host, Domain is left unset on the
			// system cookie; otherwise, including when origin is null, it is copied.
			if (origin == null || origin.Host != Domain)
				result.Domain = Domain;
			// Values at or past this bound become DateTime.MaxValue and are not converted. Session
			// cookies and -1 keep the DateTime.MinValue set in the initializer.
			if (Expires >= 253402300800D)
			{
				result.Expires = DateTime.MaxValue;
			}
			else if (!Session && Expires != -1)
			{
				try
				{
					// AddSeconds can throw for out-of-range values; the failure is only traced,
					// and the cookie keeps DateTime.MinValue.
					result.Expires = unixEpoch.AddSeconds(Expires).ToLocalTime();
				}
				catch (Exception e)
				{
					System.Diagnostics.Trace.WriteLine($"Failed to set expires for cookie. name={Name}, expires={Expires}, error={e}");
				}
			}
			return result;
		}
	}
}
