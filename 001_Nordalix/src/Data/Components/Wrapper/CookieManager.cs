using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace Nordalix.Data.Components.Wrapper
{
	[ComVisible(false)]
	public class CookieManager
	{
		#region P/Invocation Types
		// https://docs.microsoft.com/es-es/windows/win32/api/wininet/ns-wininet-internet_cookie2
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct INTERNET_COOKIE2
		{
			public string pwszName;
			public string pwszValue;
			public string pwszDomain;
			public string pwszPath;
			public InternetCookieFlags dwFlags;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftExpires;
			[MarshalAs(UnmanagedType.Bool, SizeConst = 4)]
			public bool fExpiresSet;
		};

		[Flags]
		private enum InternetCookieFlags
		{
			INTERNET_COOKIE_NONE = 0x00000000,
			INTERNET_COOKIE_IS_SECURE = 0x00000001,
			INTERNET_COOKIE_IS_SESSION = 0x00000002,
			INTERNET_COOKIE_THIRD_PARTY = 0x00000010,
			INTERNET_COOKIE_PROMPT_REQUIRED = 0x00000020,
			INTERNET_COOKIE_EVALUATE_P3P = 0x00000040,
			INTERNET_COOKIE_APPLY_P3P = 0x00000080,
			INTERNET_COOKIE_P3P_ENABLED = 0x00000100,
			INTERNET_COOKIE_IS_RESTRICTED = 0x00000200,
			INTERNET_COOKIE_IE6 = 0x00000400,
			INTERNET_COOKIE_IS_LEGACY = 0x00000800,
			INTERNET_COOKIE_NON_SCRIPT = 0x00001000,
			INTERNET_COOKIE_HTTPONLY = 0x00002000,
			INTERNET_COOKIE_HOST_ONLY = 0x00004000,
			INTERNET_COOKIE_APPLY_HOST_ONLY = 0x00008000,
			INTERNET_COOKIE_HOST_ONLY_APPLIED = 0x00080000,
			INTERNET_COOKIE_SAME_SITE_STRICT = 0x00100000,
			INTERNET_COOKIE_SAME_SITE_LAX = 0x00200000,
			INTERNET_COOKIE_SAME_SITE_LEVEL_CROSS_SITE = 0x00400000,
			INTERNET_FLAG_RESTRICTED_ZONE = 0x00020000
		}

		private enum InternetCookieState
		{
			COOKIE_STATE_UNKNOWN = 0x0,
			COOKIE_STATE_ACCEPT = 0x1,
			COOKIE_STATE_PROMPT = 0x2,
			COOKIE_STATE_LEASH = 0x3,
			COOKIE_STATE_DOWNGRADE = 0x4,
			COOKIE_STATE_REJECT = 0x5,
			COOKIE_STATE_MAX = 0x6
		}
		#endregion

		#region P/Invocation API
		[DllImport("wininet.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern uint InternetSetCookieEx2(
			[In] string lpszUrl,
			[In] ref INTERNET_COOKIE2 cookie,
			[In] string p3pPolicy,
			[In] InternetCookieFlags dwFlags,
			out InternetCookieState cookieState
		);

		[DllImport("wininet.dll", EntryPoint = "InternetSetCookieExW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool InternetSetCookieEx(
			[In] string lpszUrl,
			[In] string lpszCookieName,
			[In] string lpszCookieData,
			InternetCookieFlags dwFlags,
			[In] IntPtr dwReserved
		);

		[DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool InternetSetOption(
			[In] int hInternet,
			[In] int dwOption,
			[In] int[] options,
			[In] int dwBufferLength
		);
		#endregion

		private static readonly System.Runtime.InteropServices.ComTypes.FILETIME FILETIME_NULL = new System.Runtime.InteropServices.ComTypes.FILETIME { dwHighDateTime = 0, dwLowDateTime = 0 };

		static System.Net.CookieContainer CookieContainer = CreateCookieContainer();

		private static readonly object guardWinINET = new Object();
		private static readonly object guardCookies = new Object();

		static CookieManager()
		{
			SuppressWininetBehavior();
		}

		static System.Net.CookieContainer CreateCookieContainer()
		{
			return new System.Net.CookieContainer(capacity: 1024, perDomainCapacity: 1024, maxCookieSize: 8192);
		}

		public static System.Net.CookieContainer GetCookieContainer(Uri server)
		{
			var cookies = CreateCookieContainer();
			lock (guardCookies)
			{
				cookies.Add(CookieContainer.GetCookies(server));
			}
			return cookies;
		}

		public static bool HasCookie(Uri server, string name)
		{
			return GetCookies(server).Any(item => item.Name == name);
		}

		public static void SetCookies(Uri server, String cookies)
		{
			var newCookieContainer = CreateCookieContainer();
			newCookieContainer.SetCookies(server, cookies);
			AddCookies(server, newCookieContainer.GetCookies(server));
		}

		public static String GetCookieHeader(Uri server)
		{
			lock (guardCookies)
			{
				return CookieContainer.GetCookieHeader(server);
			}
		}

		public static void AddCookie(Uri server, System.Net.Cookie cookie)
		{
			AddCookies(server, new System.Net.CookieCollection { cookie });
		}

		/// <remarks>
		///  Attempts to avoid using an excessive amount of invocations
		///  to IE dynamic library, only added cookies seem new or changed
		/// </remarks>
		public static void AddCookies(Uri server, CookieCollection newCookies)
		{
			var actualCookies = new CookieCollection();

			// As anticipated all the cookies needs to be sent
			// to the built-in handling of winINET as well, but
			// we start by filtering out the one's that seems
			// the same as what's already there, as an aprox
			// check of identity.

			CookieCollection existingCookies;
			lock (guardCookies)
			{
				existingCookies = CookieContainer.GetCookies(server);
			}
			foreach (System.Net.Cookie cookie in newCookies)
			{
				var current = existingCookies[cookie.Name];
				if (current != null && !cookie.Expired)
				{
					var age = cookie.TimeStamp - current.TimeStamp;
					if (age.TotalSeconds <= 30 && current.Value == cookie.Value)
					{
						continue;
					}
				}

				// Session logout / expired cookies seem to have empty value,
				// they are passed along as well so that winINET gets to know.
				actualCookies.Add(cookie);
			}

			if (actualCookies.Count > 0)
			{
				// The obvious one, simply track cookies we've received,
				// the internal consumer has covered much more ground.
				lock (guardCookies)
				{
					foreach (System.Net.Cookie cookie in actualCookies)
					{
						CookieContainer.Add(server, cookie);
					}
				}

				// Also pass the cookie to the built-in handling of winINET.
				// This can be guessed to be a consequence of that wininet is
				// also responsible for handling downloads that the application,
				// may decide to send a response with a Set-Cookie header, with
				// no fwd / backdoor to set that operating upon winINET (grrrr).
				lock (guardWinINET)
				{
					foreach (System.Net.Cookie cookie in actualCookies)
					{
						TransferCookieToOtherHttpStacks(server, cookie);
					}
				}
			}
		}

		public static System.Collections.Generic.IEnumerable<System.Net.Cookie> GetCookies(Uri server)
		{
			lock (guardCookies)
			{
				return CookieContainer.GetCookies(server).Cast<System.Net.Cookie>();
			}
		}

		private static System.Runtime.InteropServices.ComTypes.FILETIME SafeToFileTime(DateTime time)
		{
			try
			{
				var ts = time.Year >= 1601 ? time.ToFileTime() : 0;
				return new System.Runtime.InteropServices.ComTypes.FILETIME { dwHighDateTime = (int)(ts >> 32), dwLowDateTime = (int)(ts & 0xFFFFFFFFL) };
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine($"SafeToFileTime: time={time}, error={e}");
				return FILETIME_NULL;
			}
		}

		private static DateTime SafeToDateTime(System.Runtime.InteropServices.ComTypes.FILETIME filetime)
		{
			return DateTime.FromFileTime((long)filetime.dwHighDateTime << 32 | (uint)filetime.dwLowDateTime);
		}

		private static string CoerceDefaults(string value, string defaultValue = null)
		{
			return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
		}

		private static void TransferCookieToOtherHttpStacks(Uri server, System.Net.Cookie cookie)
		{
			try
			{
				var ic2 = new INTERNET_COOKIE2
				{
					pwszName = CoerceDefaults(cookie.Name),
					pwszValue = CoerceDefaults(cookie.Value),
					pwszDomain = CoerceDefaults(cookie.Domain),
					pwszPath = CoerceDefaults(cookie.Path),
					ftExpires = cookie.Expired ? FILETIME_NULL : SafeToFileTime(cookie.Expires),
					fExpiresSet = cookie.Expires != DateTime.MinValue,
					dwFlags = InternetCookieFlags.INTERNET_COOKIE_NONE
				};
				if (cookie.HttpOnly)
					ic2.dwFlags |= InternetCookieFlags.INTERNET_COOKIE_HTTPONLY;
				if (cookie.Secure)
					ic2.dwFlags |= InternetCookieFlags.INTERNET_COOKIE_IS_SECURE;
				if (cookie.Discard)
					ic2.dwFlags |= InternetCookieFlags.INTERNET_COOKIE_IS_SESSION;

				try
				{
					InternetSetCookieEx2(server.AbsoluteUri, ref ic2, null, InternetCookieFlags.INTERNET_COOKIE_NON_SCRIPT, out var state);
				}
				catch (EntryPointNotFoundException)
				{
					InternetSetCookieEx(server.AbsoluteUri, cookie.Name, cookie.Value, cookie.HttpOnly ? InternetCookieFlags.INTERNET_COOKIE_HTTPONLY : 0, IntPtr.Zero);
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine($"InternetSetCookieEx: url={server.AbsoluteUri}, name={cookie.Name}, error={e}");
			}
		}

		public static void ClearCookies()
		{
			lock (guardCookies)
			{
				CookieContainer = CreateCookieContainer();
			}

			try
			{
				lock (guardWinINET)
				{
					//
					// https://docs.microsoft.com/en-us/previous-versions/ms838272(v=msdn.10)
					//
					// When running inside the constrainst of the Internet Zone, cookies
					// are isolated to the scope of the domain that set them. Internet
					// Explorer 5 support suppression of promting when setting session
					// cookies.
					//
					// This is turned off by default, and makes no sense with today's
					// technologies, where servers controls the expiration, but wininet
					// will neverless keep cookies around when the server considers
					// a session long gone.
					//
					const int INTERNET_OPTION_END_BROWSER_SESSION = 42;
					InternetSetOption(0, INTERNET_OPTION_END_BROWSER_SESSION, null, 0);
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine($"InternetSetOption: error={e}");
			}
		}

		private static void SuppressWininetBehavior()
		{
			try
			{
				lock (guardWinINET)
				{
					//
					// https://docs.microsoft.com/en-us/previous-versions/ms775114(v=vs.85)
					//

					// INTERNET_SUPPRESS_COOKIE_POLICY - Ignores any configured cookie
					// policies and allows cookies to be set.
					const int INTERNET_OPTION_SUPPRESS_BEHAVIOR = 81;
					const int INTERNET_SUPPRESS_COOKIE_POLICY = 1;
					InternetSetOption(0, INTERNET_OPTION_SUPPRESS_BEHAVIOR, new int[] { INTERNET_SUPPRESS_COOKIE_POLICY }, 4);

					// INTERNET_SUPPRESS_COOKIE_PERSIST - Disables persistance of cookies across
					// a restart of the internal application.
					const int INTERNET_SUPPRESS_COOKIE_PERSIST = 3;
					InternetSetOption(0, INTERNET_OPTION_SUPPRESS_BEHAVIOR, new int[] { INTERNET_SUPPRESS_COOKIE_PERSIST }, 4);
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine($"InternetSetOption: error={e}");
			}
		}
	}
}
