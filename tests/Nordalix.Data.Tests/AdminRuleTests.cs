/*
 * Checks the rules behind the admin wrappers: how batch mode queues calls and resends them, how
 * FileApi rejects blank ids and reports a lock held by someone else, that removing a missing file
 * is not an error, and how database metadata is read. The facts reach into the server's State:
 * Data is the JSON the server serves and edits, Calls records each request by name, and names
 * added to disabled_calls are refused by the server, which forces the wrapper onto its other
 * paths. SlowRuleTests builds its own server per fact because each waits through the relay's
 * retries.
 */
using System;
using System.Linq;
using System.Text;
using Nordalix.Data.Components.Wrapper;
using Nordalix.LDC.Interop;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Nordalix.Data.Tests
{
	public class AdminRuleTests : IDisposable
	{
		readonly Crm _crm = new Crm();
		readonly string _id;
		public AdminRuleTests() => _crm.Login(out _id);
		public void Dispose() => _crm.Dispose();

		/// <summary>
		/// Adding a call name to this list makes the server refuse that call until the list is
		/// cleared.
		/// </summary>
		JArray Disabled => (JArray)_crm.Server.State.Data["disabled_calls"];
		/// <summary>
		/// Counts recorded requests with that call name, so a fact can tell how many round trips a
		/// wrapper made.
		/// </summary>
		int CallCount(string name) => _crm.Server.State.Calls.Count(c => (string)c["call"] == name);

		[Fact]
		public void BatchModeQueuesCallsAndSendsThemAsOneBatchOrItemByItem()
		{
			var database = new Database { Server = _crm.Url, SessionIdentifier = _id };
			// With nothing queued, sending the batch returns an empty records element.
			Assert.Equal("<records/>", database.UpdateBatch2());

			// From here on updates are queued locally, so the group is not visible on the server
			// until UpdateBatch2 sends it.
			database.UpdateMode = ldcUpdateModeEnum.ldcUpdateModeBatch;
			database.AddDatabase("<database><group name='Queued'/></database>");
			Assert.DoesNotContain("Queued", database.get_XML("group"));
			// One queued call goes out as a single ExecuteBatch request, and the reply lists each
			// queued record by type.
			Assert.Equal("<records><record type=\"AddDatabase\" /></records>", database.UpdateBatch2());
			Assert.Equal(1, CallCount("LDC.Database.ExecuteBatch"));
			Assert.Contains("Queued", database.get_XML("group"));

			// With ExecuteBatch refused, the two queued calls are still applied, and the reply
			// lists them in the order they were queued.
			Disabled.Add("LDC.Database.ExecuteBatch");
			database.UpdateDatabase("<database><group id='3' name='Replayed'/></database>");
			database.RemoveMember("<database><member user='2' group='2'/></database>");
			Assert.Equal("<records><record type=\"UpdateDatabase\" /><record type=\"RemoveMember\" /></records>", database.UpdateBatch2());
			Assert.Contains("Replayed", database.get_XML("group"));
			Assert.DoesNotContain("<member user=\"2\"", database.get_XML("member"));

			Disabled.Add("LDC.Database.UpdateBatch2");
			// Removes the last group straight from the server data, behind the wrapper's back.
			_crm.Server.State.Data["databases"]["sales"]["groups"].Last.Remove();
			database.UpdateDatabase("<database><group id='1' name='Kept'/></database>");
			// With both batch calls refused the send fails and Kept is not applied; the queued
			// update survives, and the send after Clear applies it.
			Assert.ThrowsAny<Exception>(() => database.UpdateBatch2());
			Assert.DoesNotContain("Kept", database.get_XML("group"));
			Disabled.Clear();
			database.UpdateBatch2();
			Assert.Contains("Kept", database.get_XML("group"));
		}

		[Fact]
		public void FileApiChecksTheIdAndMapsALockHeldByAnotherUser()
		{
			var api = new FileApi { Server = _crm.Server.Url + "api/v1/sales/file/", SessionIdentifier = _id };
			// A blank, null or empty id is rejected with ArgumentException by every FileApi method
			// that takes one.
			Assert.Throws<ArgumentException>(() => api.Get(" "));
			Assert.Throws<ArgumentException>(() => api.GetContents(null));
			Assert.Throws<ArgumentException>(() => api.Delete(""));
			Assert.Throws<ArgumentException>(() => api.Update("", new byte[0], "x.txt"));
			Assert.Throws<ArgumentException>(() => api.SetLock("", true));

			// Admin locks file 1, then a second session logged in as bob tries to lock it too.
			api.SetLock("1", true);
			_crm.Login(out var bob, "bob", "pass");
			var other = new FileApi { Server = _crm.Server.Url + "api/v1/sales/file/", SessionIdentifier = bob };
			var error = Assert.ThrowsAny<Exception>(() => other.SetLock("1", true));
			// The conflict surfaces with this HResult, and the message names the holder, user 1.
			Assert.Equal(-2147188721, error.HResult);
			Assert.Contains("locked by user 1", error.Message);
		}

		[Fact]
		public void RemovingAFileThatIsGoneIsIgnored()
		{
			var file = new File { Server = _crm.Url, SessionIdentifier = _id };
			// A missing id with no timestamp is not an error, and exactly one request is made, so
			// it is not retried.
			file.RemoveFile(4711, null);
			Assert.Equal(1, CallCount("LDC.File.RemoveFile"));
		}

		[Fact]
		public void DatabaseMetadataReadsFeaturesAsAListOrAnObjectAndDefaultsTheTimeZone()
		{
			var features = _crm.Server.State.Data["databases"]["sales"];
			// Features given as an object map names to url and title; a url with a leading slash
			// and a relative one both resolve against the server root, as the expected
			// sales/import/ and export/ show.
			features["features"] = JObject.Parse("{\"import\": {\"url\": \"/sales/import/\", \"title\": \"Import\"}, \"export\": {\"url\": \"export/\"}}");
			// Removes the tz-info property so the default undefined is returned.
			features["tz-info"].Parent.Remove();
			var metadata = new DatabaseMetadata { Server = _crm.Url, SessionIdentifier = _id };
			Assert.Contains($"<feature name=\"import\" url=\"{_crm.Server.Url}sales/import/\" title=\"Import\" />", metadata.GetFeatures());
			Assert.Contains($"<feature name=\"export\" url=\"{_crm.Server.Url}export/\" />", metadata.GetFeatures());
			Assert.Equal("<tz-info tz-name=\"undefined\" />", metadata.GetTimezoneInfo());
		}
	}

	/// <summary>
	/// The relay backs off between its attempts for these, so they take a minute or more.
	/// </summary>
	public class SlowRuleTests
	{
		[Fact]
		public void UpdateFileWithAStaleTimestampIsAConflict()
		{
			// This class is not IDisposable, so each fact owns its server through using.
			using (var crm = new Crm())
			{
				crm.Login(out var id);
				var file = new File { Server = crm.Url, SessionIdentifier = id };
				// Timestamp 0 does not match the stored file, so the rename is refused as a
				// conflict.
				object value = "x.txt", stale = 0;
				var error = Assert.ThrowsAny<Exception>(() => file.UpdateFile(1, "name", ref value, ref stale));
				Assert.Equal(unchecked((int)0x80070020), error.HResult);
				Assert.Contains("changed since it was read", error.Message);
			}
		}

		[Fact]
		public void ServerMetadataAnswersFalseWhenTheServerCantBeReached()
		{
			// FreePort returns a port that was freed again, so nothing listens there and the check
			// answers false instead of throwing.
			Assert.False(new ServerMetadata { Server = $"http://127.0.0.1:{Crm.FreePort()}/" }.GetValidServerCode());
		}
	}
}
