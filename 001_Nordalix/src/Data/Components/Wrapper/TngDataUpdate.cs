/*
 * Wraps the remote "LDC.DataUpdate" object. ExecuteProcedure parses the procedure XML, stamps a
 * fresh trace id on its root, derives a call timeout from its timeout attribute, and then calls
 * Relay, handing the returned XML back through ref. Its failures are rethrown with the procedure
 * name. The other methods normalize the session id, may add a trace id, and forward.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	[ComVisible(false)]
	public partial class TngDataUpdate : TngObject
	{
		public TngDataUpdate() : base("LDC.DataUpdate") { }

		string Server
		{
			get { return _relay.GetPropertyValue<string>("Server"); }
			set { _relay.SetPropertyValue<string>("Server", value); }
		}

		public string ExecuteProcedure(ref string XML, string SessionIdentifier, bool Async)
		{
			int? logging = 1;
			TimeSpan? timeout = null;

			// The same id is written into the XML and passed to Relay, so both carry one trace id.
			var traceId = Guid.NewGuid().ToString("N");
			string procName = null;

			try
			{
				var document = new XmlDocument();
				document.LoadXml(XML);
				var properties = document.DocumentElement;
				procName = properties.GetAttribute("name") ?? "";
				// Trick to avoid logging of _get* methods:
				if (procName.Contains("_get"))
					logging = null;
				// GetAttribute returns "" for a missing attribute, so TryParse fails and timeout
				// stays null. "0" gives 300 s, and "45" gives 45 s.
				if (int.TryParse(properties.GetAttribute("timeout") ?? "0", out int s))
					timeout = TimeSpan.FromSeconds(s != 0 ? s : 300);
				properties.SetAttribute("traceid", traceId);
				// XML is reassigned only after every step above succeeds, so a parse failure
				// leaves the caller's XML untouched.
				XML = document.OuterXml;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(string.Format("DataUpdate.ExecuteProcedure: Failed to parse XML. error={0}", ex));
			}

			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			try
			{
				var result = Relay.CallMethod<string[]>("ExecuteProcedure", new { SessionIdentifier, XML, Async }, timeout: timeout, traceId: traceId);
				if (result == null) return string.Empty;
				// For a two-element result, the second element replaces the caller's XML and the
				// first is returned.
				if (2 == result.Length) XML = result[1];
				return result[0];
			}
			catch (Exception e)
			{
				// The procedure name is included so the error shows which call failed; procName is
				// null if parsing failed first.
				throw Relay.RelayException.Merge(new Relay.RelayException($"Call to backend procedure \"{procName}\" failed.", e));
			}
		}
		public string NewXML(object Table, int Count, string SessionIdentifier)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			return Relay.CallMethod<string>("NewXML", new { SessionIdentifier, Table, Count });
		}
		public string UpdateXML(string XML, string SessionIdentifier, int Options)
		{
			// The C++ database implementation ignore some options that are passed as query parameters.
			Options &= ~0x03;
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			string generatedTraceId = InjectTraceId(ref XML);
			return Relay.CallMethod<string>("UpdateXML", new { SessionIdentifier, XML, Options }, traceId: generatedTraceId);
		}
		/// <summary>
		/// No session id is sent with batch data.
		/// </summary>
		public void AddBatchData(byte[] Data, bool IsFirstBatch)
		{
			Relay.CallMethod<object>("AddBatchData", new { Data, IsFirstBatch });
		}
		public string ExecuteBatchData(string SessionIdentifier, int Options)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			return Relay.CallMethod<string>("ExecuteBatchData", new { SessionIdentifier, Options });
		}
		public string UpdateXMLBatch(string XML, string SessionIdentifier)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			string generatedTraceId = InjectTraceId(ref XML);
			return Relay.CallMethod<string>("UpdateXMLBatch", new { SessionIdentifier, XML }, traceId: generatedTraceId);
		}
		public void Destroy() { }
	}
}
