using System;
using Lime;
using System.Runtime.Serialization;

namespace Nordalix.MicrosoftOffice
{
	/// <summary>
	/// Extension of a standard exception of the .NET Framework.
	/// Exceptions triggered by the Microsoft Office integration in Lime CRM and PRO,
	/// are captured in an instance of this exception type.
	/// </summary>
	[Serializable]
	public class OfficeException : Exception
	{
		public OfficeException(string message) : base(message)
		{
			Logger.Default?.Log(this);
		}

		public OfficeException(string msg, params object[] args)
			: this(string.Format(msg ?? "", args))
		{
		}

		protected OfficeException(SerializationInfo info,
									StreamingContext context)
			: base(info, context)
		{
		}
	}
}
