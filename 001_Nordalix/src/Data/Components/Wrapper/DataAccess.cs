/*
 * Exposes the data-access calls of IDataAccess to COM clients. Every argument goes unchanged to a
 * TngDataAccess created on first use, and its result is returned as is. No state is kept here
 * beyond that back-end object. Server and SessionIdentifier come from the base class, and each
 * query also takes a session identifier as an argument.
 */
using System;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	/// <summary>
	/// ClassInterfaceType.None means COM clients see only the declared interfaces, and the fixed
	/// Guid is the class identifier they bind to.
	/// </summary>
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.Guid("A7F066E0-A9A7-44BB-9C5F-54F81898ED39")]
	public class DataAccess : LdcObjectBase<TngDataAccess>, IDataAccess
	{
		public object GetFile(object Field, int ID, object Table)
		{
            return this.TngObject.GetFile(Field, ID, Table);
		}

		public object GetXMLData(string Query, string SessionIdentifier)
		{
            return this.TngObject.GetXMLData(Query, SessionIdentifier);
		}

		public object GetXMLDataDistributed(string Query, string QueryExtras, string SessionIdentifier)
		{
            return this.TngObject.GetXMLDataDistributed(Query, QueryExtras, SessionIdentifier);
		}

		public object GetXMLDataCompressed(string Query, string SessionIdentifier, ldcXMLFormatEnum Format)
		{
            return this.TngObject.GetXMLDataCompressed(Query, SessionIdentifier, Format);
		}

		public object GetXMLFieldOptions(object Field, object Parameters, string SessionIdentifier, object Table)
		{
            return this.TngObject.GetXMLFieldOptions(Field, Parameters, SessionIdentifier, Table);
		}

		public object GetXMLFieldOptionsCompressed(object Field, object Parameters, string SessionIdentifier, ldcXMLFormatEnum Format, object Table)
		{
            return this.TngObject.GetXMLFieldOptionsCompressed(Field, Parameters, SessionIdentifier, Format,  Table);
		}

		public string GetXMLFullTextQueryData(string Query, string SessionIdentifier, bool IncludeMetaData)
		{
            return this.TngObject.GetXMLFullTextQueryData(Query, SessionIdentifier, IncludeMetaData);
		}
	}
}
