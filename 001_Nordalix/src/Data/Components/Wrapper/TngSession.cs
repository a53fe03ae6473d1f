/*
 * Exposes a remote session object through a relay: most properties and methods forward to server
 * calls, while login state is cached locally. Login first tries to read the password argument as
 * serialized session data. Failing that, it posts one of three things to the sessions endpoint:
 * credentials, a prefixed pre-acquired token id, or a token id negotiated through SSPI. Both paths
 * end in Connect, which keeps the response, installs its cookies and fills the cached fields.
 * Logout ends the server session, then clears relay state and cookies. HealthCheck and
 * LookupConfiguration read state gathered by these calls.
 */
using Nordalix.LDC.Interop;
using Nordalix.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SSPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Nordalix.Data.Components.Wrapper
{
	[ComVisible(false)]
	public class TngSession : TngObject
	{
		/// <summary>
		/// Paired with a single send attempt for database listing and token exchange.
		/// </summary>
		private static readonly TimeSpan probeTimeout = TimeSpan.FromSeconds(10);

		private static readonly int mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

		private static bool IsMainThread => System.Threading.Thread.CurrentThread.ManagedThreadId == mainThreadId;

		/// <summary>
		/// Null means not yet known; Connect fills it, otherwise UserID fetches it on first use.
		/// </summary>
		private int? _userId;
		private string _userName;

		private string _fullVersion;

		private string _databaseName;
		private SessionData _sessionData;

		protected class Endpoints
		{
			public const string Sessions = "/api/v1/sessions/";
			public const string Token = "/api/v1/token/";
			public const string ClientLogout = "/client/logout/";
		}

		/// <summary>
		/// List of groups that the user has added to his active list.
		/// Used to control which other users the user can see.
		/// </summary>
		public object ActiveGroups
		{
			get => _relay.GetPropertyValue<int[]>("ActiveGroups");
			set => _relay.SetPropertyValue("ActiveGroups", value);
		}

		/// <summary>
		/// List of groups that the user belongs to.
		/// </summary>
		public object AllGroups => _relay.GetPropertyValue<int[]>("AllGroups");

		/// <summary>
		/// Level of compression for chunks sent to/from the server.
		/// </summary>
		public ldcCompressionEnum Compression
		{
			get => _relay.GetPropertyValue<ldcCompressionEnum>("Compression");
			set => _relay.SetPropertyValue("Compression", value);
		}

		/// <summary>
		/// User interface language.
		/// </summary>
		public String Language
		{
			get
			{
				// The server is asked only while the local locale is blank; the answer is then
				// kept in _relay.Locale.
				if (String.IsNullOrWhiteSpace(_relay.Locale))
				{
					_relay.Locale = _relay.GetPropertyValue<string>("Language");
				}
				return _relay.Locale;
			}
			set
			{
				_relay.Locale = value;
				// The local value is kept as given, while the server receives the LocaleForLDC
				// form.
				_relay.SetPropertyValue("Language", _relay.LocaleForLDC);
			}
		}

		/// <summary>
		/// On a cache miss the value is fetched and stored; because the assignment yields a
		/// non-null value, the final default only satisfies the int return type.
		/// </summary>
		public int UserID => _userId ?? (_userId = _relay.GetPropertyValue<int>("UserID")) ?? default(int);

		public string Username => _userName ?? (_userName = _relay.GetPropertyValue<string>("Username"));

		public string Datastructure { get; private set; }

		public TngSession()
			: base("LDC.Session")
		{
		}

		public void AddToLog(String SessionIdentifier, ldcLogTypeEnum Type, String Source, String Location, String Number, String Message)
		{
			var formatted = $"{Message}\n\tType: {Type}\n\tSource: {Source}\n\tLocation: {Location}\n\tNumber: {Number}";
			// Blank messages are dropped completely, neither logged locally nor forwarded.
			if (String.IsNullOrWhiteSpace(Message)) return;
			switch (Type)
			{
				case ldcLogTypeEnum.ldcLogTypeError:
				case ldcLogTypeEnum.ldcLogTypeAuditFailure:
					Relay.LogError(formatted);
					break;
				case ldcLogTypeEnum.ldcLogTypeWarning:
					Relay.LogWarning(formatted);
					break;
				case ldcLogTypeEnum.ldcLogTypeInformation:
				case ldcLogTypeEnum.ldcLogTypeAuditSuccess:
					Relay.LogInfo(formatted);
					break;
				default:
					System.Diagnostics.Trace.WriteLine(formatted);
					break;
			}
			// Entries for any other session identifier are logged locally only.
			if (this.SessionIdentifier == SessionIdentifier)
				Relay.CallMethodIgnoreResult("AddToLog", new { SessionIdentifier, Type, Source, Location, Number, Message});
		}

		public ldcAccessEnum GetAccess(int idpolicy)
			=> Relay.CallMethod<ldcAccessEnum>("GetAccess", new { idpolicy });

		public Object GetDatabases(bool ExcludeSubscribers)
			=> Relay.CallMethod<object[]>("GetDatabases", new { ExcludeSubscribers }, timeout: probeTimeout, maxSendAttempts: 1);

		public String GetDefaultDatabase()
			=> Relay.CallMethod<String>("GetDefaultDatabase", timeout: probeTimeout, maxSendAttempts: 1);
		
		bool GetServerToken(string tokenId, byte[] clientToken, out byte[] serverToken)
		{
			// Each round posts the client token as base64 under the shared token_id. serverToken
			// is null when the reply carries none, and the reply's Continue flag is returned.
			var server = Relay.Send<ServerToken>(
				"POST",
				Endpoints.Token,
				JsonConvert.SerializeObject(new
				{
					token_id = tokenId,
					token = Convert.ToBase64String(clientToken),
				}),
				timeout: probeTimeout,
				maxSendAttempts: 1
			);

			serverToken = server.Token != null ? Convert.FromBase64String(server.Token) : null;

			return server.Continue;
		}

		private class ServerToken
		{
			public string Token;
			public bool Continue;
		}

		public string AcquireTokenViaSSPI()
		{
			try
			{
				var host = new Uri(RemoteServer).Host;
				var tokenId = Guid.NewGuid().ToString();

				byte[] serverToken = null;
				byte[] clientToken = null;
				// Continue comes from the SSPI helper and Done from the server. Once the server
				// answers false, Done stays false and GetServerToken is no longer called, because
				// && short-circuits.
				bool Continue = true, Done = true;

				SSPIHelper helper = new SSPIHelper("lime/" + host);

				while (Continue || Done)
				{
					helper.InitializeClient(out clientToken, serverToken, out Continue);
					Done = Done && GetServerToken(tokenId, clientToken, out serverToken);
				}

				// Only the id is returned; Login sends it as token_id so the server can match the
				// negotiated identity.
				return tokenId;
			}
			catch (Exception e)
			{
				// Any failure during negotiation surfaces with the single sign-on HRESULT.
				throw new Relay.RelayException(e.Message, e, Session.HresultSingleSignOnFailed);
			}
		}

		private void Connect(SessionData session)
		{
			_sessionData = session;
			// A missing setting counts as true, so usage feedback is disabled only when it is
			// explicitly false.
			if (!_sessionData.LookupValue("features.reportUsage", true))
			{
				ILoggerFactory lf = new LoggerFactoryClass();
				lf.DisableUsageFeedback();
			}

			// We need an URI for the cookie subsystem, preferably the force property
			// that was explicitly specified, else the one picked up from session
			// response _links.
			var cookieUri = Relay.ServerUri;
			// A mismatch is only logged; the explicit ServerUri still wins for cookies.
			if (!string.IsNullOrWhiteSpace(session.Server))
			{
				var reference = new Uri(session.Server);
				cookieUri = cookieUri ?? reference;
				if (!cookieUri.IsBaseOf(reference))
				{
					Relay.LogError("Mismatch between '_links.self.href' and actual Uri. (origin=" + cookieUri.AbsoluteUri + ", reference=" + session.Server + ")");
				}
			}

			if (session.Cookies != null)
			{
				var cm = new SessionManager();
				cm.SetCookies(cookieUri, new CookiesData { Cookies = session.Cookies });
			}

			// Update the remote server only if not already set
			// It will override what already is set otherwise.
			if (Relay.ServerUri == null)
			{
				RemoteServer = session.Server;
			}

			// Filling these caches lets UserID, Username, Language and GetFullVersion answer
			// without server calls.
			Database = session.Database;
			SessionIdentifier = session.Session;
			_relay.Locale = session.Language;
			_userId = session.UserId;
			_userName = session.UserName;
			_databaseName = session.DisplayName;
			_fullVersion = session.FullVersion;
			Datastructure = session.Datastructure;
			IsAdministrator = session.IsAdministrator;
		}

		public string Login(string Username, string Password, object Database, string Workstation, bool Force, object Application, string Language, ref string ActualServer, ref string ActualDatabase)
		{
			// Runs the same checks HealthCheck uses and discards their results.
			ResetHeathCheck();
			var database = Database?.ToString();
			// A blank argument falls back to the current Database value.
			if (String.IsNullOrWhiteSpace(database)) database = this.Database;
			if (!string.IsNullOrWhiteSpace(Language))
			{
				_relay.Locale = Language;
			}

			var success = false;

			try
			{
				// An ordinary password fails to parse or yields null. Any exception here,
				// including one thrown by Connect, is swallowed and the credential path is taken
				// instead.
				var session = JsonConvert.DeserializeObject<SessionData>(Password);
				if (session != null)
				{
					System.Diagnostics.Trace.WriteLine("Transfering session");
					Connect(session);
					success = true;
					UsingSSPI = false;
				}
			}
			catch (Exception)
			{
			}

			if (!success)
			{
				var data = new JObject();
				data["database"] = database;
				data["workstation"] = Workstation;
				data["application"] = Application.ToString();
				data["language"] = _relay.LocaleForLDC;
				// Only empty strings select SSO; an SSO failure is reported as an invalid
				// password.
				if (Username == String.Empty && Password == String.Empty)
				{
					try
					{
						System.Diagnostics.Trace.WriteLine("Attempting rudimentary SSO");
						data["token_id"] = AcquireTokenViaSSPI();
						UsingSSPI = true;
					}
					catch (Exception e)
					{
						throw new Relay.RelayException("Username and password must be specified.", e, Session.HresultInvalidPassword);
					}
				}
				else if (Password.StartsWith("sspi://"))
				{
					System.Diagnostics.Trace.WriteLine("Pre-authenticated token");
					data["token_id"] = Password.Substring(7);
					UsingSSPI = true;
				}
				else
				{
					System.Diagnostics.Trace.WriteLine("Username and password: " + Username);
					data["username"] = Username;
					data["password"] = Password;
					UsingSSPI = false;
				}

				try
				{
					var resp = Relay.Send<SessionData>("POST", Endpoints.Sessions, data.ToString());
					Connect(resp);
					success = true;
				}
				catch (Exception fnfe) when (fnfe is System.IO.FileNotFoundException || fnfe.InnerException is System.IO.FileNotFoundException)
				{
					throw new Relay.RelayException(fnfe.Message, fnfe, Session.HresultDatabaseDoesNotExist);
				}
			}

			if (success)
			{
				if (String.IsNullOrWhiteSpace(_databaseName))
				{
					// If the requested name matches Database ignoring case, the requested spelling
					// is kept; otherwise Database is used. Either value remains if the
					// display_name request fails.
					_databaseName = String.Compare(this.Database, database, true) == 0 ? database : this.Database;
					try { _databaseName = Relay.Send<JObject>("GET", $"/api/v1/{this.Database}/")["display_name"].Value<string>(); }
					catch (Exception e) { System.Diagnostics.Trace.WriteLine($"Failed to get display name for database:\r\n{e}"); }
				}

				ActualServer = new Uri(RemoteServer).GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
				ActualDatabase = _databaseName;
			}
			return SessionIdentifier;
		}

		/// <summary>
		/// Unauthorized means the server already considers the session over, so it is not treated
		/// as a failure.
		/// </summary>
		private static readonly System.Net.HttpStatusCode[] SessionAlreadyEnded = new System.Net.HttpStatusCode[] { System.Net.HttpStatusCode.Unauthorized };

		public void Logout(String SessionIdentifier)
		{
			// Null and empty identifiers compare equal; a call for any other session does nothing.
			if ((SessionIdentifier ?? "") == (this.SessionIdentifier ?? ""))
			{
				try
				{
					// The client logout is sent before the session is deleted, with a short pause
					// between them.
					Relay.Send("GET", Endpoints.ClientLogout, expectedFailureStatuses: SessionAlreadyEnded);
					System.Threading.Thread.Sleep(50);
					Relay.Send("DELETE", Endpoints.Sessions, expectedFailureStatuses: SessionAlreadyEnded);
				}
				catch (Exception) { }
				finally
				{
					// Local session state and cookies are cleared even when both server calls
					// fail.
					Relay.ClearSession();
					CookieManager.ClearCookies();
				}
			}
		}

		public void Refresh()
			=> Relay.CallMethod<object>("Refresh");

		public void SetPassword(string OldPassword, string NewPassword)
			=> Relay.CallMethod<object>("SetPassword", new { OldPassword, NewPassword });

		public bool Supports(string Attribute)
			=> Relay.CallMethod<bool>("Supports", new { Attribute });

		public string GetFullVersion()
		{
			return _fullVersion ?? (_fullVersion = Relay.CallMethod<string>("GetFullVersion"));
		}

		public bool UsingSSPI { get; private set; }

		public bool IsAdministrator { get; private set; }

		public bool IsSecureConnection => _relay.IsSecureConnection;

		private void ResetHeathCheck()
		{
			Relay.CheckGatewayTimeouts();
			Relay.RelayException.CheckBacklog();
		}

		public String HealthCheck()
		{
			var builder = new StringBuilder();
			var gatewayTimeouts = Relay.CheckGatewayTimeouts();
			if (gatewayTimeouts > 0)
			{
				builder.AppendLine($"Backend reported {gatewayTimeouts} internal timeout(s), performance will be affected.\nRecommendation: Verify backend configuration.\n");
			}

			// Backend errors are listed only when gateway timeouts were reported, since only that
			// text can fill the builder here.
			if (builder.Length > 0)
			{
				builder.AppendLine("Recent backend errors:");
				foreach (var backlog in Relay.RelayException.CheckBacklog())
				{
					builder.AppendLine(Relay.RelayException.MergeMessages(backlog) + "\n");
				}
			}

			// Warns when fewer than 7 days remain. This requires ServerUri to be set.
			if (Relay.CertificateWarnings.TryGetValue(_relay.ServerUri.Host, out int daysLeft) && daysLeft < 7)
			{
				builder.AppendLine($"Server certificate for {_relay.ServerUri.Host} will expire in {daysLeft} days.\nRecommendation: Contact server administrator for them to renew certificate.\n");
			}

			// Trimmed, so the result is empty when there is nothing to report.
			return builder.ToString().Trim();
		}

		public String LookupConfiguration(String key)
		{
			// Requires a successful Connect first, since _sessionData is set only there. A missing
			// setting returns null; otherwise the setting is returned as a JSON string.
			var data = _sessionData.LookupSetting(key);
			if (data == null) 
			{
				return null;
			}

			return JsonConvert.SerializeObject(data);
		}
	}
}
