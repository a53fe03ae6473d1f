/*
 * Logs a Session in against a Crm server that is created for each test instance and disposed with
 * it. Login passes an empty username and password. The tests check that this signs in as the
 * process user when the server knows that user, and fails with a login error otherwise.
 */
using System;
using Nordalix.Data.Components.Wrapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Nordalix.Data.Tests
{
	public class SingleSignOnTests : IDisposable
	{
		readonly Crm _crm = new Crm();
		public void Dispose() => _crm.Dispose();

		/// <summary>
		/// Server and database go by ref and may be filled in by Login. The tests ignore them.
		/// </summary>
		static string Login(Session session)
		{
			string server = null, database = null;
			return session.Login("", "", null, "test", false, "tests", "", ref server, ref database);
		}

		[Fact]
		public void SingleSignOnLogsInTheUserRunningTheProcess()
		{
			((JArray)_crm.Server.State.Data["databases"]["sales"]["users"]).Add(new JObject { ["id"] = 9, ["username"] = Environment.UserName, ["password"] = "", ["admin"] = false, ["language"] = "en_us", ["groups"] = new JArray(2) });
			// This only succeeds after the line above adds a 'sales' user named after the process
			// user, with id 9.
			var session = new Session { Server = _crm.Url };
			Assert.False(string.IsNullOrEmpty(Login(session)));
			Assert.Equal(Environment.UserName, session.Username);
			Assert.Equal(9, session.UserID);
			Assert.True(session.UsingSSPI);
		}

		[Fact]
		public void ASignOnTheServerDoesNotAcceptIsAnInvalidLogin()
		{
			// Without that user, the server's 401 shows in the message and the error carries the
			// login-failure HResult.
			var error = Assert.ThrowsAny<Exception>(() => Login(new Session { Server = _crm.Url }));
			Assert.Equal(unchecked((int)0x81044309), error.HResult);
			Assert.Contains("(401) Unauthorized", error.Message);

			// With nothing listening on the port, the outer exception looks like an ordinary login
			// failure. The inner exception keeps its own HResult.
			var unreachable = Assert.ThrowsAny<Exception>(() => Login(new Session { Server = "http://127.0.0.1:" + Crm.FreePort() + "/sales" }));
			Assert.Equal("Username and password must be specified.", unreachable.Message);
			Assert.Equal(unchecked((int)0x81044309), unreachable.HResult);
			Assert.Equal(unchecked((int)0x81034351), unreachable.InnerException.HResult);
		}
	}
}
