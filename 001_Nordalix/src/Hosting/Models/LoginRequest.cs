/*
 * Data contract for a login request. HostingLookup and LoginHelper read Username, Workstation and
 * Application, then overwrite Server, Database and Username with the lookup or cached results.
 */
using System.Runtime.Serialization;

namespace Nordalix.Hosting.Models
{
	/// <summary>
	/// Login request
	/// </summary>
	[DataContract]
	public class LoginRequest
	{
		[DataMember]
		public string Username { get; set; }
		[DataMember]
		public string Password { get; set; }
		[DataMember]
		public string Server { get; set; }
		[DataMember]
		public string ServerVersion { get; set; }
		[DataMember]
		public string Database { get; set; }
		[DataMember]
		public string Application { get; set; }
		[DataMember]
		public string Workstation { get; set; }
		[DataMember]
		public string Language { get; set; }
		[DataMember]
		public bool Force { get; set; }
	}
}
