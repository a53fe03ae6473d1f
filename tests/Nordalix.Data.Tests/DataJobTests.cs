/*
 * Runs the data-access wrappers end to end against a Crm server that each test instance starts and
 * disposes: login and session details, logout and cookies, reading records and structure, writing
 * records, running procedures and sending batches. Most facts log in first and pass the session id
 * both as SessionIdentifier and as a call argument. Unzip is shared with the admin tests and turns
 * a base64 gzip reply back into text. Within a fact the writes change the seeded rows that later
 * assertions count.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Nordalix.Data.Components.Wrapper;
using Nordalix.LDC.Interop;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Nordalix.Data.Tests
{
	/// <summary>
	/// The data-access library end to end, through its COM classes against the server stand-in.
	/// </summary>
	public class DataJobTests : IDisposable
	{
		/// <summary>
		/// xUnit creates this per fact, so every fact starts from the seeded data.
		/// </summary>
		readonly Crm _crm = new Crm();
		public void Dispose() => _crm.Dispose();

		/// <summary>
		/// Decodes the base64 string, gunzips it and reads the result as text; the argument must be
		/// a string or the cast throws.
		/// </summary>
		internal static string Unzip(object base64)
		{
			using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)base64)), CompressionMode.Decompress))
			using (var reader = new StreamReader(gzip))
				return reader.ReadToEnd();
		}

		[Fact]
		public void LoginAndReadTheSession()
		{
			var session = _crm.Login(out var id);
			Assert.False(string.IsNullOrEmpty(id));
			Assert.Equal("admin", session.Username);
			Assert.Equal(1, session.UserID);
			// The language passed at login as en_us comes back as en-us.
			Assert.Equal("en-us", session.Language);
			Assert.True(session.IsAdministrator);
			Assert.False(session.UsingSSPI);
			Assert.Equal("test-1", session.GetFullVersion());
			Assert.Equal("sales-structure-3", session.DataStructure);
			Assert.Equal(new object[] { "sales" }, (object[])session.GetDatabases(false));
			Assert.Equal("sales", session.GetDefaultDatabase());
			Assert.Equal(ldcAccessEnum.ldcAccessFull, session.GetAccess(10));
			Assert.Equal(new[] { 1, 2 }, (int[])session.AllGroups);
			// Narrowing the active groups to a subset of AllGroups is read back as set.
			session.ActiveGroups = new[] { 2 };
			Assert.Equal(new[] { 2 }, (int[])session.ActiveGroups);
			Assert.True(session.Supports("fulltext"));
			Assert.Equal("false", session.LookupConfiguration("features.reportUsage"));
			Assert.Equal("", session.HealthCheck());

			// After the password change a fresh login with newer succeeds, and the AddToLog text
			// shows up in the server's log.
			session.SetPassword("secret", "newer");
			session.AddToLog(id, ldcLogTypeEnum.ldcLogTypeWarning, "tests", "LoginAndReadTheSession", "7", "Password changed");
			session.Refresh();
			Assert.Equal("admin", _crm.Login(out _, "admin", "newer").Username);
			Assert.Contains(_crm.Server.State.Log, line => line.Contains("Password changed"));
		}

		[Fact]
		public void LogoutEndsTheSessionAndClearsCookies()
		{
			var session = _crm.Login(out var id);
			var manager = new SessionManager();
			// The login stored a crm-session cookie holding the session id, which SessionManager
			// exposes for the server URL.
			Assert.Contains("crm-session=" + id, manager.GetCookieHeader(_crm.Server.Url));
			Assert.Contains(id, manager.GetCookies(_crm.Server.Url));

			session.Logout(id);

			// After logout the header is empty and the cookie list holds one crm-session entry
			// with expires 0.
			Assert.Equal("", manager.GetCookieHeader(_crm.Server.Url));
			var removed = JObject.Parse(manager.GetCookies(_crm.Server.Url))["cookies"].Single();
			Assert.Equal("crm-session", (string)removed["name"]);
			Assert.Equal(0, (double)removed["expires"]);
			// The ended session is rejected with the same HResult as an unknown session id.
			var error = Assert.ThrowsAny<Exception>(() => new DataAccess { Server = _crm.Url, SessionIdentifier = id }.GetXMLData("<query table='person'/>", id));
			Assert.Equal(unchecked((int)0x8102438A), error.HResult);
		}

		[Fact]
		public void ReadRecords()
		{
			_crm.Login(out var id);
			var access = new DataAccess { Server = _crm.Url, SessionIdentifier = id };
			const string query = "<query table='person'><field name='name'/><condition field='city' value='Lund'/></query>";

			// Only the Lund persons 1001 and 1003 match, and each row carries id plus the
			// requested name field.
			Assert.Equal("<data><person id=\"1001\" name=\"Ann\" /><person id=\"1003\" name=\"Cecilia\" /></data>", access.GetXMLData(query, id));
			Assert.Contains("Cecilia", (string)access.GetXMLDataDistributed(query, "", id));
			Assert.Contains("Cecilia", Unzip(access.GetXMLDataCompressed(query, id, ldcXMLFormatEnum.ldcXMLFormatCompressionZIP)));
			Assert.Contains("value=\"inactive\"", (string)access.GetXMLFieldOptions("status", null, id, "person"));
			Assert.Contains("value=\"partner\"", Unzip(access.GetXMLFieldOptionsCompressed("category", null, id, ldcXMLFormatEnum.ldcXMLFormatCompressionZIP, "company")));
			// The full-text search for malmo matches across tables, one person and one company,
			// hence count 2 and full rows.
			Assert.Equal("<data count=\"2\"><person id=\"1002\" name=\"Bert\" city=\"Malmo\" born=\"1975-11-23\" status=\"inactive\" photo=\"\" /><company id=\"2002\" name=\"Malmo Metals\" founded=\"1999-09-09\" category=\"prospect\" /></data>",
				access.GetXMLFullTextQueryData("<fulltext text='malmo'/>", id, true));
			// Files are fetched by field name, record id and table.
			Assert.Equal("Ann's photo", Encoding.UTF8.GetString((byte[])access.GetFile("photo", 1001, "person")));
		}

		[Fact]
		public void ReadTheDataStructureAndAttributes()
		{
			_crm.Login(out var id);
			var structure = XElement.Parse((string)new DataStructure { Server = _crm.Url, SessionIdentifier = id }.XML());
			Assert.Equal("ldc", (string)structure.Attribute("generator-type"));
			Assert.Equal("1 ms", (string)structure.Attribute("generator-metrics"));
			Assert.Equal("date", structure.Elements("table").Single(t => (string)t.Attribute("name") == "person").Elements("field").Single(f => (string)f.Attribute("name") == "born").Attribute("type").Value);
			// This object has no SessionIdentifier; the session id goes in as the call's argument
			// instead.
			Assert.Contains("<table name=\"company\">", DataJobTests.Unzip(new DataStructure { Server = _crm.Url }.get_XMLCompressed(id, ldcCompressionEnum.ldcCompressionZip)));

			var attribute = new LDCAttribute { Server = _crm.Url, SessionIdentifier = id };
			Assert.Equal("<database><field name=\"founded\" type=\"date\" /></database>", attribute.get_BasicXML("/table[@name='company']/field[@type='date']"));
			Assert.Contains("display_name=\"Test Sales\"", attribute.get_DatabaseXML());
			Assert.Contains("<table name=\"person\">", attribute.get_XML());
		}

		[Fact]
		public void CreateAndUpdateRecordsRunProceduresAndSendABatch()
		{
			_crm.Login(out var id);
			var update = new DataUpdate { Server = _crm.Url };
			// The template for one new record has id -1 and empty fields.
			Assert.Equal("<data><company id=\"-1\" name=\"\" founded=\"\" category=\"\" /></data>", update.NewXML("company", 1, id));

			// One call creates, updates and deletes: the new person gets 1004, after the seeded
			// 1001 to 1003, the update returns the full row with the new city, and the delete is
			// echoed back.
			var changed = update.UpdateXML("<data><person name='Dan' city='Lund'/><person id='1001' city='Ystad'/><person id='1002' action='delete'/></data>", id, 0);
			Assert.Equal("<data><person id=\"1004\" name=\"Dan\" city=\"Lund\" /><person id=\"1001\" name=\"Ann\" city=\"Ystad\" born=\"1980-05-01\" status=\"active\" photo=\"1\" /><person id=\"1002\" action=\"delete\" /></data>", changed);

			var xml = "<procedure name='csp_count_city'><parameter name='@city' value='Lund'/><parameter name='@total' direction='out'/></procedure>";
			// After the update, Lund holds Cecilia and Dan, giving 2, and three persons are left,
			// giving @total 3; Ystad later gives 1, Ann, and 4 once Eve is added.
			Assert.Equal("2", update.ExecuteProcedure(ref xml, id, false));
			Assert.Equal("3", XElement.Parse(xml).Elements("parameter").Single(p => (string)p.Attribute("name") == "@total").Attribute("value").Value);

			// The batch arrives in byte chunks split mid-name, so the chunks are joined before the
			// XML is read; the company gets id 2003, after 2002.
			update.AddBatchData(Encoding.UTF8.GetBytes("<data><company name='Ba"), true);
			update.AddBatchData(Encoding.UTF8.GetBytes("tch Co'/></data>"), false);
			Assert.Equal("<data><company id=\"2003\" name=\"Batch Co\" /></data>", update.ExecuteBatchData(id, 0));
			Assert.Contains("name=\"Eve\"", update.UpdateXMLBatch("<data><person name='Eve'/></data>", id));

			var procedures = new DatabaseAccess { Server = _crm.Url, SessionIdentifier = id };
			// Procedure, inputs, execution and outputs are separate steps on one object, and
			// setting a new Procedure starts the next call.
			procedures.Procedure = "csp_greeting";
			procedures.setInputValue("@name", "Ann");
			Assert.Equal("Hello Ann", procedures.ExecuteProcedure());
			Assert.Equal(0, procedures.ReturnValue);
			procedures.Procedure = "csp_count_city";
			procedures.setInputValue("@city", "Ystad");
			Assert.Equal("1", procedures.ExecuteProcedure());
			Assert.Equal("4", procedures.getOutputValue("@total"));
		}

		[Fact]
		public void ShareTheSessionCookiesWithOtherHttpStacks()
		{
			_crm.Login(out var id);
			var manager = new SessionManager();
			// The cookie JSON carries the session id as the crm-session value, so other HTTP
			// clients can reuse the session.
			var cookies = (JArray)JObject.Parse(manager.GetCookies(_crm.Server.Url))["cookies"];
			Assert.Equal(id, (string)cookies.Single(c => (string)c["name"] == "crm-session")["value"]);
			Assert.Equal("crm-session=" + id, manager.GetCookieHeader(_crm.Server.Url));
		}
	}
}
