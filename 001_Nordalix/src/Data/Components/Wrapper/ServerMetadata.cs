using System;
using System.Xml.Linq;
using Nordalix.Data.Components.Wrapper.Classes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;

namespace Nordalix.Data.Components.Wrapper
{
	/// <summary>
	/// COM-component for reading metadata from a Lime Server using the TNG-API.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("B1BE6C0C-CBF8-464B-AA32-5B1D299B7A22")]
	public class ServerMetadata: LdcObject, IServerMetadata
	{
		private TngObject _tngObject;

		private TngObject TngObject
		{
			get
			{
				if (_tngObject != null)
				{
					return _tngObject;
				}
				_tngObject = new TngObject(string.Empty) { RemoteServer = this.Server };
				return _tngObject;
			}
		}

		public void Destroy()
		{
		}

		/// <summary>
		/// Returns the server metadata in xml-format
		/// </summary>
		/// <returns>A server metadata xml-object</returns>
		public string GetMetadataXml()
		{
			JObject serverMetadata = this.TngObject.Get<JObject>("server", null, string.Empty);
			XDocument metaDataXml = JsonConvert.DeserializeXNode(serverMetadata.ToString(), "server");
			return metaDataXml.ToString();
		}

        /// <summary>
        /// Returns the corresponding code for determining if servers are valid
        /// </summary>
        /// <returns>True if the server is valid, otherwise false</returns>
        public bool GetValidServerCode()
        {
            try
            {
			    JObject serversvalid = this.TngObject.Get<JObject>(@"server/valid/", null, string.Empty);
                return JsonConvert.DeserializeObject<ServerValidStatus>(serversvalid.ToString()).valid;
            }
            catch(Exception)
            {
                // a web exception is raised if the server is unreachable
                return false;
            }
        }
    }
    public class ServerValidStatus
    {
        public bool valid;
    }
}
