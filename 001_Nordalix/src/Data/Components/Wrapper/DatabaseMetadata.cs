/*
 * Fetches this database's metadata as JSON through Relay, caches it, and turns parts of it into
 * small XML strings. GetFeatures and GetTimezoneInfo both read through GetMetadataValue, which
 * fetches on first use and reuses the cached object afterwards.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Nordalix.Data.Components.Wrapper
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("D8542119-1077-493C-8777-D0E3793BE33A")]
    public class DatabaseMetadata : LdcObjectBase<TngObject>, IDatabaseMetadata, IDestroy
    {
        /// <summary>
        /// Stays null until a fetch returns a non-null object, so a null response is fetched again
        /// on the next call.
        /// </summary>
        private JObject _metadata;

        public string GetFeatures()
        {
            dynamic response = this.GetMetadataValue("features");
            var features = new XElement("features");

            // Array form: each entry becomes a feature named by its value, and "import" in any
            // letter case is renamed to "import-ui". For example, ["Import","x"] gives features
            // named import-ui and x.
            if (response is JArray)
            {
                foreach (var feature in response)
                {
                    if (String.Compare(feature.Value, "import", CultureInfo.CurrentCulture, CompareOptions.IgnoreCase) == 0)
                    {
                        features.Add(new XElement("feature", new XAttribute("name", "import-ui")));
                        continue;
                    }
                    features.Add(new XElement("feature", new XAttribute("name", feature.Value)));
                }

                return features.ToString();
            }

            // Object form: each property becomes a feature, and its child properties become
            // attributes. A "url" value is expanded to a full server address.
            if (response is JObject)
            {
                foreach (var item in response)
                {
                    XElement feature = new XElement("feature", new XAttribute("name", item.Name));
                    foreach (var attr in item.Value)
                    {
                        string attrURL = (string)attr.Value;

                        if (attr.Name == "url")
                        {
                            attrURL = Relay.BuildFullServerUri(attrURL).AbsoluteUri;
                        }

                        feature.Add(new XAttribute(attr.Name, attrURL));
                    }
                    features.Add(feature);
                }
                return features.ToString();
            }
            // A missing value, or any other JSON shape, yields an empty features element.
            return features.ToString();
        }

        public string GetTimezoneInfo()
        {
            dynamic response = this.GetMetadataValue("tz-info");
            var timezone = new XElement("tz-info");
            // A missing metadata value is written as "undefined".
            timezone.Add(new XAttribute("tz-name", (response != null) ? response.Value : "undefined"));
            return timezone.ToString();
        }

        protected object GetMetadataValue(string name)
        {
            if (_metadata == null)
            {
                _metadata = Relay.Send<JObject>("GET", "/api/v1/" + Database + "/", null, "client=desktop");
            }
            // The fetch returned null, so callers get null and produce their default output.
            if (_metadata == null)
            {
                return null;
            }
            return _metadata[name];
        }
    }
}
