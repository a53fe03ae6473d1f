using System.Runtime.Serialization;

namespace Nordalix.Hosting.Models
{
	/// <summary>
	/// Lookup response.
	/// </summary>
	[DataContract]
	public class LookupResponse
	{
		[DataMember]
		public string Server { get; set; }

		[DataMember]
		public string ServerVersion { get; set; }

		[DataMember]
		public string Database { get; set; }

		[DataMember]
		public string UserName { get; set; }
		
		/// <summary>
		/// Hosting success or failure (mainly applies to system user login)
		/// </summary>
		[DataMember]
		public bool Success { get; set; }
	}
}
