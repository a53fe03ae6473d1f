/*
 * Wraps the remote "LDC.File" object. AddFile and UpdateFile copy the backend's two-element result
 * back into the caller's ref variables. GetFile decodes the Base64 content into bytes. RemoveFile
 * treats a missing file as already removed. The compressed methods normalize the session id and
 * forward.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	[ComVisible(false)]
	public class TngFile : TngObject
	{
		public TngFile() : base("LDC.File") { }

		public void AddFile(object File, object Data, ref object FileID, ref object Timestamp)
		{
			var result = Relay.CallMethod<List<object>>("AddFile", new { File, Data, FileID, Timestamp });
			if (result != null)
			{
				// Element 0 is the file id and element 1 the timestamp; a null result leaves both
				// ref values unchanged.
				FileID = result[0];
				Timestamp = result[1];
			}
		}
		public object GetFile(object File)
		{
			var result = Relay.CallMethod<string>("GetFile", new { File });
			// An empty or null response gives null instead of an empty array.
			return string.IsNullOrEmpty(result) ? null : Convert.FromBase64String(result);
		}
		public string XML(string XPath)
		{
			return Relay.CallMethodXmlResponse("XML", new { XPath });
		}
		public void RemoveFile(object File, object Timestamp)
		{
			try
			{
				Relay.CallMethod<object>("RemoveFile", new { File, Timestamp });
			}
			catch (Exception ex) when (ex is FileNotFoundException || ex.InnerException is FileNotFoundException)
			{
				Trace.WriteLine($"Ignored removal of non-existing file \"{File}\". ({ex})");
			}
		}
		public void UpdateFile(object File, object Attribute, ref object Value, ref object Timestamp)
		{
			var result = Relay.CallMethod<List<object>>("UpdateFile", new { File, Attribute, Value, Timestamp });
			if (result != null)
			{
				// Element 0 is the stored value and element 1 the new timestamp.
				Value = result[0];
				Timestamp = result[1];
			}
		}
		public object GetFileCompressed(object File, string SessionIdentifier, ldcCompressionEnum Compression)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			return Relay.CallMethod<object>("GetFileCompressed", new { SessionIdentifier, File, Compression });
		}
		public object get_XMLCompressed(string XPath, string SessionIdentifier, ldcCompressionEnum Compression)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			return Relay.CallMethod<object>("get_XMLCompressed", new { SessionIdentifier, XPath, Compression });
		}
		public void Destroy() { }
	}
}
