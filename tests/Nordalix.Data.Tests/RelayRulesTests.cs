/*
 * Checks rules of Relay, TngObject and Relay.RelayException by calling them directly. The tests
 * cover how setting Server splits a URL into database, session and locale, and how locales are
 * written for Accept-Language and for LDC. They also cover when a session identifier is adopted,
 * how a trace id is stamped on request XML, and how Merge folds an inner exception into one
 * message. Each test builds its own objects.
 */
using System;
using System.Xml;
using Nordalix.Data.Components.Wrapper;
using Xunit;

namespace Nordalix.Data.Tests
{
	public class RelayRulesTests
	{
		[Fact]
		public void ServerTakesDatabaseSessionAndLocaleFromPathQueryAndFragment()
		{
			// With no database query parameter, the last path segment becomes the database.
			var relay = new Relay("LDC.Session") { Server = "https://crm.example.com/sales" };
			Assert.Equal("sales", relay.Database);

			// A database query parameter wins over the path, so 'support' replaces 'sales'.
			relay.Server = "https://crm.example.com/sales?database=support";
			Assert.Equal("support", relay.Database);

			// Session id and locale are read from the fragment. Locale gives the hyphen form,
			// while LocaleForLDC keeps the underscore form from the URL.
			relay.Server = "lime://crm.example.com/?database=hr#sessionid=890395890-1add&locale=en_GB";
			Assert.Equal("hr", relay.Database);
			Assert.Equal("890395890-1add", relay.SessionIdentifier);
			Assert.Equal("en-GB", relay.Locale);
			Assert.Equal("en_GB", relay.LocaleForLDC);
			// Built as server root + "ldc/" + the constructor's name + the action. The server's
			// trailing slash is not doubled.
			Assert.Equal("http://localhost:8080/ldc/LDC.Session/Refresh", new Relay("LDC.Session") { Server = "http://localhost:8080/" }.CreateAbsoluteUrlForLDC("Refresh"));
		}

		[Fact]
		public void AcceptLanguageListsOwnLocaleFirstThenTheSessionsAndDefault()
		{
			var first = new Relay("LDC.Session") { Locale = "sv_SE" };
			var second = new Relay("LDC.Session") { Locale = "fi_FI" };

			Assert.Equal("fi-FI", second.Locale);
			// The relay's own locale leads, followed by a comma and further entries weighted
			// q=0.9.
			Assert.StartsWith("fi-FI,", second.AcceptLanguage);
			Assert.Contains(";q=0.9", second.AcceptLanguage);
			Assert.StartsWith("sv-SE", first.AcceptLanguage);
			// With no locale set, Locale reads as an empty string, not null.
			Assert.Equal(string.Empty, new Relay("LDC.Session").Locale);
		}

		[Fact]
		public void SafeSessionIdentifierAdoptsOnlyWhenNoneIsStored()
		{
			// The first value is stored. Later calls, with another id or an empty string, return
			// the stored one.
			var tng = new TngObject("LDC.Session");
			Assert.Equal("abc", tng.SafeSessionIdentifier("abc"));
			Assert.Equal("abc", tng.SafeSessionIdentifier("other"));
			Assert.Equal("abc", tng.SafeSessionIdentifier(""));
		}

		/// <summary>
		/// Reaches InjectTraceId through a derived class.
		/// </summary>
		private class TraceIdProbe : TngObject
		{
			public static string Inject(ref string xml) => InjectTraceId(ref xml);
		}

		[Fact]
		public void InjectTraceIdTagsTheRootAndLeavesBadXmlAlone()
		{
			var xml = "<q><r/></q>";
			var traceId = TraceIdProbe.Inject(ref xml);
			Assert.Matches("^[0-9a-f]{32}$", traceId);
			var document = new XmlDocument();
			document.LoadXml(xml);
			Assert.Equal(traceId, document.DocumentElement.GetAttribute("traceid"));

			// Unparsable XML still yields an id, but the string passed by ref is left unchanged.
			var bad = "<q>";
			Assert.Matches("^[0-9a-f]{32}$", TraceIdProbe.Inject(ref bad));
			Assert.Equal("<q>", bad);
		}

		[Fact]
		public void MergeJoinsInnerMessagesAndDataOrKeepsTheException()
		{
			var inner = new InvalidOperationException("Disk full");
			inner.Data["Url"] = "http://x/";
			var outer = new Relay.RelayException("Save failed", inner, unchecked((int)0x80070070));

			// Merge returns a new exception that wraps the outer one and keeps its HResult. Its
			// message is the outer message, a blank line, the inner message, then each Data entry
			// as a tab-indented "key: value" line.
			var merged = Relay.RelayException.Merge(outer);
			Assert.NotSame(outer, merged);
			Assert.Equal(outer.HResult, merged.HResult);
			Assert.Same(outer, merged.InnerException);
			Assert.Equal("Save failed\r\n\r\nDisk full\n\tUrl: http://x/", merged.Message);

			// Without an inner exception, Merge returns the same instance, unless an HResult is
			// passed, which the result then carries.
			var plain = new Relay.RelayException("Alone", 5);
			Assert.Same(plain, Relay.RelayException.Merge(plain));
			Assert.Equal(7, Relay.RelayException.Merge(plain, 7).HResult);
		}
	}
}
