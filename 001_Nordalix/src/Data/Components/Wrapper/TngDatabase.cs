/*
 * Wraps the remote "LDC.Database" object. Its properties read and write through Relay on every
 * access and keep no local copy. Each method forwards its name and arguments to a relay call of
 * the same name. Only XMLCompressed normalizes a session id, and AddDatabase alone goes through
 * CallMethodIgnoreResult.
 */
using System.Runtime.InteropServices;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	[ComVisible(false)]
	public class TngDatabase : TngObject
	{
		public TngDatabase() : base("LDC.Database") { }

		/// <summary>
		/// Each get or set is a separate relay call, so reading a value right after setting it goes
		/// back to the remote side.
		/// </summary>
		public string Language
		{
			get { return Relay.GetPropertyValue<string>("Language"); }
			set { Relay.SetPropertyValue<string>("Language", value); }
		}
		public ldcUpdateModeEnum UpdateMode
		{
			get { return Relay.GetPropertyValue<ldcUpdateModeEnum>("UpdateMode"); }
			set { Relay.SetPropertyValue<ldcUpdateModeEnum>("UpdateMode", value); }
		}

		public void AddDatabase(string XML)
		{
			Relay.CallMethodIgnoreResult("AddDatabase", new { XML }, false, 1);
		}
		public string FindGroups(string Domain, string Search)
		{
			return Relay.CallMethod<string>("FindGroups", new { Domain, Search });
		}
		public string FindUsers(string Domain, string Search)
		{
			return Relay.CallMethod<string>("FindUsers", new { Domain, Search });
		}
		public string GetDomains()
		{
			return Relay.CallMethod<string>("GetDomains");
		}
		/// <summary>
		/// The result is returned as Relay gives it, with no Base64 decoding as in TngFile.GetFile.
		/// </summary>
		public object GetFile(int ID)
		{
			return Relay.CallMethod<object>("GetFile", new { ID });
		}
		public string getSettings(string Filter)
		{
			return Relay.CallMethod<string>("getSettings", new { Filter });
		}
		public string getTemplates()
		{
			return Relay.CallMethod<string>("getTemplates");
		}
		public string XML(string Filter)
		{
			return Relay.CallMethod<string>("XML", new { Filter });
		}
		public object XMLCompressed(string SessionIdentifier, string Filter)
		{
			SessionIdentifier = SafeSessionIdentifier(SessionIdentifier);
			return Relay.CallMethod<object>("XMLCompressed", new { SessionIdentifier, Filter });
		}
		/// <summary>
		/// Any result of this call is discarded.
		/// </summary>
		public void RemoveDatabase(string XML)
		{
			Relay.CallMethod<object>("RemoveDatabase", new { XML });
		}
		public void RemoveMember(string XML)
		{
			Relay.CallMethod<object>("RemoveMember", new { XML });
		}
		public void UpdateDatabase(string XML)
		{
			Relay.CallMethod<object>("UpdateDatabase", new { XML });
		}
		public void UpdateFile(string XML)
		{
			Relay.CallMethod<object>("UpdateFile", new { XML });
		}
		public string UpdateSettings(string XML)
		{
			return Relay.CallMethod<string>("UpdateSettings", new { XML });
		}
		public void Validate(ldcLogModeEnum LogModeErrors)
		{
			Relay.CallMethod<object>("Validate", new { LogModeErrors });
		}
		public string UpdateBatch2()
		{
			return Relay.CallMethod<string>("UpdateBatch2");
		}
		public string SynchronizeADUsers(bool Commit)
		{
			return Relay.CallMethod<string>("SynchronizeADUsers", new { Commit });
		}
		public void Destroy() { }
	}
}
