/*
 * Exposes synchronization between installations by forwarding each call through the inherited
 * _relay to the object named LDC.Synchronizer. Arguments go to the relay as anonymous objects
 * whose property names are taken from the parameter names, so renaming a parameter renames the
 * property the relay receives.
 */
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
				// The setter keeps a copy and also hands the value to the relay; there is no
				// getter.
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
				// This class keeps no copy, so each read goes through the relay.
				return this._relay.GetPropertyValue<bool>("Enabled");
			}
		}

		public void AddSubscriber(string DataSource, string Database, string Username, string Password)
		{
			_relay.CallMethod<object>("AddSubscriber", new { DataSource, Database, Username, Password });
		}

		/// <summary>
		/// BeginSynchronize and EndSynchronize are separate relay calls; this class holds no state
		/// between them.
		/// </summary>
		public void BeginSynchronize(ldcSyncDirectionEnum Direction)
		{
			_relay.CallMethod<object>("BeginSynchronize", new { Direction });
		}

		public void EndSynchronize()
		{
			_relay.CallMethod<object>("EndSynchronize");
		}

		public bool IsSubscriber(object Subscriber)
		{
			return _relay.CallMethod<bool>("IsSubscriber", new { Subscriber });
		}

		public void RemoveSubscriber()
		{
			_relay.CallMethod<object>("RemoveSubscriber");
		}

		public void ResetSubscriber(bool Full)
		{
			_relay.CallMethod<object>("ResetSubscriber", new { Full });

		}

		public void Destroy()
		{
		}
	}
}
