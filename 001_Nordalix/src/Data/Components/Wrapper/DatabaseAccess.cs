/*
 * Exposes stored-procedure access to COM by forwarding each property and method to the
 * TngDatabaseAccess reached through TngObject. It keeps no state of its own, so the procedure
 * name, the inputs, the execution and the output reads all act on that one wrapped object.
 */
using System.Runtime.InteropServices;

namespace Nordalix.Data.Components.Wrapper
{
	[ClassInterface(ClassInterfaceType.None), Guid("D5B8E004-59E2-4C62-B9F0-8CAAEA608D8D")]
	public class DatabaseAccess: LdcObjectBase<TngDatabaseAccess>, IDatabaseAccess, IDestroy
	{
		public Nordalix.LDC.Interop.ldcDatasetFormatEnum DatasetFormat
		{
			get { return this.TngObject.DatasetFormat; }
			set { this.TngObject.DatasetFormat = value; }
		}

		public string Procedure
		{
			get { return this.TngObject.Procedure; }
			set { this.TngObject.Procedure = value; }
		}

		/// <summary>
		/// Read-only here; there is no setter to forward.
		/// </summary>
		public int ReturnValue
		{
			get { return this.TngObject.ReturnValue; }
		}
	
		public string ExecuteProcedure()
		{
			return this.TngObject.ExecuteProcedure();
		}

		public object getOutputValue(string Identifier)
		{
			return this.TngObject.getOutputValue(Identifier);
		}

		public void setInputValue(string Identifier, object Value)
		{
			this.TngObject.setInputValue(Identifier, Value);
		}
	}
}
