/*
 * Runs the administration wrappers end to end against a Crm server started for each test and
 * checks the exact XML each call returns against the seeded data. xUnit builds a new instance for
 * every fact, so each fact gets its own server and a fresh admin login from the constructor, and
 * nothing one fact changes reaches another. Within a fact the calls are ordered: each assertion
 * relies on the ids and rows that earlier calls in the same fact created, renamed or removed.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Nordalix.Data.Components.Wrapper;
using Nordalix.LDC.Interop;
using Xunit;

namespace Nordalix.Data.Tests
{
	/// <summary>
	/// Administration, files and metadata, end to end through the COM classes against the stand-in.
	/// </summary>
	public class AdminJobTests : IDisposable
	{
		/// <summary>
		/// A new Crm, and so a new server on its own loopback port, is started for every test
		/// instance and stopped in Dispose.
		/// </summary>
		readonly Crm _crm = new Crm();
		readonly string _id;
		/// <summary>
		/// Logs in as the default admin user; the session id is handed to every wrapper object the
		/// facts build.
		/// </summary>
		public AdminJobTests() => _crm.Login(out _id);
		public void Dispose() => _crm.Dispose();

		[Fact]
		public void AdministerUsersGroupsSettingsTemplatesAndFiles()
		{
			var database = new Database { Server = _crm.Url, SessionIdentifier = _id };
			// The new user and group both get id 3, after the seeded users and the groups
			// Administrators (1) and Sales (2); the member row below and the later removals use
			// those ids.
			database.AddDatabase("<database><user username='eve' name='Eve' password='x'/><group name='Support'/></database>");
			database.AddDatabase("<database><member user='3' group='3'/></database>");
			// Updating by id changes only the name; username and the admin flag stay as they were,
			// as the next assertion shows.
			database.UpdateDatabase("<database><user id='3' name='Eve Ek'/></database>");
			Assert.Contains("<user id=\"3\" username=\"eve\" name=\"Eve Ek\" admin=\"0\" />", database.get_XML("user"));
			// An empty filter returns the whole database, so member rows are included.
			Assert.Contains("<member user=\"3\" group=\"3\" />", database.get_XML(""));
			database.RemoveMember("<database><member user='3' group='3'/></database>");
			database.RemoveDatabase("<database><group id='3'/></database>");
			// After group 3 is removed only the two seeded groups remain, so the match is exact.
			Assert.Equal("<database name=\"sales\"><group id=\"1\" name=\"Administrators\" /><group id=\"2\" name=\"Sales\" /></database>", database.get_XML("group"));
			// The compressed read comes back as base64 gzip text, which Unzip turns back into XML;
			// the seeded membership of user 1 in group 2 is untouched.
			Assert.Contains("<member user=\"1\" group=\"2\" />", DataJobTests.Unzip(database.get_XMLCompressed(_id, "member")));

			Assert.Equal("<domains><domain name=\"CORP\" /></domains>", database.GetDomains());
			Assert.Equal("<users><user domain=\"CORP\" username=\"dora\" name=\"Dora Dahl\" /></users>", database.FindUsers("CORP", "dahl"));
			Assert.Contains("name=\"Support\"", database.FindGroups("", "supp"));
			// The first synchronization reports both directory users as added, and the call after
			// it reports none.
			Assert.Equal("<users><user username=\"carl\" action=\"add\" /><user username=\"dora\" action=\"add\" /></users>", database.SynchronizeADUsers(true));
			Assert.Equal("<users />", database.SynchronizeADUsers(false));

			// The prefix keeps only settings whose names start with mail.; UpdateSettings answers
			// with the stored settings, the new one included.
			Assert.Equal("<settings><setting name=\"mail.server\" value=\"smtp.local\" /><setting name=\"mail.port\" value=\"25\" /></settings>", database.getSettings("mail."));
			Assert.Contains("<setting name=\"ui.theme\" value=\"dark\" />", database.UpdateSettings("<settings><setting name='ui.theme' value='dark'/></settings>"));
			Assert.Contains("name=\"Offer\"", database.getTemplates());
			// File content travels as base64 inside the file element, and GetFile returns base64
			// text, decoded here for the comparison.
			database.UpdateFile("<database><file id='1'>" + Convert.ToBase64String(Encoding.UTF8.GetBytes("new photo")) + "</file></database>");
			Assert.Equal("new photo", Encoding.UTF8.GetString(Convert.FromBase64String((string)database.GetFile(1))));
			database.Validate(ldcLogModeEnum.ldcLogModeErrors);
		}

		[Fact]
		public void AdministerTheServersDatabases()
		{
			var system = new LDCSystem { Server = _crm.Url, SessionIdentifier = _id };
			// Registers support with its catalog, host and credentials; it starts inactive, as the
			// check before ActivateServer shows.
			system.AddDatabase("support", "support_db", "db.local", "sa", "pw");
			Assert.True(system.DatabaseIsRegistered("support"));
			Assert.True(system.DatabaseIsConnected("support", "db.local", "sa", "pw", false));
			Assert.False(system.ServerIsActive("support"));
			system.ActivateServer("support");
			Assert.True(system.ServerIsActive("support"));
			object value = "Support desk";
			// The value goes by ref as an object, as the COM signature requires.
			system.UpdateDatabase("support", "display_name", ref value);
			Assert.Contains("display_name=\"Support desk\"", system.get_DatabaseXML("support"));
			// Unregistering removes support from the registry; RegisterDatabase adds it back, and
			// it still counts as active in the filtered list below.
			system.UnregisterDatabase("support");
			Assert.False(system.DatabaseIsRegistered("support"));
			system.RegisterDatabase("support");
			system.CreateDatabase("archive", true);
			system.AddDatabase2("reports", "timeout=30");
			// The XPath keeps only active databases: sales and the activated support, while
			// archive and reports, never activated, are left out.
			Assert.Equal(new[] { "sales", "support" }, XElement.Parse(system.get_DatabasesXML("database[@active='1']")).Elements().Select(e => (string)e.Attribute("name")));
			Assert.Contains("username=\"bob\"", system.GetHostingUsers());
			system.DropDatabase("archive");
			system.RemoveDatabase("reports");
			// Once dropped, archive can no longer be connected to.
			Assert.False(system.DatabaseIsConnected("archive", "", "", "", false));
			Assert.True(system.GetDatabaseVersion("sales") > 0);
		}

		[Fact]
		public void StoreAndFetchFiles()
		{
			var file = new File { Server = _crm.Url, SessionIdentifier = _id };
			// Both start null; AddFile fills in the new id and the timestamp that the later update
			// and removal must pass back.
			object fileId = null, timestamp = null;
			file.AddFile("notes.txt", Encoding.UTF8.GetBytes("first"), ref fileId, ref timestamp);
			Assert.Equal("first", Encoding.UTF8.GetString((byte[])file.GetFile(fileId)));
			// size is the byte count, 5 for first.
			Assert.Contains("name=\"notes.txt\" size=\"5\"", file.XML($"file[@id='{fileId}']"));
			object name = "renamed.txt";
			file.UpdateFile(fileId, "name", ref name, ref timestamp);
			// The rename moves the timestamp on to 2, and that value is what RemoveFile is given.
			Assert.Equal(2L, Convert.ToInt64(timestamp));
			Assert.Contains("renamed.txt", DataJobTests.Unzip(file.get_XMLCompressed("", _id, ldcCompressionEnum.ldcCompressionZip)));
			// GetFileCompressed encodes the content as base64 before compressing, so the unzipped
			// text is the base64 of first.
			Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("first")), DataJobTests.Unzip(file.GetFileCompressed(fileId, _id, ldcCompressionEnum.ldcCompressionZip)));
			file.RemoveFile(fileId, timestamp);
			// With the added file removed, only the seeded ann.txt is left.
			Assert.Equal("<files><file id=\"1\" name=\"ann.txt\" size=\"11\" timestamp=\"1\" /></files>", file.XML(""));

			// FileApi takes the full REST path for the sales database rather than Crm.Url.
			var api = new FileApi { Server = _crm.Server.Url + "api/v1/sales/file/", SessionIdentifier = _id };
			var created = XElement.Parse(api.Create(Encoding.UTF8.GetBytes("hello"), "hello world.txt"));
			var id = (string)created.Attribute("id");
			Assert.Equal("hello world.txt", (string)created.Attribute("filename"));
			// For a .txt name the server reports text/plain.
			Assert.Equal("text/plain", (string)created.Attribute("contenttype"));
			Assert.Equal("hello", Encoding.UTF8.GetString((byte[])api.GetContents(id)));
			Assert.Equal("5", (string)XElement.Parse(api.Get(id)).Attribute("size"));
			// Locking records the locker's user id, 1 for admin; unlocking below drops the
			// attribute.
			Assert.Equal("1", (string)XElement.Parse(api.SetLock(id, true)).Attribute("lockedby"));
			// Update replaces content and name in one call; size becomes 7 for goodbye.
			Assert.Equal("7", (string)XElement.Parse(api.Update(id, Encoding.UTF8.GetBytes("goodbye"), "bye.txt")).Attribute("size"));
			Assert.Null(XElement.Parse(api.SetLock(id, false)).Attribute("lockedby"));
			api.Delete(id);
			Assert.ThrowsAny<Exception>(() => api.Get(id));
		}

		[Fact]
		public void ReadDatabaseAndServerMetadata()
		{
			var metadata = new DatabaseMetadata { Server = _crm.Url, SessionIdentifier = _id };
			// The expected text is indented XML; its line breaks are swapped for
			// Environment.NewLine so it matches on any platform.
			Assert.Equal("<features>\r\n  <feature name=\"import-ui\" />\r\n  <feature name=\"search\" />\r\n</features>".Replace("\r\n", Environment.NewLine), metadata.GetFeatures());
			Assert.Equal("<tz-info tz-name=\"Europe/Stockholm\" />", metadata.GetTimezoneInfo());

			// ServerMetadata needs only the server root and no session.
			var server = new ServerMetadata { Server = _crm.Server.Url };
			Assert.Equal("test-1", (string)XElement.Parse(server.GetMetadataXml()).Element("version"));
			Assert.True(server.GetValidServerCode());
		}
	}
}
