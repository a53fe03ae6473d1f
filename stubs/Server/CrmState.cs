// Stand-in for the CRM server's state and its component calls (see ../shared/SERVER.md): it keeps
// users, sessions, records, files and settings in memory, seeded from one JSON data file, and
// computes every answer from the request and that state. It is not the real server.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;

namespace CrmStandIn
{
	public class CrmError : Exception
	{
		public int Status { get; }
		public int Code { get; }

		public CrmError(int status, string message, int code = 0) : base(message)
		{
			Status = status;
			Code = code != 0 ? code : unchecked((int)(0x80190000 | status));
		}
	}

	public class CrmState
	{
		public class Session
		{
			public string Id, Database;
			public JObject User;
			public readonly JObject Properties = new JObject();
			public readonly List<byte> BatchData = new List<byte>();
			public readonly List<JObject> Queue = new List<JObject>();
			public readonly JObject Inputs = new JObject(), Outputs = new JObject();
		}

		public readonly object Sync = new object();
		public JObject Data { get; }
		public List<string> Log { get; } = new List<string>();
		// Every component call as received: its name, arguments, trace id and time-out headers.
		public List<JObject> Calls { get; } = new List<JObject>();
		readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
		readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();

		public CrmState(string dataFile)
		{
			Data = JObject.Parse(File.ReadAllText(dataFile));
		}

		public JObject Db(string name) => Data["databases"][name ?? ""] as JObject ?? throw new CrmError(404, $"Unknown database '{name}'.");
		JArray Users(Session s) => (JArray)Db(s.Database)["users"];
		static string Text(JToken token) => token == null || token.Type == JTokenType.Null ? "" : token.ToString();

		public static string Zip(string text)
		{
			using (var memory = new MemoryStream())
			{
				using (var gzip = new GZipStream(memory, CompressionMode.Compress))
				{
					var bytes = Encoding.UTF8.GetBytes(text);
					gzip.Write(bytes, 0, bytes.Length);
				}
				return Convert.ToBase64String(memory.ToArray());
			}
		}

		#region Sessions

		public Session FindSession(string id)
		{
			lock (Sync)
			{
				return id != null && _sessions.TryGetValue(id, out var session) ? session : throw new CrmError(401, "missing session", unchecked((int)0x8102438A));
			}
		}

		public void EndSession(Session session)
		{
			lock (Sync) _sessions.Remove(session.Id);
		}

		public JObject Login(JObject request, string host, string serverUrl)
		{
			lock (Sync)
			{
				var name = Text(request["database"]);
				var db = Db(name);
				JObject user;
				if (request["token_id"] != null)
				{
					_tokens.TryGetValue(Text(request["token_id"]), out var userName);
					user = db["users"].OfType<JObject>().FirstOrDefault(u => Text(u["username"]) == userName)
						?? throw new CrmError(401, "Single sign-on token is not known.");
				}
				else
				{
					user = db["users"].OfType<JObject>().FirstOrDefault(u => string.Equals(Text(u["username"]), Text(request["username"]), StringComparison.OrdinalIgnoreCase) && Text(u["password"]) == Text(request["password"]))
						?? throw new CrmError(401, "Invalid username or password.", unchecked((int)0x81044309));
				}

				var session = new Session { Id = Guid.NewGuid().ToString(), Database = name, User = user };
				session.Properties["Language"] = request["language"] is JToken l && Text(l) != "" ? Text(l) : Text(user["language"]);
				session.Properties["ActiveGroups"] = user["groups"].DeepClone();
				session.Properties["Compression"] = 0;
				_sessions[session.Id] = session;
				return new JObject
				{
					["id"] = session.Id, ["user_id"] = user["id"], ["username"] = user["username"],
					["language"] = session.Properties["Language"], ["admin"] = user["admin"], ["ldc_version"] = Data["version"],
					["datastructure"] = db["datastructure"], ["database"] = name, ["display_name"] = db["display_name"],
					["cookies"] = new JArray(new JObject { ["name"] = "crm-session", ["value"] = session.Id, ["domain"] = host, ["path"] = "/", ["expires"] = -1, ["session"] = true, ["httpOnly"] = true }),
					["_links"] = new JObject { ["self"] = new JObject { ["href"] = serverUrl } },
					["features"] = new JObject { ["reportUsage"] = db["reportUsage"] ?? true },
				};
			}
		}

		// The single sign-on exchange: the token that the secur32 stand-in writes is "SSPI:<user name>".
		public JObject ExchangeToken(JObject request)
		{
			var token = Encoding.UTF8.GetString(Convert.FromBase64String(Text(request["token"])));
			var userName = token.StartsWith("SSPI:") ? token.Substring(5) : "";
			lock (Sync)
			{
				var known = Data["databases"].Values().SelectMany(db => db["users"]).Any(u => Text(u["username"]) == userName);
				if (known) _tokens[Text(request["token_id"])] = userName;
			}
			return new JObject { ["Token"] = null, ["Continue"] = false };
		}

		#endregion

		#region Records

		static XElement ToXml(string table, JObject record) =>
			new XElement(table, record.Properties().Select(p => new XAttribute(p.Name, Text(p.Value))));

		static bool Matches(JObject record, XElement condition) =>
			string.Equals(Text(record[(string)condition.Attribute("field")]), (string)condition.Attribute("value"), StringComparison.OrdinalIgnoreCase);

		JArray Table(Session s, string table) => Db(s.Database)["tables"][table ?? ""] as JArray ?? throw new CrmError(404, $"Unknown table '{table}'.");

		// <query table="person"><field name="name"/><condition field="city" value="Lund"/></query>
		public XElement Query(Session s, string queryXml)
		{
			var query = XElement.Parse(queryXml);
			var table = (string)query.Attribute("table");
			var fields = query.Elements("field").Select(f => (string)f.Attribute("name")).ToList();
			var result = new XElement("data");
			foreach (JObject record in Table(s, table))
			{
				if (!query.Elements("condition").All(c => Matches(record, c))) continue;
				var row = ToXml(table, record);
				if (fields.Count > 0) row.ReplaceAttributes(row.Attributes().Where(a => a.Name == "id" || fields.Contains(a.Name.LocalName)));
				result.Add(row);
			}
			return result;
		}

		public List<XElement> Search(Session s, string table, string text)
		{
			var tables = string.IsNullOrEmpty(table) ? ((JObject)Db(s.Database)["tables"]).Properties().Select(p => p.Name) : new[] { table };
			return tables.SelectMany(t => Table(s, t).OfType<JObject>()
				.Where(r => r.Properties().Any(p => p.Name != "id" && Text(p.Value).IndexOf(text ?? "", StringComparison.OrdinalIgnoreCase) >= 0))
				.Select(r => ToXml(t, r))).ToList();
		}

		// <data><person id="1001" city="Lund"/><person name="New"/><person id="1002" action="delete"/></data>
		public XElement Update(Session s, string xml)
		{
			var result = new XElement("data");
			foreach (var element in XElement.Parse(xml).Elements())
			{
				var table = Table(s, element.Name.LocalName);
				var id = (int?)element.Attribute("id") ?? 0;
				var record = table.OfType<JObject>().FirstOrDefault(r => (int)r["id"] == id);
				if ((string)element.Attribute("action") == "delete")
				{
					(record ?? throw new CrmError(404, $"No {element.Name} with id {id}.")).Remove();
					result.Add(new XElement(element.Name, new XAttribute("id", id), new XAttribute("action", "delete")));
					continue;
				}
				if (record == null)
				{
					if (id > 0) throw new CrmError(404, $"No {element.Name} with id {id}.");
					record = new JObject { ["id"] = table.Select(r => (int)r["id"]).DefaultIfEmpty(0).Max() + 1 };
					table.Add(record);
				}
				foreach (var attribute in element.Attributes().Where(a => a.Name != "id" && a.Name != "traceid"))
					record[attribute.Name.LocalName] = attribute.Value;
				result.Add(ToXml(element.Name.LocalName, record));
			}
			return result;
		}

		int Count(Session s, string table, string field, string value) =>
			Table(s, table).Count(r => field == null || string.Equals(Text(r[field]), value, StringComparison.OrdinalIgnoreCase));

		// <procedure name="csp_greeting"><parameter name="@name" value="Ann"/><parameter name="@total" direction="out"/></procedure>
		public string[] ExecuteProcedure(Session s, string xml)
		{
			var procedure = XElement.Parse(xml);
			var name = (string)procedure.Attribute("name");
			var definition = Db(s.Database)["procedures"][name ?? ""] ?? throw new CrmError(404, $"Unknown procedure '{name}'.");
			var inputs = procedure.Elements("parameter").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value") ?? "");
			string Evaluate(string template)
			{
				var text = Regex.Replace(template, @"\{(@\w+)\}", m => inputs.TryGetValue(m.Groups[1].Value, out var v) ? v : "");
				return Regex.Replace(text, @"\{count:(\w+)(?::(\w+)=([^}]*))?\}", m => Count(s, m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null, m.Groups[3].Value).ToString());
			}
			foreach (var parameter in procedure.Elements("parameter").Where(p => (string)p.Attribute("direction") == "out"))
				parameter.SetAttributeValue("value", Evaluate(Text(definition["outputs"][(string)parameter.Attribute("name")])));
			return new[] { Evaluate(Text(definition["result"])), procedure.ToString(SaveOptions.DisableFormatting) };
		}

		XElement Structure(Session s)
		{
			var db = Db(s.Database);
			return new XElement("database", new XAttribute("name", s.Database), new XAttribute("datastructure", Text(db["datastructure"])),
				((JObject)db["structure"]).Properties().Select(t => new XElement("table", new XAttribute("name", t.Name),
					((JObject)t.Value).Properties().Select(f => new XElement("field", new XAttribute("name", f.Name), new XAttribute("type", Text(f.Value)))))));
		}

		#endregion

		#region Files

		JArray Files(string database) => (JArray)Db(database)["files"];

		public JObject FindFile(string database, string id) =>
			Files(database).OfType<JObject>().FirstOrDefault(f => Text(f["id"]) == id) ?? throw new CrmError(404, $"No file with id {id}.");

		public JObject AddFile(string database, string name, byte[] content)
		{
			var files = Files(database);
			var file = new JObject { ["id"] = files.Select(f => (int)f["id"]).DefaultIfEmpty(0).Max() + 1, ["name"] = name, ["timestamp"] = 1, ["locked_by"] = null };
			file["content"] = Convert.ToBase64String(content);
			files.Add(file);
			return file;
		}

		public static void Touch(JObject file) => file["timestamp"] = (int)file["timestamp"] + 1;

		static XElement FileXml(JObject file) => new XElement("file", new XAttribute("id", file["id"]), new XAttribute("name", Text(file["name"])),
			new XAttribute("size", Convert.FromBase64String(Text(file["content"])).Length), new XAttribute("timestamp", file["timestamp"]));

		static string Select(XElement root, string xpath)
		{
			if (!string.IsNullOrWhiteSpace(xpath))
				root = new XElement(root.Name, root.XPathSelectElements(xpath).Select(e => new XElement(e)));
			return root.ToString(SaveOptions.DisableFormatting);
		}

		#endregion

		#region Administration

		void Admin(Session s, string type, string xml)
		{
			var db = Db(s.Database);
			var users = (JArray)db["users"];
			var groups = (JArray)db["groups"];
			var root = XElement.Parse(xml);
			JObject User(XElement e) => users.OfType<JObject>().FirstOrDefault(u => Text(u["id"]) == (string)e.Attribute("id"));
			JObject Group(XElement e) => groups.OfType<JObject>().FirstOrDefault(g => Text(g["id"]) == (string)e.Attribute("id"));
			JObject Apply(JObject target, XElement e)
			{
				foreach (var a in e.Attributes().Where(a => a.Name != "id"))
					target[a.Name.LocalName] = a.Name == "admin" ? (JToken)(a.Value == "1" || a.Value == "true") : a.Value;
				return target;
			}
			int NextId(JArray list) => list.Select(x => (int)x["id"]).DefaultIfEmpty(0).Max() + 1;
			foreach (var e in root.Elements())
			{
				var member = e.Name == "member" ? users.OfType<JObject>().FirstOrDefault(u => Text(u["id"]) == (string)e.Attribute("user")) : null;
				switch (type + "." + e.Name.LocalName)
				{
					case "AddDatabase.user": users.Add(Apply(new JObject { ["id"] = (int?)e.Attribute("id") ?? NextId(users), ["admin"] = false, ["groups"] = new JArray() }, e)); break;
					case "AddDatabase.group": groups.Add(Apply(new JObject { ["id"] = (int?)e.Attribute("id") ?? NextId(groups) }, e)); break;
					case "AddDatabase.member": ((JArray)(member ?? throw new CrmError(404, "Unknown user."))["groups"]).Add((int)e.Attribute("group")); break;
					case "UpdateDatabase.user": Apply(User(e) ?? throw new CrmError(404, "Unknown user."), e); break;
					case "UpdateDatabase.group": Apply(Group(e) ?? throw new CrmError(404, "Unknown group."), e); break;
					case "RemoveDatabase.user": (User(e) ?? throw new CrmError(404, "Unknown user.")).Remove(); break;
					case "RemoveDatabase.group":
						(Group(e) ?? throw new CrmError(404, "Unknown group.")).Remove();
						foreach (var u in users) u["groups"].Where(g => Text(g) == (string)e.Attribute("id")).ToList().ForEach(g => g.Remove());
						break;
					case "RemoveMember.member": member?["groups"].Where(g => Text(g) == (string)e.Attribute("group")).ToList().ForEach(g => g.Remove()); break;
					case "UpdateFile.file":
						var file = Files(s.Database).OfType<JObject>().FirstOrDefault(f => Text(f["id"]) == (string)e.Attribute("id")) ?? AddFile(s.Database, (string)e.Attribute("name"), new byte[0]);
						file["content"] = e.Value.Trim();
						Touch(file);
						break;
					default: throw new CrmError(400, $"{type} does not take <{e.Name}>.");
				}
			}
		}

		void AdminOrQueue(Session s, string type, JObject args)
		{
			var xml = Text(args["XML"] ?? args["Content"]);
			if (((int?)s.Properties["UpdateMode"] ?? 0) % 2 == 1)
				s.Queue.Add(new JObject { ["Type"] = type, ["Content"] = xml });
			else
				Admin(s, type, xml);
		}

		XElement AdminXml(Session s, string filter)
		{
			var db = Db(s.Database);
			var root = new XElement("database", new XAttribute("name", s.Database),
				db["users"].Select(u => new XElement("user", new XAttribute("id", u["id"]), new XAttribute("username", Text(u["username"])), new XAttribute("name", Text(u["name"])), new XAttribute("admin", (bool?)u["admin"] == true ? 1 : 0))),
				db["groups"].Select(g => new XElement("group", new XAttribute("id", g["id"]), new XAttribute("name", Text(g["name"])))),
				db["users"].SelectMany(u => u["groups"].Select(g => new XElement("member", new XAttribute("user", u["id"]), new XAttribute("group", g)))));
			if (!string.IsNullOrWhiteSpace(filter)) root.Elements().Where(e => e.Name != filter).Remove();
			return root;
		}

		XElement Settings(Session s, string filter) => new XElement("settings",
			((JObject)Db(s.Database)["settings"]).Properties().Where(p => p.Name.StartsWith(filter ?? "")).Select(p => new XElement("setting", new XAttribute("name", p.Name), new XAttribute("value", Text(p.Value)))));

		XElement Directory(string kind, string domain, string search) => new XElement(kind,
			Data["directory"][kind].Where(d => (string.IsNullOrEmpty(domain) || Text(d["domain"]) == domain) && JoinText(d).IndexOf(search ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
				.Select(d => new XElement(kind.TrimEnd('s'), ((JObject)d).Properties().Select(p => new XAttribute(p.Name, Text(p.Value))))));

		static string JoinText(JToken item) => string.Join(" ", item.Values().Select(Text));

		XElement DatabaseXml(string name)
		{
			var db = Db(name);
			return new XElement("database", new XAttribute("name", name), db.Properties().Where(p => p.Value.Type != JTokenType.Object && p.Value.Type != JTokenType.Array)
				.Select(p => new XAttribute(p.Name, p.Value.Type == JTokenType.Boolean ? ((bool)p.Value ? "1" : "0") : Text(p.Value))));
		}

		#endregion

		static readonly HashSet<string> SettableProperties = new HashSet<string> { "ActiveGroups", "Compression", "Language", "UpdateMode", "Database", "DatasetFormat", "Procedure" };

		public JToken GetProperty(Session s, string component, string name)
		{
			lock (Sync)
			{
				switch (component + "." + name)
				{
					case "LDC.Session.AllGroups": return s.User["groups"];
					case "LDC.Session.UserID": return s.User["id"];
					case "LDC.Session.Username": return s.User["username"];
					case "LDC.DatabaseAccess.ReturnValue": return s.Properties["ReturnValue"] ?? 0;
				}
				if (!SettableProperties.Contains(name)) throw new CrmError(501, $"{component} has no property {name}.");
				return s.Properties[component + "." + name] ?? s.Properties[name];
			}
		}

		public bool SetProperty(Session s, string component, string name, JObject args)
		{
			if (!SettableProperties.Contains(name) || args.Count != 1 || args["value"] == null) return false;
			lock (Sync) s.Properties[component == "LDC.Session" || name == "UpdateMode" ? name : component + "." + name] = args["value"];
			return true;
		}

		public object Call(Session s, string component, string method, JObject a)
		{
			lock (Sync)
			{
				var call = component + "." + method;
				if (Data["disabled_calls"]?.Any(c => Text(c) == call) == true) throw new CrmError(501, $"{call} is not available.");
				var zip = (int?)a["Format"] == 4 || (int?)a["Compression"] == 1;
				Func<string, string> pack = text => zip ? Zip(text) : text;
				switch (call)
				{
					// Session
					case "LDC.Session.AddToLog": Log.Add($"{a["Type"]} {a["Source"]} {a["Location"]} {a["Number"]}: {a["Message"]}"); return null;
					case "LDC.Session.GetAccess":
						var policy = Db(s.Database)["policies"][Text(a["idpolicy"])] as JObject;
						if ((bool?)s.User["admin"] == true) return 15;
						return policy == null ? 0 : s.User["groups"].Select(g => (int?)policy[Text(g)] ?? 0).Aggregate(0, (x, y) => x | y);
					case "LDC.Session.GetDatabases": return ((JObject)Data["databases"]).Properties().Where(p => !((bool?)a["ExcludeSubscribers"] == true && (bool?)p.Value["subscriber"] == true)).Select(p => p.Name).ToArray();
					case "LDC.Session.GetDefaultDatabase": return Text(Data["default_database"]);
					case "LDC.Session.Refresh": return null;
					case "LDC.Session.SetPassword":
						if (Text(s.User["password"]) != Text(a["OldPassword"])) throw new CrmError(403, "The old password is wrong.");
						s.User["password"] = a["NewPassword"];
						return null;
					case "LDC.Session.Supports": return Data["supports"].Any(x => string.Equals(Text(x), Text(a["Attribute"]), StringComparison.OrdinalIgnoreCase));
					case "LDC.Session.GetFullVersion": return Text(Data["version"]);

					// Records and structure
					case "LDC.DataAccess.GetXMLData":
					case "LDC.DataAccess.GetXMLDataDistributed": return Query(s, Text(a["Query"])).ToString(SaveOptions.DisableFormatting);
					case "LDC.DataAccess.GetXMLDataCompressed": return pack(Query(s, Text(a["Query"])).ToString(SaveOptions.DisableFormatting));
					case "LDC.DataAccess.GetXMLFieldOptions":
					case "LDC.DataAccess.GetXMLFieldOptionsCompressed":
						var options = Db(s.Database)["options"][$"{a["Table"]}.{a["Field"]}"] ?? throw new CrmError(404, $"No options for {a["Table"]}.{a["Field"]}.");
						return pack(new XElement("options", new XAttribute("table", Text(a["Table"])), new XAttribute("field", Text(a["Field"])), options.Select(o => new XElement("option", new XAttribute("value", Text(o))))).ToString(SaveOptions.DisableFormatting));
					case "LDC.DataAccess.GetXMLFullTextQueryData":
						var fullText = XElement.Parse(Text(a["Query"]));
						var hits = Search(s, (string)fullText.Attribute("table"), (string)fullText.Attribute("text"));
						return new XElement("data", (bool?)a["IncludeMetaData"] == true ? new XAttribute("count", hits.Count) : null, hits).ToString(SaveOptions.DisableFormatting);
					case "LDC.DataAccess.GetFile":
						var record = Table(s, Text(a["Table"])).OfType<JObject>().FirstOrDefault(r => Text(r["id"]) == Text(a["ID"])) ?? throw new CrmError(404, $"No {a["Table"]} with id {a["ID"]}.");
						return Text(FindFile(s.Database, Text(record[Text(a["Field"])]))["content"]);
					case "LDC.DataStructure.XML": return Structure(s).ToString(SaveOptions.DisableFormatting);
					case "LDC.DataStructure.get_XMLCompressed": return pack(Structure(s).ToString(SaveOptions.DisableFormatting));
					case "LDC.Attribute.get_BasicXML": return Select(Structure(s), Text(a["XPath"]));
					case "LDC.Attribute.get_DatabaseXML": return DatabaseXml(s.Database).ToString(SaveOptions.DisableFormatting);
					case "LDC.Attribute.XML": return Structure(s).ToString(SaveOptions.DisableFormatting);
					case "LDC.DataUpdate.NewXML":
						var fields = ((JObject)Db(s.Database)["structure"][Text(a["Table"])] ?? throw new CrmError(404, $"Unknown table '{a["Table"]}'.")).Properties();
						return new XElement("data", Enumerable.Range(1, (int)a["Count"]).Select(i => new XElement(Text(a["Table"]), new XAttribute("id", -i), fields.Select(f => new XAttribute(f.Name, ""))))).ToString(SaveOptions.DisableFormatting);
					case "LDC.DataUpdate.UpdateXML":
					case "LDC.DataUpdate.UpdateXMLBatch": return Update(s, Text(a["XML"])).ToString(SaveOptions.DisableFormatting);
					case "LDC.DataUpdate.AddBatchData":
						if ((bool?)a["IsFirstBatch"] == true) s.BatchData.Clear();
						s.BatchData.AddRange(Convert.FromBase64String(Text(a["Data"])));
						return null;
					case "LDC.DataUpdate.ExecuteBatchData":
						var batch = Encoding.UTF8.GetString(s.BatchData.ToArray());
						s.BatchData.Clear();
						return Update(s, batch).ToString(SaveOptions.DisableFormatting);
					case "LDC.DataUpdate.ExecuteProcedure": return ExecuteProcedure(s, Text(a["XML"]));
					case "LDC.DatabaseAccess.setInputValue": s.Inputs[Text(a["Identifier"])] = a["Value"]; return null;
					case "LDC.DatabaseAccess.getOutputValue": return s.Outputs[Text(a["Identifier"])];
					case "LDC.DatabaseAccess.ExecuteProcedure":
						var procedure = new XElement("procedure", new XAttribute("name", Text(s.Properties["LDC.DatabaseAccess.Procedure"])),
							s.Inputs.Properties().Select(p => new XElement("parameter", new XAttribute("name", p.Name), new XAttribute("value", Text(p.Value)))),
							Db(s.Database)["procedures"][Text(s.Properties["LDC.DatabaseAccess.Procedure"])]?["outputs"]?.Children<JProperty>().Select(p => new XElement("parameter", new XAttribute("name", p.Name), new XAttribute("direction", "out"))));
						var answer = ExecuteProcedure(s, procedure.ToString());
						foreach (var output in XElement.Parse(answer[1]).Elements("parameter").Where(p => (string)p.Attribute("direction") == "out"))
							s.Outputs[(string)output.Attribute("name")] = (string)output.Attribute("value");
						s.Properties["ReturnValue"] = 0;
						return answer[0];

					// Administration
					case "LDC.Database.AddDatabase":
					case "LDC.Database.UpdateDatabase":
					case "LDC.Database.RemoveDatabase":
					case "LDC.Database.RemoveMember":
					case "LDC.Database.UpdateFile": AdminOrQueue(s, method, a); return null;
					case "LDC.Database.XML": return AdminXml(s, Text(a["Filter"])).ToString(SaveOptions.DisableFormatting);
					case "LDC.Database.XMLCompressed": return Zip(AdminXml(s, Text(a["Filter"])).ToString(SaveOptions.DisableFormatting));
					case "LDC.Database.FindUsers": return Directory("users", Text(a["Domain"]), Text(a["Search"])).ToString(SaveOptions.DisableFormatting);
					case "LDC.Database.FindGroups": return Directory("groups", Text(a["Domain"]), Text(a["Search"])).ToString(SaveOptions.DisableFormatting);
					case "LDC.Database.GetDomains": return new XElement("domains", Data["directory"]["domains"].Select(d => new XElement("domain", new XAttribute("name", Text(d))))).ToString(SaveOptions.DisableFormatting);
					case "LDC.Database.SynchronizeADUsers":
						var missing = Data["directory"]["users"].Where(d => !Users(s).Any(u => Text(u["username"]) == Text(d["username"]))).ToList();
						if ((bool?)a["Commit"] == true)
							Admin(s, "AddDatabase", new XElement("database", missing.Select(d => new XElement("user", new XAttribute("username", Text(d["username"])), new XAttribute("name", Text(d["name"]))))).ToString());
						return new XElement("users", missing.Select(d => new XElement("user", new XAttribute("username", Text(d["username"])), new XAttribute("action", "add")))).ToString(SaveOptions.DisableFormatting);
					case "LDC.Database.getSettings": return Settings(s, Text(a["Filter"])).ToString(SaveOptions.DisableFormatting);
					case "LDC.Database.UpdateSettings":
						foreach (var setting in XElement.Parse(Text(a["XML"])).Elements("setting"))
							Db(s.Database)["settings"][(string)setting.Attribute("name")] = (string)setting.Attribute("value");
						return Settings(s, "").ToString(SaveOptions.DisableFormatting);
					case "LDC.Database.getTemplates": return new XElement("templates", Db(s.Database)["templates"].Select(t => new XElement("template", ((JObject)t).Properties().Select(p => new XAttribute(p.Name, Text(p.Value)))))).ToString(SaveOptions.DisableFormatting);
					case "LDC.Database.GetFile": return Text(FindFile(s.Database, Text(a["ID"]))["content"]);
					case "LDC.Database.Validate":
						var db = Db(s.Database);
						var unknown = db["users"].SelectMany(u => u["groups"].Where(g => !db["groups"].Any(x => Text(x["id"]) == Text(g))).Select(g => $"user {u["id"]} is a member of unknown group {g}")).ToList();
						unknown.ForEach(Log.Add);
						if (unknown.Count > 0) throw new CrmError(400, "Validation failed: " + string.Join("; ", unknown));
						return null;
					case "LDC.Database.UpdateBatch2":
					case "LDC.Database.ExecuteBatch":
						var items = method == "ExecuteBatch" ? a["Items"].OfType<JObject>().ToList() : s.Queue.ToList();
						s.Queue.Clear();
						foreach (var item in items) Admin(s, Text(item["Type"]), Text(item["Content"]));
						return new XElement("records", items.Select(i => new XElement("record", new XAttribute("type", Text(i["Type"]))))).ToString(SaveOptions.DisableFormatting);

					// System
					case "LDC.System.ActivateServer": Db(Text(a["Database"]))["active"] = true; return null;
					case "LDC.System.AddDatabase":
					case "LDC.System.AddDatabase2":
					case "LDC.System.CreateDatabase":
						var name = Text(a["Name"] ?? a["Database"]);
						if (Data["databases"][name] != null) throw new CrmError(409, $"Database '{name}' exists.");
						Data["databases"][name] = new JObject
						{
							["display_name"] = name, ["registered"] = method != "CreateDatabase", ["active"] = false, ["datasource"] = Text(a["Datasource"]),
							["initial_catalog"] = Text(a["InitialCatalog"]), ["settings_text"] = Text(a["Settings"]), ["replication"] = (bool?)a["ForReplication"] ?? false,
							["users"] = new JArray(), ["groups"] = new JArray(), ["tables"] = new JObject(), ["structure"] = new JObject(), ["files"] = new JArray(),
							["settings"] = new JObject(), ["templates"] = new JArray(), ["procedures"] = new JObject(), ["options"] = new JObject(), ["policies"] = new JObject(),
						};
						return null;
					case "LDC.System.DatabaseIsConnected":
						var connected = Data["databases"][Text(a["Database"])] is JObject target && (Text(a["Datasource"]) == "" || Text(target["datasource"]) == Text(a["Datasource"]));
						if (!connected && (bool?)a["RaiseError"] == true) throw new CrmError(404, $"Database '{a["Database"]}' is not connected.");
						return connected;
					case "LDC.System.DatabaseIsRegistered": return (bool?)(Data["databases"][Text(a["Database"])]?["registered"]) == true;
					case "LDC.System.DropDatabase":
					case "LDC.System.RemoveDatabase": Db(Text(a["Database"])).Parent.Remove(); return null;
					case "LDC.System.DatabaseXML": return DatabaseXml(Text(a["Database"])).ToString(SaveOptions.DisableFormatting);
					case "LDC.System.DatabasesXML": return Select(new XElement("databases", ((JObject)Data["databases"]).Properties().Select(p => DatabaseXml(p.Name))), Text(a["XPath"]));
					case "LDC.System.RegisterDatabase": Db(Text(a["Database"]))["registered"] = true; return null;
					case "LDC.System.UnregisterDatabase": Db(Text(a["Database"]))["registered"] = false; return null;
					case "LDC.System.ServerIsActive": return (bool?)Db(Text(a["Database"]))["active"] == true;
					case "LDC.System.UpdateDatabase": Db(Text(a["Database"]))[Text(a["Attribute"])] = a["Value"]; return null;
					case "LDC.System.GetDatabaseVersion": return Db(Text(a["Database"])).Count;
					case "LDC.System.GetHostingUsers":
						return new XElement("users", ((JObject)Data["databases"]).Properties().SelectMany(p => p.Value["users"].Select(u => new XElement("user", new XAttribute("database", p.Name), new XAttribute("username", Text(u["username"])))))).ToString(SaveOptions.DisableFormatting);

					// Files
					case "LDC.File.AddFile":
						var added = AddFile(s.Database, Text(a["File"]), Convert.FromBase64String(Text(a["Data"])));
						return new JArray(added["id"], added["timestamp"]);
					case "LDC.File.GetFile": return Text(FindFile(s.Database, Text(a["File"]))["content"]);
					case "LDC.File.GetFileCompressed":
						var content = Text(FindFile(s.Database, Text(a["File"]))["content"]);
						return zip ? Zip(content) : content;
					case "LDC.File.XML": return Select(new XElement("files", Files(s.Database).OfType<JObject>().Select(FileXml)), Text(a["XPath"]));
					case "LDC.File.get_XMLCompressed": return pack(Select(new XElement("files", Files(s.Database).OfType<JObject>().Select(FileXml)), Text(a["XPath"])));
					case "LDC.File.RemoveFile":
						var removed = FindFile(s.Database, Text(a["File"]));
						if (Text(a["Timestamp"]) != "" && Text(a["Timestamp"]) != Text(removed["timestamp"])) throw new CrmError(409, "The file has changed since it was read.");
						removed.Remove();
						return null;
					case "LDC.File.UpdateFile":
						var updated = FindFile(s.Database, Text(a["File"]));
						if (Text(a["Timestamp"]) != Text(updated["timestamp"])) throw new CrmError(409, "The file has changed since it was read.");
						updated[Text(a["Attribute"]) == "data" ? "content" : Text(a["Attribute"])] = a["Value"];
						Touch(updated);
						return new JArray(a["Value"], updated["timestamp"]);
				}
				throw new CrmError(501, $"{call} is not implemented by this server.");
			}
		}
	}
}
