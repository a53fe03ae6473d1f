/*
 * Wraps the remote "LDC.DataAccess" object. Most methods pass the session id through
 * SafeSessionIdentifier, and query methods get a trace id from InjectTraceId before forwarding to
 * Relay. GetXMLData keeps a static list of recent results that every instance and thread shares,
 * so the same session and query asked again within 500 ms reuses the stored result.
 * GetXMLFullTextQueryData sends two query forms, marked by a fixed prefix, as direct HTTP GET
 * requests instead of a relay method call.
 */
using System;
using System.Runtime.InteropServices;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	[ComVisible(false)]
	public class TngDataAccess : TngObject
	{
		/// <summary>
		/// An entry whose Result is still null means nothing has been fetched yet for that key.
		/// </summary>
		private class CacheEntry
		{
			public string CacheKey { get; set; }
			private object result = null;
			public DateTime timeStamp = DateTime.MinValue;
			public DateTime TimeStamp { get { return timeStamp; } }

			public object Result
			{
				get { lock (this) { return result; } }
				// The timestamp is set when a result is stored, not when the entry is created. An
				// entry that never gets a result keeps DateTime.MinValue and counts as expired on
				// the next trim.
				set { lock (this) { timeStamp = DateTime.Now; result = value; } }
			}
		}
		/// <summary>
		/// Static, so the list is shared by all TngDataAccess instances; access goes through the
		/// lock in GetFromCache.
		/// </summary>
		private static System.Collections.Generic.List<CacheEntry> cache = new System.Collections.Generic.List<CacheEntry>();
		// Exposes method GetFromCache($key) with built-in locking.
		private CacheEntry GetFromCache(string CacheKey)
		{
			lock (cache)
			{
				// Trim entries older than 500ms:
				var cutoff = DateTime.Now - TimeSpan.FromMilliseconds(500);
				// Trimming happens only at the front. At t=800 ms the cutoff is t=300 ms, so a
				// first entry stamped t=200 is removed, and one stamped t=400 stops the loop.
				while (cache.Count > 0 && cache[0].TimeStamp < cutoff)
					cache.RemoveAt(0);

				// Find existing entry with key:
				int i = cache.Count;
				// Searches from newest to oldest and returns the first entry with an equal key.
				while (--i >= 0)
					if (cache[i].CacheKey == CacheKey)
						return cache[i];

				// Add new entry:
				var entry = new CacheEntry() { CacheKey = CacheKey };
				cache.Add(entry);
				return entry;
			}
		}

		public TngDataAccess() : base("LDC.DataAccess") { }

		public object GetFile(Object Field, int ID, Object Table)
		{
			var result = Relay.CallMethodXmlResponse("GetFile", new { Field, ID, Table });
			// An empty or null response gives null; otherwise the Base64 text is decoded to a byte
			// array.
			return string.IsNullOrEmpty(result) ? null : Convert.FromBase64String(result);
		}
		public object GetXMLData(string Query, string SessionIdentifier)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);

			// The key is built from the Query as passed in, before InjectTraceId can rewrite it,
			// so the injected trace id never affects cache hits.
			var cacheEntry = GetFromCache(SessionIdentifier + "_" + Query);
			if (cacheEntry.Result == null)
			{
				string generatedTraceId = InjectTraceId(ref Query);
				cacheEntry.Result = Relay.CallMethodXmlResponse("GetXMLData", new { SessionIdentifier, Query }, traceId: generatedTraceId);
			}
			return cacheEntry.Result;
		}
		public object GetXMLDataDistributed(string Query, string Extras, string SessionIdentifier)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			string generatedTraceId = InjectTraceId(ref Query);
			return Relay.CallMethodXmlResponse("GetXMLDataDistributed", new { SessionIdentifier, Query, Extras }, traceId: generatedTraceId);
		}
		public object GetXMLFieldOptions(object Field, object Parameters, string SessionIdentifier, object Table)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			return Relay.CallMethod<object>("GetXMLFieldOptions", new { SessionIdentifier, Field, Parameters, Table });
		}
		public string GetXMLFullTextQueryData(string Query, string SessionIdentifier, bool IncludeMetaData)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			string generatedTraceId = InjectTraceId(ref Query);

			// Split with a limit of 3 keeps any later colons in the last part. For
			// "<prefix>:abc:x:y", sec[1] is "abc" and sec[2] is "x:y"; sec[1] fills both match and
			// type.
			if (Query.StartsWith("{1A35B1EF-7EC4-4D51-97C5-0902AFF4056E}:"))
			{
				//Database MRU search via new Search API
				var sec = Query.Split(new char[] { ':' }, 3);

				var requestUrl = Relay.CreateAbsoluteUrl(
					string.Format("/{0}/webclient/search/?count=&match={1}&type={2}&limit=1000&q={3}",
					System.Uri.EscapeUriString(Database),
					Uri.EscapeDataString(sec[1]),
					Uri.EscapeDataString(sec[1]),
					Uri.EscapeDataString(sec[2])));

				// The JSON text of the HTTP response is returned, not XML.
				return Relay.ServerRequest("Search", "GET", requestUrl, null, null, false, true, null, null, generatedTraceId).JSon;
			}

			// Here sec[1] becomes a path segment and sec[2] the q parameter of the request.
			if (Query.StartsWith("{366C6F27-DBB0-4A3D-97E3-AD17B06D16A0}:"))
			{
				//limeobject.aggregate()
				var sec = Query.Split(new char[] { ':' }, 3);

				var requestUrl = Relay.CreateAbsoluteUrl(
					string.Format("/{0}/webclient/limeobject/{1}/aggregate/property/count/?q={2}",
					Uri.EscapeUriString(Database),
					Uri.EscapeDataString(sec[1]),
					Uri.EscapeDataString(sec[2])));

				return Relay.ServerRequest("Search", "GET", requestUrl, null, null, false, true, null, null, generatedTraceId).JSon;
			}
			// All other queries go to the relay method of the same name.
			return Relay.CallMethod<string>("GetXMLFullTextQueryData", new { SessionIdentifier, Query, IncludeMetaData }, traceId: generatedTraceId);
		}
		public object GetXMLDataCompressed(string Query, string SessionIdentifier, ldcXMLFormatEnum Format)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			string generatedTraceId = InjectTraceId(ref Query);
			return Relay.CallMethod<object>("GetXMLDataCompressed", new { SessionIdentifier, Query, Format }, traceId: generatedTraceId);
		}
		public object GetXMLFieldOptionsCompressed(object Field, object Parameters, string SessionIdentifier, ldcXMLFormatEnum Format, object Table)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			return Relay.CallMethod<object>("GetXMLFieldOptionsCompressed", new { SessionIdentifier, Field, Parameters, Format, Table });
		}
		public void Destroy() { }
	}
}
