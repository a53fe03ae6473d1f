/*
 * Data contract for a login response that carries a database session value and a redirect.
 */
using System.Runtime.Serialization;

namespace Nordalix.Hosting.Models
{
	/// <summary>
	/// Login response.
	/// </summary>
	[DataContract]
	public class LisaLoginResponse
	{
		[DataMember]
		public string DatabaseSession { get; set; }

		[DataMember]
		public string Redirect { get; set; }
	}
}
