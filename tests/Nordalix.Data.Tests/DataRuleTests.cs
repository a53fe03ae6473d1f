/*
 * Checks the relay's rules: how server errors turn into exceptions and HResults, retries on 503,
 * login modes, the short-lived query cache, option masking and trace ids on updates, procedure
 * timeouts and the two full-text forms. Crm.Answer stands up a bare listener when a fact needs a
 * fixed reply, and LastCall reads back what the relay actually sent to the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Nordalix.Data.Components.Wrapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Nordalix.Data.Tests
{
	public class DataRuleTests : IDisposable
	{
		readonly Crm _crm = new Crm();
		public void Dispose() => _crm.Dispose();

		/// <summary>
		/// Returns the latest recorded request with that call name and throws if none was made.
		/// </summary>
		JObject LastCall(string name) => _crm.Server.State.Calls.Last(c => (string)c["call"] == name);

		[Fact]
		public void RelayMapsServerErrorsToTheirExceptionsAndHResults()
		{
			var wrong = Assert.ThrowsAny<Exception>(() => _crm.Login(out _, "admin", "wrong"));
			// A wrong password fails the login with this HResult.
			Assert.Equal(unchecked((int)0x81044309), wrong.HResult);

			_crm.Login(out var id);
			var unauthorized = Assert.ThrowsAny<Exception>(() => new Session { Server = _crm.Url, SessionIdentifier = "no-such-session" }.Refresh());
			Assert.Equal(unchecked((int)0x8102438A), unauthorized.HResult);

			// A missing record surfaces as FileNotFoundException inside the thrown exception, with
			// the server's text in the message.
			var notFound = Assert.ThrowsAny<Exception>(() => new DataAccess { Server = _crm.Url, SessionIdentifier = id }.GetFile("photo", 4711, "person"));
			Assert.IsType<FileNotFoundException>(notFound.InnerException);
			Assert.Contains("No person with id 4711.", notFound.Message);

			// A call the server does not implement surfaces as NotImplementedException inside the
			// thrown exception.
			var unknown = Assert.ThrowsAny<Exception>(() => new Relay("LDC.Synchronizer") { Server = _crm.Url, SessionIdentifier = id }.CallMethod<object>("Enable"));
			Assert.IsType<NotImplementedException>(unknown.InnerException);
		}

		[Fact]
		public void RelayRetriesA503AndGivesUpAfterFourAttempts()
		{
			var attempts = 0;
			using (Crm.Answer(response =>
			{
				// The handler runs on the listener's thread, so the count is raised atomically.
				Interlocked.Increment(ref attempts);
				response.StatusCode = 503;
				// Retry-After 0 keeps the retries from waiting; after four attempts the relay
				// gives up with this HResult.
				response.AddHeader("Retry-After", "0");
			}, out var url))
			{
				var error = Assert.ThrowsAny<Exception>(() => new Relay("LDC.Session") { Server = url }.CallMethod<object>("Refresh"));
				Assert.Equal(4, attempts);
				Assert.Equal(unchecked((int)0x80048014), error.HResult);
			}
		}

		[Fact]
		public void RelayKeepsAnIntermittentLdcErrorThatCarriesARecommendation()
		{
			// An ldc error body gives the HResult as hex text, a message and a recommendation.
			var body = Encoding.UTF8.GetBytes("{\"type\":\"ldc\",\"hresult\":\"0x8007000E\",\"message\":\"Not enough memory.\",\"Recommendation\":\"Close other programs.\"}");
			using (Crm.Answer(response =>
			{
				response.StatusCode = 500;
				response.ContentType = "application/json";
				response.OutputStream.Write(body, 0, body.Length);
			}, out var url))
			{
				// One send attempt means no retry; the inner IntermittentException carries the
				// body's HResult and message.
				var error = Assert.ThrowsAny<Exception>(() => new Relay("LDC.Session") { Server = url }.CallMethod<object>("Refresh", maxSendAttempts: 1));
				var intermittent = Assert.IsType<Relay.IntermittentException>(error.InnerException);
				Assert.Equal(unchecked((int)0x8007000E), intermittent.HResult);
				Assert.Equal("Not enough memory.", intermittent.Message);
			}
		}

		[Fact]
		public void LoginModes()
		{
			var json = _crm.Server.State.Login(new JObject { ["database"] = "sales", ["username"] = "bob", ["password"] = "pass" }, "127.0.0.1", _crm.Server.Url);
			json["display_name"] = "Handed over";
			var handedOver = new Session { Server = _crm.Url };
			string server = null, database = null;
			// An empty user with a session's JSON as password takes over that session: the same id
			// is returned, and the database out-parameter gets its display_name.
			Assert.Equal((string)json["id"], handedOver.Login("", json.ToString(), null, "test", false, "tests", "", ref server, ref database));
			Assert.Equal("Handed over", database);
			Assert.Equal("bob", handedOver.Username);
			Assert.False(handedOver.UsingSSPI);

			var tokenId = Guid.NewGuid().ToString();
			_crm.Server.State.ExchangeToken(new JObject { ["token_id"] = tokenId, ["token"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("SSPI:bob")) });
			var token = new Session { Server = _crm.Url };
			token.Login("ignored", "sspi://" + tokenId, null, "test", false, "tests", "", ref server, ref database);
			Assert.Equal("bob", token.Username);
			Assert.True(token.UsingSSPI);

			// The database is the last part of the server URL, and an unknown one fails the login.
			var unknownDatabase = Assert.ThrowsAny<Exception>(() => new Session { Server = _crm.Server.Url + "nosuch" }.Login("admin", "secret", null, "test", false, "tests", "", ref server, ref database));
			Assert.Equal(-2130558207, unknownDatabase.HResult);
		}

		[Fact]
		public void AnEqualQueryWithin500msIsAnsweredFromTheCache()
		{
			_crm.Login(out var id);
			var access = new DataAccess { Server = _crm.Url, SessionIdentifier = id };
			const string query = "<query table='company'><field name='name'/></query>";
			var before = (string)access.GetXMLData(query, id);
			new DataUpdate { Server = _crm.Url }.UpdateXML("<data><company name='New Co'/></data>", id, 0);

			// Within 500 ms the same query is served from the cache and misses New Co; after 600
			// ms it is fetched again.
			Assert.Equal(before, access.GetXMLData(query, id));
			Thread.Sleep(600);
			Assert.Contains("New Co", (string)access.GetXMLData(query, id));
		}

		[Fact]
		public void UpdateXMLClearsTheTwoLowOptionBitsAndTagsTheXml()
		{
			_crm.Login(out var id);
			// 0x17 is binary 10111; clearing the two low bits gives 10100, 0x14, which is what the
			// server receives.
			new DataUpdate { Server = _crm.Url }.UpdateXML("<data><company name='Masked'/></data>", id, 0x17);
			var call = LastCall("LDC.DataUpdate.UpdateXML");
			Assert.Equal(0x14, (int)call["args"]["Options"]);
			// The XML sent carries the same trace id as the request.
			Assert.Equal((string)call["traceid"], (string)XElement.Parse((string)call["args"]["XML"]).Attribute("traceid"));
		}

		[Fact]
		public void ExecuteProcedureTagsTheXmlTakesItsTimeoutAndReturnsTheOutputs()
		{
			_crm.Login(out var id);
			var update = new DataUpdate { Server = _crm.Url };
			var xml = "<procedure name='csp_greeting' timeout='7'><parameter name='@name' value='Bo'/></procedure>";
			Assert.Equal("Hello Bo", update.ExecuteProcedure(ref xml, id, false));
			var call = LastCall("LDC.DataUpdate.ExecuteProcedure");
			// The timeout attribute is in seconds and is sent in milliseconds, 7 becoming 7000;
			// without it 300000 is sent.
			Assert.Equal("7000", (string)call["timeout"]);
			Assert.Equal((string)call["traceid"], (string)XElement.Parse(xml).Attribute("traceid"));

			xml = "<procedure name='csp_greeting'/>";
			update.ExecuteProcedure(ref xml, id, false);
			Assert.Equal("300000", (string)LastCall("LDC.DataUpdate.ExecuteProcedure")["timeout"]);

			xml = "<procedure name='csp_missing'/>";
			var error = Assert.ThrowsAny<Exception>(() => update.ExecuteProcedure(ref xml, id, false));
			// A failing procedure is reported with its name at the start of the message.
			Assert.StartsWith("Call to backend procedure \"csp_missing\" failed.", error.Message);
		}

		[Fact]
		public void FullTextQueryHasASearchAndAnAggregateForm()
		{
			_crm.Login(out var id);
			var access = new DataAccess { Server = _crm.Url, SessionIdentifier = id };
			access.Database = "sales";

			// Two query prefixes give JSON answers: the first lists the matching persons with
			// count 2, the second gives a count for the matching companies.
			var search = JObject.Parse(access.GetXMLFullTextQueryData("{1A35B1EF-7EC4-4D51-97C5-0902AFF4056E}:person:lund", id, false));
			Assert.Equal(2, (int)search["count"]);
			Assert.Equal(new[] { "Ann", "Cecilia" }, search["objects"].Select(o => (string)o["name"]));

			var aggregate = JObject.Parse(access.GetXMLFullTextQueryData("{366C6F27-DBB0-4A3D-97E3-AD17B06D16A0}:company:malmo", id, false));
			Assert.Equal(1, (int)aggregate["count"]);
		}
	}
}
