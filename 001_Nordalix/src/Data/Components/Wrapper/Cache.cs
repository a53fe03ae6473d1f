/*
 * Exposes three COM-visible classes, DataUpdate, DataStructure and File, each a thin forwarder to
 * the typed TngObject supplied by its LdcObjectBase base. Every method passes its arguments
 * unchanged to the same-named method on that inner object and returns its result. ref parameters
 * are forwarded as ref, so values the inner object writes back reach the COM caller. Examples are
 * the rewritten procedure XML, and the file id and timestamp.
 */
using System;
using System.Runtime.InteropServices;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	/// <summary>
	/// ClassInterfaceType.None makes COM clients reach these members only through the implemented
	/// interfaces such as IDataUpdate, and the fixed Guid gives the class a stable COM identity
	/// across builds.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("EB6FC852-ECA7-4B02-8335-B42C6BA039B6")]
	public class DataUpdate : LdcObjectBase<TngDataUpdate>, IDataUpdate, IDestroy
	{
		public void AddBatchData(byte[] Data, bool IsFirstBatch)
		{
			TngObject.AddBatchData(Data, IsFirstBatch);
		}
		public string ExecuteBatchData(string SessionIndentifier, int Options)
		{
			return TngObject.ExecuteBatchData(SessionIndentifier, Options);
		}
		/// <summary>
		/// XML is ref because TngDataUpdate.ExecuteProcedure adds a traceid attribute to it and may
		/// replace it with the second element of the backend result.
		/// </summary>
		public string ExecuteProcedure(ref string XML, string SessionIdentifier, bool Async)
		{
			return TngObject.ExecuteProcedure(ref XML, SessionIdentifier, Async);
		}
		public string NewXML(object Table, int Count, string SessionIdentifier)
		{
			return TngObject.NewXML(Table, Count, SessionIdentifier);
		}
		public string UpdateXML(string XML, string SessionIdentifier, int Options)
		{
			return TngObject.UpdateXML(XML, SessionIdentifier, Options);
		}
		public string UpdateXMLBatch(string XML, string SessionIdentifier)
		{
			return TngObject.UpdateXMLBatch(XML, SessionIdentifier);
		}
	}
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("74DA4E0C-CF72-47B9-851F-729BC37FFF59")]
	public class DataStructure : LdcObjectBase<TngDataStructure>, IDataStructure, IDestroy
	{
		public object XML()
		{
			return TngObject.XML();
		}
		public object get_XMLCompressed(string SessionIdentifier, ldcCompressionEnum Compression)
		{
			return TngObject.get_XMLCompressed(SessionIdentifier, Compression);
		}
	}
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("DD224C54-4ACD-48D0-A053-50B24E6F79A4")]
	public class File : LdcObjectBase<TngFile>, IFile, IDestroy
	{
		/// <summary>
		/// FileID and Timestamp come back changed only when the backend returns a result; otherwise
		/// the caller's values stay as they were.
		/// </summary>
		public void AddFile(object File, object Data, ref object FileID, ref object Timestamp)
		{
			TngObject.AddFile(File, Data, ref FileID, ref Timestamp);
		}
		public object GetFile(object File)
		{
			return TngObject.GetFile(File);
		}
		public object GetFileCompressed(object File, string SessionIdentifier, ldcCompressionEnum Compression)
		{
			return TngObject.GetFileCompressed(File, SessionIdentifier, Compression);
		}

		public string XML(string XPath)
		{
			return TngObject.XML(XPath);
		}

		public object get_XMLCompressed(string XPath, string SessionIdentifier, ldcCompressionEnum Compression)
		{
			return TngObject.get_XMLCompressed(XPath, SessionIdentifier, Compression);
		}
		
		public void RemoveFile(object File, object Timestamp)
		{
			TngObject.RemoveFile(File, Timestamp);
		}
		/// <summary>
		/// Value and Timestamp are overwritten from the backend result in the same way as in
		/// AddFile.
		/// </summary>
		public void UpdateFile(object File, object Attribute, ref object Value, ref object Timestamp)
		{
			TngObject.UpdateFile(File, Attribute, ref Value, ref Timestamp);
		}
	}
}
