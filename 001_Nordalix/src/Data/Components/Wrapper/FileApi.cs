/*
 * Lets COM callers create, replace, read, download, delete and lock or unlock stored files by
 * sending requests through the base class's Relay, using paths relative to the relay's base.
 * Uploads carry the file name in a Content-Disposition header. JSON replies are mapped onto
 * FileInfo, and MakeFileInfoResult turns that into an XML string, which is what every method
 * except Delete and GetContents returns.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml.Linq;

using static Nordalix.Data.Components.Wrapper.Relay;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nordalix.Data.Components.Wrapper
{
    /// <summary>
    /// The JSON shape of a file record. Fields with no matching property are collected in
    /// AdditionalData, which is where the "_links" object is read from.
    /// </summary>
    class FileInfo
    {
        [JsonProperty(PropertyName = "id")]
        public long ID {get;set;}
        [JsonProperty(PropertyName = "filename")]
        public string Filename { get; set; }
        [JsonProperty(PropertyName = "extension")]
        public string Extension { get; set; }
        [JsonProperty(PropertyName = "content_type")]
        public string ContentType { get; set; }
        [JsonProperty(PropertyName = "size")]
        public long Size { get; set; }
        [JsonProperty(PropertyName = "locked_by")]
        public long? LockedBy { get; set; }
        [JsonProperty(PropertyName = "last_modified")]
        public DateTime Timestamp { get; set; }
        [JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, JToken> AdditionalData { get; set; }
        /// <summary>
        /// Builds a name-to-href map from "_links". For example,
        /// {"_links":{"self":{"href":"/f/7/"},"x":{}}} gives {self: "/f/7/"}, because entries with
        /// no href or an empty href are skipped.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, string> Links
        {
            get
            {
                var links = new System.Collections.Generic.Dictionary<string, string>();
                if (AdditionalData.TryGetValue("_links", out JToken linksRoot))
                {
                    foreach (var item in linksRoot.Children<JProperty>())
                    {
                        var href = item.Value.SelectToken("href")?.Value<string>();
                        if (!string.IsNullOrEmpty(href))
                        {
                            links.Add(item.Name, href);
                        }
                    }
                }
                return links;
            }
        }
    }

    [Guid("E5241BBC-7841-4A0A-B25A-70D79F395B08"), ClassInterface(ClassInterfaceType.None)]
    public class FileApi : LdcObjectBase<TngObject>, IFileApi, IDestroy
    {
        /// <summary>
        /// An empty relative path, so Create posts to the relay's base path itself.
        /// </summary>
        const string endPoint = "";

        public string Create(object contents, string filename)
        {
            // service wants endpoint without trailing slash
            return Upload("POST", endPoint, contents, filename);
        }

        public void Delete(string id)
        {

            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Missing id parameter.", "id");

            // For id "17" the request is DELETE 17/. Ids are used without escaping, and the
            // trailing slash is part of every per-file path.
            this.Relay.Send("DELETE", $"{id}/", null);
        }

        public string Get(string id)
        {

            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Missing id parameter.", "id");
            return MakeFileInfoResult(this.Relay.Send<FileInfo>("GET", $"{id}/", null));

        }

        public object GetContents(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Missing id parameter.", "id");
            // Asks for the raw bytes and returns the reply's RawValue as is, instead of parsing it
            // into a FileInfo.
            return this.Relay.Send("GET", $"{id}/contents/", null, "", new WebHeaderCollection() { { "Accept", "application/octet-stream" } }).RawValue;
        }

        public string SetLock(string id, bool lockFile)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Missing id parameter.", "id");
                // lockFile true sends POST and false sends DELETE to the same "{id}/lock/" path.
                // Both return the file's updated XML.
                return MakeFileInfoResult(Relay.Send<FileInfo>(lockFile ? "POST" : "DELETE", $"{id}/lock/", null, "", null, null, 2));
            }
            catch (Exception ex) when (ex.HResult == -2145844845 || ex.HResult == -2147024864)
            {
                throw RelayException.Merge(ex, -2147188721);
            }
        }

        public string Update(string id, object contents, string filename)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Missing id parameter.", "id");
            return Upload("PUT", $"{id}/", contents, filename);
        }

        /// <summary>
        /// Shared by Create (POST to the base path) and Update (PUT to "{id}/"). A null filename
        /// throws inside EscapeDataString before anything is sent.
        /// </summary>
        private string Upload(string method, string endpoint, object contents, string filename)
        {

            return MakeFileInfoResult(Relay.Send<FileInfo>(
                method,
                endpoint,
                contents,
                "",
                new WebHeaderCollection() { { "Content-Disposition", $"inline; filename*=UTF-8''{System.Uri.EscapeDataString(filename)}" } },
                TimeSpan.FromMinutes(10),
                2
            ));

        }

        private static string MakeFileInfoResult(FileInfo fileInfo)
        {
            var result = new XElement("file",
                new XAttribute("id", fileInfo.ID),
                new XAttribute("filename", fileInfo.Filename),
                new XAttribute("contenttype", fileInfo.ContentType),
                new XAttribute("fileextension", fileInfo.Extension),
                new XAttribute("size", fileInfo.Size),
                new XAttribute("timestamp", fileInfo.Timestamp));
            // lockedby appears only when the file is locked, so callers treat its absence as
            // unlocked.
            if (fileInfo.LockedBy.HasValue)
                result.Add(new XAttribute("lockedby", fileInfo.LockedBy.Value));

            foreach (var link in fileInfo.Links)
            {
                result.Add(new XElement("link",
                    new XAttribute("id", link.Key),
                    new XAttribute("href", link.Value)
                    ));
            }
            return result.ToString();
        }
    }
}
