/*
 * Holds the Relay that every wrapper call goes through, and exposes its server, database and
 * session identifier as properties. The constructor builds the relay, and these properties read it
 * without a null check. InjectTraceId lets derived classes tag an XML request with a fresh trace
 * id.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace Nordalix.Data.Components.Wrapper
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class TngObject
    {
        protected Relay _relay = null;

        public Relay Relay => _relay;

        public string Database
        {
            get { return _relay.Database; }
            set { _relay.Database = value; }
        }

        public string RemoteServer
        {
            get { return _relay.Server; }
            set { _relay.Server = value; }
        }

        public string SessionIdentifier
        {
            get { return _relay.SessionIdentifier; }
            set { _relay.SessionIdentifier = value; }
        }

        public string SafeSessionIdentifier(string sessionId)
        {
            // Adopts sessionId only when none is stored yet. With nothing stored and "abc" passed,
            // it stores and returns "abc"; with "x" stored and "abc" passed, it returns "x".
            if (string.IsNullOrWhiteSpace(this.SessionIdentifier) && !string.IsNullOrWhiteSpace(sessionId))
            {
                this.SessionIdentifier = sessionId;
            }

            return this.SessionIdentifier;

        }

        static TngObject()
        {
        }

        /// <summary>
        /// This parameterless form is what the new() constraint in LdcObjectBase needs, and it
        /// gives the relay an empty progId.
        /// </summary>
        public TngObject() : this(string.Empty)
        {
        }

        public TngObject(string progId)
        {
            _relay = new Relay(progId);
        }

        /// <summary>
        /// GETs path below the API base, for example "server" as "/api/v1/server".
        /// </summary>
        public T Get<T>(string path, object payload, string parameters) where T : class
        {
            return _relay.Send<T>(Relay.Verbs.Get, Relay.ApiBase + path, payload, parameters);
        }

        protected static string InjectTraceId(ref string xmlString)
        {
            // Format N gives 32 hex digits with no hyphens.
            String traceId = Guid.NewGuid().ToString("N");
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlString);
                // The id goes on the root element, so "<q/>" becomes "<q traceid=\"...\"/>".
                xmlDoc.DocumentElement.SetAttribute("traceid", traceId);
                xmlString = xmlDoc.OuterXml;
            }
            catch (Exception e)
            {
                // On bad XML the error is traced, xmlString stays unchanged, and the id is still
                // returned.
                Trace.TraceError(String.Format("Failed to inject traceid. {0}", e));
            }

            return traceId;
        }
    }
}
