/*
 * Wraps the remote "LDC.DataStructure" object. XML fetches the raw response and stamps three
 * attributes from its headers on the root element before returning the serialized text.
 * get_XMLCompressed normalizes the session id and forwards.
 */
using System.Xml;
using System.Runtime.InteropServices;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	[ComVisible(false)]
	public class TngDataStructure : TngObject
	{
		public TngDataStructure() : base("LDC.DataStructure") { }

		string Server
		{
			get { return _relay.GetPropertyValue<string>("Server"); }
			set { _relay.SetPropertyValue<string>("Server", value); }
		}

		public object XML()
		{
			var response = _relay.CallMethodRawResponse("XML");
			var document = new XmlDocument();
			document.LoadXml(response.Xml);
			document.DocumentElement.SetAttribute("generator-metrics", response.Headers.Get("X-LDC-Response-Time"));
			// "hyper-cache" is written only when the header is exactly "True"; a missing or
			// different value gives "ldc".
			document.DocumentElement.SetAttribute("generator-type", (response.Headers.Get("X-LDC-Hyper-Cache") ?? "") == "True" ? "hyper-cache" : "ldc");
			document.DocumentElement.SetAttribute("generator-os", response.Headers.Get("X-LDC-Generator-OS"));
			// The serialized string is returned, not the XmlDocument.
			return document.OuterXml;
		}
		public object get_XMLCompressed(string SessionIdentifier, ldcCompressionEnum Compression)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			return Relay.CallMethod<object>("get_XMLCompressed", new { SessionIdentifier, Compression });
		}
		public void Destroy() { }
	}
}
