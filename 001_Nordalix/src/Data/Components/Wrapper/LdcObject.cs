/*
 * Fixes LdcObjectBase to the plain TngObject type, and keeps it hidden from COM.
 */
namespace Nordalix.Data.Components.Wrapper
{
	[System.Runtime.InteropServices.ComVisible(false)]	
	public class LdcObject : LdcObjectBase<TngObject>
	{
	}
}
