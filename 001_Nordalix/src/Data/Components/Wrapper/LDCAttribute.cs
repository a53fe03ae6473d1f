/*
 * Exposes an attribute object to COM clients by forwarding each IAttribute XML getter to the
 * TngObject held by the LdcObjectBase base class, returning its XML text unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace Nordalix.Data.Components.Wrapper
{
    [Guid("1BF38136-F32B-4A1E-90CE-AA37059A7E86")]
    [ClassInterface(ClassInterfaceType.None)]
    public class LDCAttribute : LdcObjectBase<TngAttribute>, IAttribute, IDestroy
    {

        #region IAttribute Members
        public string get_BasicXML(string XPath)
        {
            return this.TngObject.get_BasicXML(XPath);
        }

        public string get_DatabaseXML()
        {
            return this.TngObject.get_DatabaseXML();
        }

        public string get_XML()
        {
            return this.TngObject.XML();
        }
        #endregion
    }
}
