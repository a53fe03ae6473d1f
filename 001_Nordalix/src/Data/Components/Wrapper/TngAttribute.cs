/*
 * Proxies the remote "LDC.Attribute" object: each method asks Relay to call the remote method of
 * the same name and returns its string result, and get_BasicXML passes XPath as a named argument.
 */
using System.Runtime.InteropServices;

namespace Nordalix.Data.Components.Wrapper
{
	[ComVisible(false)]
	public class TngAttribute: TngObject
	{
		public TngAttribute() : base("LDC.Attribute")
		{
			
		}

		public string get_BasicXML(string XPath)
		{
			return this.Relay.CallMethod<string>("get_BasicXML", new { XPath }, null, null, null);
		}

		public string get_DatabaseXML()
		{
			return this.Relay.CallMethod<string>("get_DatabaseXML", null);
		}

		/// <summary>
		/// Gets a XML representation of the attribute.
		/// </summary>
		public string XML()
		{
			return this.Relay.CallMethod<string>("XML", null);
		}

	
	}
}
