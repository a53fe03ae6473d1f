/*
 * Gives COM clients login, logout, logging, access checks and session properties by forwarding
 * each call to a TngSession created on first use. The results of Login, including the ActualServer
 * and ActualDatabase values, come straight from the back end. Only two members add behaviour of
 * their own: Login tags the application name, and AddToLog discards any failure.
 */
using System;
using Nordalix.LDC.Interop;

namespace Nordalix.Data.Components.Wrapper
{
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.Guid("A7DFC0DB-6F4E-4FDA-A251-DCB5D055B38D")]
	public class Session : LdcObjectBase<TngSession>, ISession
	{
        /// <summary>
        /// These are HRESULT codes stored as signed 32-bit values; a failure HRESULT has its top
        /// bit set, so each one is negative.
        /// </summary>
        internal const int HresultDatabaseDoesNotExist = -2130558207;
        internal const int HresultSessionAlreadyExists = -2130558175;
        internal const int HresultHostingNotAvailable = -2130492593;
        internal const int HresultHostingServerNotAvailable = -2130492592;
        internal const int HresultSingleSignOnFailed = -2130492591;
        internal const int HresultUpgradeIsRequired = -2130492590;
        internal const int HresultInvalidPassword = -2130427127;
        internal const int HresultServerNotAvailable = -2147023174;
        internal const int HresultLogininvalid = -2146233079;
        internal const int HresultDatabaseTimeout = -2147217871;
        internal const int HresultServiceUnavailable = -2147188716;

        public object ActiveGroups
		{
			get
			{
                return this.TngObject.ActiveGroups;
			}
			set
			{
                this.TngObject.ActiveGroups = value;
			}
		}

		/// <summary>
		/// Exceptions from the back-end log call are caught and dropped, so a failed log write
		/// never reaches the COM caller.
		/// </summary>
		public void AddToLog(string SessionIdentifier, ldcLogTypeEnum Type, string Source, string Location, string Number, string Message)
		{
			try
			{
                this.TngObject.AddToLog(SessionIdentifier, Type, Source, Location, Number, Message);
			}
			catch
			{
			}
		}

		public object AllGroups
		{
			get
			{
                return this.TngObject.AllGroups;
			}
		}

		public string Authenticate(object Database, string Workstation, bool Force, object Application, string Username, bool Unique)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The compression setting is stored on the back end, not in this wrapper.
		/// </summary>
		public ldcCompressionEnum Compression
		{
			get
			{
                return this.TngObject.Compression;
			}
			set
			{
                this.TngObject.Compression = value;
			}
		}

		/// <summary>
		/// Returns the access level for one policy id as an ldcAccessEnum, whose values combine
		/// read, write, add and delete bits.
		/// </summary>
		public ldcAccessEnum GetAccess(int idpolicy)
		{
            return this.TngObject.GetAccess(idpolicy);
		}

		public object GetDatabases(bool ExcludeSubscribers)
		{
            return this.TngObject.GetDatabases(ExcludeSubscribers);
		}

		public string GetDefaultDatabase()
		{
            return this.TngObject.GetDefaultDatabase();
		}

		public string GetFullVersion()
		{
            return this.TngObject.GetFullVersion();
		}

		public string Language
		{
			get
			{
                return this.TngObject.Language;
			}
			set
			{
                this.TngObject.Language = value;
			}
		}

		/// <summary>
		/// ActualServer and ActualDatabase are passed by reference, so whatever the back end
		/// assigns to them reaches the caller.
		/// </summary>
		public string Login(string Username, string Password, object Database, string Workstation, bool Force, object Application, string Language, ref string ActualServer, ref string ActualDatabase)
		{
            // Application is an object, so + turns it into text before ";TNG" is appended: "Sales"
            // becomes "Sales;TNG", and null becomes just ";TNG".
            return this.TngObject.Login(Username, Password, Database, Workstation, Force, Application + ";TNG", Language, ref ActualServer, ref ActualDatabase);
        }
        
        public void Logout(string SessionIdentifier)
		{
            this.TngObject.Logout(SessionIdentifier);
		}

		public void Refresh()
		{
            this.TngObject.Refresh();
		}

		public bool UsingSSPI
		{
			get
			{
                return this.TngObject.UsingSSPI;
			}
		}

		public void SetPassword(string OldPassword, string NewPassword)
		{
            this.TngObject.SetPassword(OldPassword, NewPassword);
		}

		public bool Supports(string Attribute)
		{
            return this.TngObject.Supports(Attribute);
		}

		public int UserID
		{
			get
			{
                return this.TngObject.UserID;
			}
		}

		public string Username
		{
			get
			{
                return this.TngObject.Username;
			}
		}

		public string DataStructure
		{
			get
			{
                // The wrapper's DataStructure reads the back end's Datastructure property, which
                // is spelled with a lower-case s.
                return this.TngObject.Datastructure;
			}
		}

		public bool IsAdministrator
		{
			get
			{
                return this.TngObject.IsAdministrator;
			}
		}

		public bool IsSecureConnection
		{
			get
			{
                return this.TngObject.IsSecureConnection;
			}
		}
        public void DisableSessionTimeoutError()
        {
        }
        /// <summary>
        /// Returns the token string the back end obtains through SSPI; nothing is cached here.
        /// </summary>
        public string AcquireTokenViaSSPI()
        {
            return this.TngObject.AcquireTokenViaSSPI();
        }

        public string HealthCheck()
        {
            return this.TngObject.HealthCheck();
        }

        public string LookupConfiguration(string key)
        {
            return this.TngObject.LookupConfiguration(key);
        }
    }
}
