using System.Collections.Generic;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	/// <summary>
	/// Synchronizer component (formerly known as replicator).
	/// Synchronizes Lime installations with each other.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class TngSynchronizer : TngObject
	{
		private string _sessionIdentifier = string.Empty;

		public TngSynchronizer()
			: base("LDC.Synchronizer")
		{

		}

		public string SessionIdentifier
		{
			set
			{
				_sessionIdentifier = value;
				_relay.SessionIdentifier = value;
			}
		}

		/// <summary>
		/// True if this Lime installation is setup as synchronizable (replicable).
		/// </summary>
		/// <returns>boolean value</returns>
		public bool Enabled
		{
			get
			{
				return this._relay.GetPropertyValue<bool>("Enabled");
			}
		}

		public void AddSubscriber(string DataSource, string Database, string Username, string Password)
		{
			_relay.CallMethod<object>("AddSubscriber", new List<string> { "DataSource", "Database", "Username", "Password" }, new object[] { DataSource, Database, Username, Password });
		}

		public void BeginSynchronize(ldcSyncDirectionEnum Direction)
		{
			_relay.CallMethod<object>("BeginSynchronize", new List<string> { "Direction" }, new object[] { Direction });
		}

		public void EndSynchronize()
		{
			_relay.CallMethod<object>("EndSynchronize", null, new object[] { });
		}

		public bool IsSubscriber(object Subscriber)
		{
			return _relay.CallMethod<bool>("IsSubscriber", new List<string> { "Subscriber" }, new object[] { Subscriber });
		}

		public void RemoveSubscriber()
		{
			_relay.CallMethod<object>("RemoveSubscriber", null, new object[] { });
		}

		public void ResetSubscriber(bool Full)
		{
			_relay.CallMethod<object>("ResetSubscriber", new List<string> { "Full" }, new object[] { Full });

		}

		public void Destroy()
		{
		}
	}
}
