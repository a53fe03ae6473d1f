/*
 * Holds a session description deserialized from JSON. Known keys map to typed properties through
 * JsonProperty, and every other top-level key lands in AdditionalData through JsonExtensionData.
 * LookupSetting and LookupValue read those extra keys with a dotted path, and Server is built on
 * them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nordalix.Data.Components.Wrapper
{
	class SessionData
	{
		[JsonProperty(PropertyName = "id")]
		public string Session { get; set; }
		[JsonProperty(PropertyName = "user_id")]
		public int UserId { get; set; }
		[JsonProperty(PropertyName = "username")]
		public string UserName { get; set; }
		[JsonProperty(PropertyName = "language")]
		public string Language { get; set; }
		[JsonProperty(PropertyName = "admin")]
		public bool IsAdministrator { get; set; }
		[JsonProperty(PropertyName = "ldc_version")]
		public string FullVersion { get; set; }
		[JsonProperty(PropertyName = "datastructure")]
		public string Datastructure { get; set; }
		[JsonProperty(PropertyName = "database")]
		public string Database { get; set; }
		[JsonProperty(PropertyName = "display_name")]
		public string DisplayName { get; set; }
		[JsonProperty(PropertyName = "cookies")]
		public Cookie[] Cookies { get; set; }


		[JsonExtensionData]
		public IDictionary<string, JToken> AdditionalData { get; set; }

		/// <summary>
		/// For "_links.self.href", "_links" is found in AdditionalData and "self.href" is then
		/// resolved inside it; when "_links" is absent the result is "".
		/// </summary>
		public string Server { get { return LookupValue("_links.self.href", ""); } }

		public JToken LookupSetting(string key)
		{
			// The split yields at most two parts, so "a.b.c" becomes "a" and "b.c"; only the first
			// segment is a dictionary key, and the rest is a JSON path.
			var keySet = key.Split(new[] { '.' }, 2);
			JToken value;
			if (AdditionalData.TryGetValue(keySet[0], out value))
				return keySet.Length == 1 ? value : value.SelectToken(keySet[1]);

			return null;
		}
		public T LookupValue<T>(string key, T defaultValue)
		{
			var value = LookupSetting(key);
			// A missing key gives defaultValue, and a found token is converted to T by Value<T>.
			return value == null ? defaultValue : value.Value<T>();
		}
	}
}
