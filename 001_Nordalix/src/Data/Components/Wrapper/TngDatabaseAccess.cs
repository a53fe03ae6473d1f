/*
 * Wraps the remote "LDC.DatabaseAccess" object, whose state lives on the remote side.
 * ExecuteProcedure takes no arguments, so it can only act on the Database, Procedure and input
 * values set beforehand through the relay. ReturnValue and getOutputValue then read the results.
 */
using System.Runtime.InteropServices;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	[ComVisible(false)]
	public class TngDatabaseAccess : TngObject
	{
		public TngDatabaseAccess() : base("LDC.DatabaseAccess") { }

		public string Database
		{
			get { return Relay.GetPropertyValue<string>("Database"); }
			set { Relay.SetPropertyValue<string>("Database", value); }
		}
		public ldcDatasetFormatEnum DatasetFormat
		{
			get { return Relay.GetPropertyValue<ldcDatasetFormatEnum>("DatasetFormat"); }
			set { Relay.SetPropertyValue<ldcDatasetFormatEnum>("DatasetFormat", value); }
		}
		public string Procedure
		{
			get { return Relay.GetPropertyValue<string>("Procedure"); }
			set { Relay.SetPropertyValue<string>("Procedure", value); }
		}
		public int ReturnValue
		{
			// Read-only; there is no setter to send to the remote side.
			get { return Relay.GetPropertyValue<int>("ReturnValue"); }
		}

		public string ExecuteProcedure()
		{
			return Relay.CallMethod<string>("ExecuteProcedure");
		}
		public object getOutputValue(string Identifier)
		{
			return Relay.CallMethod<object>("getOutputValue", new { Identifier });
		}
		public void setInputValue(string Identifier, object Value)
		{
			Relay.CallMethod<object>("setInputValue", new { Identifier, Value });
		}
		public void Destroy() { }
	}
}
