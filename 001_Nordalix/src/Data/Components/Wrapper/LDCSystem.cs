/*
 * Exposes the LDC system object to COM as ISystem by forwarding each call, with unchanged
 * arguments, to the TngSystem reached through TngObject, which turns it into a remote call.
 * GetDatabaseVersion is the one member that does not forward.
 */
using System.Runtime.InteropServices;

namespace Nordalix.Data.Components.Wrapper
{
	[ClassInterface(ClassInterfaceType.None), Guid("DE13114D-F48D-49F4-8063-A85502D8D6C6")]
	public class LDCSystem: LdcObjectBase<TngSystem>, ISystem, IDestroy
	{
		public void ActivateServer(object Database)
		{
			this.TngObject.ActivateServer(Database);
		}

		public void AddDatabase(object Name, string InitialCatalog, string Datasource, string UserID, string Password)
		{
			this.TngObject.AddDatabase(Name, InitialCatalog, Datasource, UserID, Password);
		}

		public void AddDatabase2(string Database, string Settings)
		{
			this.TngObject.AddDatabase2(Database, Settings);
		}

		public void CreateDatabase(object Database, bool ForReplication)
		{
			this.TngObject.CreateDatabase(Database, ForReplication);
		}

		/// <summary>
		/// RaiseError is passed through as a remote argument; this wrapper neither raises nor
		/// catches anything itself.
		/// </summary>
		public bool DatabaseIsConnected(object Database, string Datasource, string UserID, string Password, bool RaiseError)
		{
			return this.TngObject.DatabaseIsConnected(Database, Datasource, UserID, Password, RaiseError);
		}

		public bool DatabaseIsRegistered(object Database)
		{
			return this.TngObject.DatabaseIsRegistered(Database);
		}

		public void DropDatabase(object Database)
		{
			this.TngObject.DropDatabase(Database);
		}

		/// <summary>
		/// Returns the fixed value 1813 for any Database, including null, and makes no remote call;
		/// TngSystem's own GetDatabaseVersion is not used.
		/// </summary>
		public int GetDatabaseVersion(object Database)
		{
			return 1813;
		}

		public string get_DatabaseXML(string Database)
		{
			return this.TngObject.get_DatabaseXML(Database);
		}

		public string get_DatabasesXML(string XPath)
		{
			return this.TngObject.get_DatabasesXML(XPath);
		}

		public void RegisterDatabase(object Database)
		{
			this.TngObject.RegisterDatabase(Database);
		}

		public void RemoveDatabase(object Database)
		{
			this.TngObject.RemoveDatabase(Database);
		}

		public bool ServerIsActive(object Database)
		{
			return this.TngObject.ServerIsActive(Database);
		}

		public void UnregisterDatabase(object Database)
		{
			this.TngObject.UnregisterDatabase(Database);
		}

		/// <summary>
		/// Value is passed by reference, but TngSystem.UpdateDatabase only sends it and never
		/// assigns it, so the caller's Value comes back unchanged.
		/// </summary>
		public void UpdateDatabase(object Database, object Attribute, ref object Value)
		{
			this.TngObject.UpdateDatabase(Database, Attribute, ref Value);
		}

		public string GetHostingUsers()
		{
			return this.TngObject.GetHostingUsers();
		}
	}
}
