/*
 * Declares the COM dual interfaces that older clients bind to. They cover data access, data
 * structure, updates, database administration, files, sessions, cookies and system setup. Each
 * interface has a fixed Guid and can be called through IDispatch or directly through its vtable,
 * so member order, signatures and Guids all form the contract. Object parameters marked
 * UnmanagedType.Struct travel as VARIANTs, and enums marked I4 travel as 32-bit integers.
 */
using System;
using System.Runtime.InteropServices;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	/// <summary>
	/// Lets a COM client release the back-end object before the wrapper itself is released.
	/// </summary>
	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("9573EC02-B69B-496C-9FA7-180AA24A69F1")]
	public interface IDestroy
	{
		void Destroy();
	}

	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("933513E7-DD42-4D48-9EDE-7BE2D10DFBD0")]
	public interface IAttribute : IDestroy
	{
		string get_BasicXML(string XPath);
		string get_DatabaseXML();
		string get_XML();
	}

	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("9717F5B4-3372-47E0-A3E1-6243B4D66FA6")]
	public interface IDataAccess : IDestroy
	{
		object GetFile([MarshalAs(UnmanagedType.Struct)] object Field, int ID, [MarshalAs(UnmanagedType.Struct)] object Table);
		object GetXMLData(string Query, string SessionIdentifier);
		object GetXMLDataDistributed(string Query, string QueryExtras, string SessionIdentifier);
		object GetXMLDataCompressed(string Query, string SessionIdentifier, ldcXMLFormatEnum Format);
		object GetXMLFieldOptions([MarshalAs(UnmanagedType.Struct)] object Field, [MarshalAs(UnmanagedType.Struct)] object Parameters, string SessionIdentifier, [MarshalAs(UnmanagedType.Struct)] object Table);
		object GetXMLFieldOptionsCompressed([MarshalAs(UnmanagedType.Struct)] object Field, [MarshalAs(UnmanagedType.Struct)] object Parameters, string SessionIdentifier, ldcXMLFormatEnum Format, [MarshalAs(UnmanagedType.Struct)] object Table);
		string GetXMLFullTextQueryData(string Query, string SessionIdentifier, bool IncludeMetaData);

		/// <summary>
		/// Server is read-write but SessionIdentifier is set-only; the wrapper base class keeps its
		/// getter private to match.
		/// </summary>
		string Server { get; set; }
		string SessionIdentifier { set; }
	}

	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("DDFADA3C-E6C5-4E09-8224-AFADB6A975B9")]
	public interface IDataStructure : IDestroy
	{        
		/// <summary>
		/// The return value is marshalled as a VARIANT, so the implementation decides what type it
		/// holds.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Struct)] object XML();
		/// <summary>
		/// This is a plain method whose name looks like a property getter; COM clients call it as a
		/// method with two arguments.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Struct)] object get_XMLCompressed(string SessionIdentifier, ldcCompressionEnum Compression);
	
		string Server { get; set; }
		string SessionIdentifier { set; }
	}

	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("C4EAE336-139E-4398-AC6B-F08C6DEB2E08")]
	public interface IDataUpdate : IDestroy
	{
		/// <summary>
		/// Data arrives as a SAFEARRAY of unsigned bytes, which maps onto the managed byte array.
		/// </summary>
		void AddBatchData([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] byte[] Data, bool IsFirstBatch);
		string ExecuteBatchData(string SessionIndentifier, [MarshalAs(UnmanagedType.I4)] int Options);
		/// <summary>
		/// XML is passed by reference, so the implementation can replace the caller's string.
		/// </summary>
		string ExecuteProcedure(ref string XML, string SessionIdentifier, bool Async);
		string NewXML(object Table, int Count, string SessionIdentifier);
		string UpdateXML(string XML, string SessionIdentifier, [MarshalAs(UnmanagedType.I4)] int Options);

		/// <summary>
		/// Unlike most interfaces here, this one has no SessionIdentifier property; the update
		/// calls take the identifier as an argument instead.
		/// </summary>
		string Server { get; set;}
	}

	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("A23BF7C8-9516-41DC-9C57-B06860702EF9")]
	public interface IDatabase : IDestroy
	{
		string Language { get; set; }
		string SessionIdentifier { set; }
		/// <summary>
		/// UpdateMode crosses as a 32-bit integer in both directions and holds an ldcUpdateModeEnum
		/// value, such as 1 for batch.
		/// </summary>
		ldcUpdateModeEnum UpdateMode { [return: MarshalAs(UnmanagedType.I4)] get; [param: MarshalAs(UnmanagedType.I4)] set; }

	    void AddDatabase(string XML);		
		string FindGroups(string Domain, string Search);
		string FindUsers(string Domain, string Search);
		string GetDomains();
		/// <summary>
		/// The file comes back as a VARIANT rather than a string.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Struct)] object GetFile(int ID);
		string getSettings(string Filter);
		string getTemplates();
		string get_XML(string Filter);
		[return: MarshalAs(UnmanagedType.Struct)] object get_XMLCompressed(string SessionIdentifier, string Filter);
		void RemoveDatabase(string XML);
		void RemoveMember(string XML);
		void UpdateDatabase(string XML);
		void UpdateFile(string XML);
		string UpdateSettings(string XML);
		/// <summary>
		/// Validate takes the log mode as a 32-bit integer, for example 3 for errors or 255 for
		/// all.
		/// </summary>
		void Validate([MarshalAs(UnmanagedType.I4)] ldcLogModeEnum LogModeErrors);
		string UpdateBatch2();

		string SynchronizeADUsers(bool Commit);
    }

	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("30248A9E-2898-4862-BDBB-14094D82ABF5")]
	internal interface IDatabaseAccess : IDestroy
	{
		string Database { get; set; }
		ldcDatasetFormatEnum DatasetFormat { get; set; }                
		string Procedure { get; set; }

		/// <summary>
		/// ReturnValue is read-only and crosses as a 32-bit integer.
		/// </summary>
		int ReturnValue { [return: MarshalAs(UnmanagedType.I4)] get; }

		string ExecuteProcedure();
		/// <summary>
		/// Output values come back as VARIANTs, looked up by an identifier string.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Struct)] object getOutputValue(string Identifier);
		void setInputValue(string Identifier, object Value);
	}

	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("415014CD-032A-4D3E-8532-78232AD5FE86")]
	public interface IDatabaseMetadata : IDestroy
	{
		string Server { get; set; }
		string SessionIdentifier { set; }
		string Database { get; set; }

		string GetFeatures();
        string GetTimezoneInfo();
	}
	
	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("B5E3628E-DB4D-4C3B-9795-2007FC8595C4")]
	public interface IFile : IDestroy
	{
		/// <summary>
		/// FileID and Timestamp are in-out VARIANTs, so the implementation can write values back
		/// into the caller's variables.
		/// </summary>
		void AddFile([MarshalAs(UnmanagedType.Struct)] object File, [MarshalAs(UnmanagedType.Struct)] object Data, [MarshalAs(UnmanagedType.Struct)] ref object FileID, [MarshalAs(UnmanagedType.Struct)] ref object Timestamp);
		[return: MarshalAs(UnmanagedType.Struct)] object GetFile([MarshalAs(UnmanagedType.Struct)] object File);
		/// <summary>
		/// Compression crosses as a 32-bit integer, where 0 means none and 1 means zip.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Struct)] object GetFileCompressed([MarshalAs(UnmanagedType.Struct)] object File, string SessionIdentifier, [MarshalAs(UnmanagedType.I4)] ldcCompressionEnum Compression);
		string XML(string XPath);
		[return: MarshalAs(UnmanagedType.Struct)] object get_XMLCompressed(string XPath, string SessionIdentifier, ldcCompressionEnum Compression);
		void RemoveFile([MarshalAs(UnmanagedType.Struct)] object File, [MarshalAs(UnmanagedType.Struct)] object Timestamp);
	
		string Server { get; set; }
		string SessionIdentifier { set; }

		/// <summary>
		/// Value and Timestamp are passed by reference as VARIANTs, so the callee can update both.
		/// </summary>
		void UpdateFile([MarshalAs(UnmanagedType.Struct)] object File, [MarshalAs(UnmanagedType.Struct)] object Attribute, [MarshalAs(UnmanagedType.Struct)] ref object Value, [MarshalAs(UnmanagedType.Struct)] ref object Timestamp);
	}

	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("253977CB-5BE7-42E1-B3B1-72D6F55B98B7")]
	public interface IFileApi : IDestroy
	{
		/// <summary>
		/// Database is set-only here, while Server can also be read.
		/// </summary>
		string Database { set; }
		string Server { get; set; }
		string SessionIdentifier { set; }

		/// <summary>
		/// contents is an untyped object, while ids and results travel as strings.
		/// </summary>
		string Create(object contents, string filename);
		void Delete(string id);
		string Get(string id);
		object GetContents(string id);
		string SetLock(string id, bool lockFile);
		string Update(string id, object contents, string filename);
	}

	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("18A0BACF-B8E0-47C3-82D2-726F8CCD2AD8")]
	public interface ISession : IDestroy
	{
		/// <summary>
		/// ActiveGroups is a VARIANT in both directions, so the getter and the setter each carry
		/// their own marshalling attribute.
		/// </summary>
		object ActiveGroups { [return: MarshalAs(UnmanagedType.Struct)] get; [param: MarshalAs(UnmanagedType.Struct)] set; }
		void AddToLog(string SessionIdentifier,[MarshalAs(UnmanagedType.I4)]  ldcLogTypeEnum Type, string Source, string Location, string Number, string Message);
		object AllGroups { [return: MarshalAs(UnmanagedType.Struct)] get; }
		string Authenticate([MarshalAs(UnmanagedType.Struct)] object Database, string Workstation, bool Force, [MarshalAs(UnmanagedType.Struct)] object Application, string Username, bool Unique);
		ldcCompressionEnum Compression { [return: MarshalAs(UnmanagedType.I4)] get; [param: MarshalAs(UnmanagedType.I4)] set; }
		[return: MarshalAs(UnmanagedType.I4)] ldcAccessEnum GetAccess(int idpolicy);
		[return: MarshalAs(UnmanagedType.Struct)] object GetDatabases(bool ExcludeSubscribers);
		string GetDefaultDatabase();
		string Language { get; set; }
		/// <summary>
		/// Database and Application are VARIANTs, while ActualServer and ActualDatabase are in-out
		/// strings that the implementation can overwrite.
		/// </summary>
		string Login(string Username, string Password, [MarshalAs(UnmanagedType.Struct)] object Database, string Workstation, bool Force, [MarshalAs(UnmanagedType.Struct)] object Application, string Language, ref string ActualServer, ref string ActualDatabase);
		void Logout(string SessionIdentifier);
		void Refresh();

		string Server { get; set; }
		/// <summary>
		/// COM clients can only set this; Session satisfies it with the property it inherits from
		/// the base class.
		/// </summary>
		string SessionIdentifier { set; }
		void SetPassword(string OldPassword, string NewPassword);        
		bool Supports(string Attribute);
		int UserID { get; }
		string Username { get; }
		string GetFullVersion();
		bool UsingSSPI { get; }
		string DataStructure { get; }
		bool IsAdministrator { get; }
        void DisableSessionTimeoutError();
        string AcquireTokenViaSSPI();
        bool IsSecureConnection { get; }
        string HealthCheck();
        string LookupConfiguration(string key);
    }
    
	/// <summary>
	/// Unlike the other interfaces here, this one does not inherit IDestroy, and every method
	/// identifies its cookies by a uri string.
	/// </summary>
	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("83B6CFA7-6C12-4180-81FF-7C735661E6C2")]
	public interface ISessionManager
	{
		void SetCookies(string uri, string cookies);
		string GetCookies(string uri);
		string GetCookieHeader(string uri);
		void SetCookieHeader(string uri, string cookie);
	}

	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("CC40B8F5-67C2-4BB0-B83D-EFBF01BA74AB")]
	public interface ISystem : IDestroy
	{
		/// <summary>
		/// Databases are named by object arguments, and an object parameter crosses as a VARIANT by
		/// default.
		/// </summary>
		void ActivateServer(object Database);
		void AddDatabase(object Name, string InitialCatalog, string Datasource, string UserID, string Password);
        void AddDatabase2(string Database, string Settings);
		void CreateDatabase(object Database, bool ForReplication);
		bool DatabaseIsConnected(object Database, string Datasource, string UserID, string Password, bool RaiseError);
		bool DatabaseIsRegistered(object Database);
		void DropDatabase(object Database);
		int GetDatabaseVersion(object Database);
		string get_DatabaseXML(string Database);
		string get_DatabasesXML(string XPath);
		void RegisterDatabase(object Database);
		void RemoveDatabase(object Database);

		string Server { get; set; }

		bool ServerIsActive(object Database);
		void UnregisterDatabase(object Database);
		/// <summary>
		/// Value is in-out, so the callee may replace it before returning.
		/// </summary>
		void UpdateDatabase(object Database, object Attribute, ref object Value);
	}
}
