using System.Linq;
using System.Runtime.Serialization;

namespace Nordalix.Hosting.Models
{
	/// <summary>
	/// Lookup request.
	/// </summary>
	[DataContract]
	public class LookupRequest
	{
		[DataMember]
		public string UserName { get; set; }

		// Not used for now
		[DataMember]
		public string Password { get; set; }

		[DataMember]
		public string Application { get; set; }

		[DataMember]
		public string Workstation { get; set; }

		[DataMember]
		public bool Administrator { get; set; }

		[DataMember]
		public string Version { get; set; }

		/// <summary>
		/// Cloning (without version).
		/// </summary>
		/// <returns></returns>
		public LookupRequest Clone()
		{
			return new LookupRequest
			{
				UserName = this.UserName,
				Application = this.Application,
				Workstation = this.Workstation,
				Administrator = this.Administrator
			};
		}

		/// <summary>
		/// Extract system users 
		/// (admin@lime)
		/// (admin@lime.system).
		/// </summary>
		/// <param name="databaseName"></param>
		/// <returns>True if this is a system user otherwise false.</returns>
		public bool ExtractSystemUser(out string databaseName)
		{
			databaseName = string.Empty;
			var parts = UserName.Split(new[] { '@' });
			if (parts.Length < 1)
				return false;
			if (parts[0].ToLower() != "admin")
				return false;

			UserName = parts[0];
			if (parts.Length > 1)
			{
				databaseName = parts[1].Split(new[] { '.' }).First();
			}
			return true;
		}
	}
}
