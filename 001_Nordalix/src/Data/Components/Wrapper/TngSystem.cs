/*
 * Proxies the remote "LDC.System" object through _relay. Each method sends the remote method name
 * with an anonymous object whose property names become the argument names, and returns the
 * converted result. Void methods request an object result and discard it.
 */
using System.Runtime.InteropServices;

namespace Nordalix.Data.Components.Wrapper
{    
	[ComVisible(false)]
	public class TngSystem: TngObject
	{
		public TngSystem(): base("LDC.System")
		{
		}

		public void ActivateServer(object Database)
		{
			// The shorthand new { Database } creates a property named Database, the same as the
			// explicit form used elsewhere.
			_relay.CallMethod<object>("ActivateServer", new
			{
				Database
			});
		}

		public void AddDatabase(object Name, string InitialCatalog, string Datasource, string UserID, string Password)
		{
			_relay.CallMethod<object>("AddDatabase", new 
			{
				Name = Name,
				InitialCatalog = InitialCatalog,
				Datasource = Datasource,
				UserID = UserID,
				Password = Password
			});
		}

		public void AddDatabase2(string Database, string Settings)
		{
			_relay.CallMethod<object>("AddDatabase2", new 
			{
				Database = Database,
				Settings = Settings
			});
		}

		public void CreateDatabase(object Database, bool ForReplication)
		{
			_relay.CallMethod<object>("CreateDatabase", new
			{
				Database = Database,
				ForReplication = ForReplication
			});
		}

		/// <summary>
		/// CallMethod converts the remote result to bool, and RaiseError is sent like any other
		/// argument.
		/// </summary>
		public bool DatabaseIsConnected(object Database, string Datasource, string UserID, string Password, bool RaiseError)
		{
			return _relay.CallMethod<bool>("DatabaseIsConnected", new
			{
				Database = Database,
				Datasource = Datasource,
				UserID = UserID,
				Password = Password,
				RaiseError = RaiseError
			});
		}

		public bool DatabaseIsRegistered(object Database)
		{
			return _relay.CallMethod<bool>("DatabaseIsRegistered", new
			{
				Database = Database
			});
		}

		public void DropDatabase(object Database)
		{
			_relay.CallMethod<object>("DropDatabase", new
			{
				Database = Database
			});
		}

		/// <summary>
		/// OBSOLETE
		/// </summary>
		public int GetDatabaseVersion(object Database)
		{
			// LDCSystem returns a constant instead of calling this method.
			return _relay.CallMethod<int>("GetDatabaseVersion", new { Database });
		}

		public string get_DatabaseXML(string Database)
		{
			// The remote names drop the get_ prefix: DatabaseXML here and DatabasesXML below.
			return _relay.CallMethod<string>("DatabaseXML", new
			{
				Database = Database
			});
		}

		public string get_DatabasesXML(string XPath)
		{
			return _relay.CallMethod<string>("DatabasesXML", new
			{
				XPath = XPath
			});
		}

		public void RegisterDatabase(object Database)
		{
			_relay.CallMethod<object>("RegisterDatabase", new
			{
				Database = Database
			});
		}

		public void RemoveDatabase(object Database)
		{
			_relay.CallMethod<object>("RemoveDatabase", new
			{
				Database = Database
			});
		}

		public bool ServerIsActive(object Database)
		{
			return _relay.CallMethod<bool>("ServerIsActive", new
			{
				Database = Database
			});
		}

		public void UnregisterDatabase(object Database)
		{
			_relay.CallMethod<object>("UnregisterDatabase", new
			{
				Database = Database
			});
		}

		/// <summary>
		/// Only the current Value is sent. The ref parameter is never assigned, so nothing from the
		/// remote side reaches the caller through it.
		/// </summary>
		public void UpdateDatabase(object Database, object Attribute, ref object Value)
		{
			_relay.CallMethod<object>("UpdateDatabase", new
			{
				Database = Database,
				Attribute = Attribute,
				Value = Value
			});
		}
		
		public string GetHostingUsers()
		{
			// Called with no argument object, like the other parameterless calls.
			return _relay.CallMethod<string>("GetHostingUsers", null);
		}
	}
}
