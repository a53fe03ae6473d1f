// Stand-in for the CRM server's HTTP side (see ../shared/SERVER.md): an HttpListener on
// http://127.0.0.1:<port>/ that routes each request to CrmState and writes its answer, or the
// error envelope {"type", "hresult", "message"}. Run: mono Server.exe --port 8080 [--data data.json]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CrmStandIn
{
	public class CrmServer : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();
		public CrmState State { get; }
		public string Url { get; }

		public CrmServer(int port, string dataFile)
		{
			State = new CrmState(dataFile);
			Url = $"http://127.0.0.1:{port}/";
			_listener.Prefixes.Add(Url);
			_listener.Start();
			new Thread(() =>
			{
				while (_listener.IsListening)
				{
					try { var context = _listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Handle(context)); }
					catch (Exception) when (!_listener.IsListening) { }
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose() => _listener.Close();

		public static void Main(string[] args)
		{
			var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).DefaultIfEmpty(8080).First();
			var data = args.SkipWhile(a => a != "--data").Skip(1).DefaultIfEmpty(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")).First();
			using (var server = new CrmServer(port, data))
			{
				Console.WriteLine($"CRM server stand-in listening on {server.Url}");
				Thread.Sleep(Timeout.Infinite);
			}
		}

		static void Write(HttpListenerResponse response, int status, string contentType, byte[] body)
		{
			response.StatusCode = status;
			response.ContentType = contentType;
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}

		static void Json(HttpListenerResponse response, JToken value, int status = 200) =>
			Write(response, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(value.ToString(Newtonsoft.Json.Formatting.None)));

		void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			try
			{
				byte[] body;
				using (var memory = new MemoryStream()) { request.InputStream.CopyTo(memory); body = memory.ToArray(); }
				JObject Args() => body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(body));
				var path = request.Url.AbsolutePath;
				var verb = request.HttpMethod;

				if (verb == "POST" && path == "/api/v1/sessions/")
				{
					var session = State.Login(Args(), request.Url.Host, Url);
					response.AppendCookie(new Cookie("crm-session", (string)session["id"], "/"));
					Json(response, session);
					return;
				}
				if (verb == "POST" && path == "/api/v1/token/") { Json(response, State.ExchangeToken(Args())); return; }
				if (path.TrimEnd('/') == "/api/v1/server")
				{
					lock (State.Sync) Json(response, new JObject { ["version"] = State.Data["version"], ["databases"] = new JArray(((JObject)State.Data["databases"]).Properties().Select(p => p.Name)) });
					return;
				}
				if (path == "/api/v1/server/valid/") { Json(response, new JObject { ["valid"] = true }); return; }

				var s = State.FindSession(request.Headers["sessionid"]);
				if ((verb == "DELETE" && path == "/api/v1/sessions/") || path == "/client/logout/")
				{
					State.EndSession(s);
					Json(response, new JObject());
					return;
				}

				Match m;
				if ((m = Regex.Match(path, "^/ldc/(LDC\\.\\w+)/(\\w+)$")).Success)
				{
					var component = m.Groups[1].Value;
					var name = m.Groups[2].Value;
					var xml = (request.AcceptTypes ?? new string[0]).Any(t => t.StartsWith("text/xml"));
					if (verb == "GET") { Json(response, new JObject { ["result"] = State.GetProperty(s, component, name) }); return; }
					var args = Args();
					lock (State.Sync) State.Calls.Add(new JObject { ["call"] = component + "." + name, ["args"] = args, ["traceid"] = request.Headers["X-LDCMC-TraceId"], ["timeout"] = request.Headers["X-LDCMC-Timeout"] });
					if (State.SetProperty(s, component, name, args)) { Json(response, new JObject { ["result"] = null }); return; }
					var result = State.Call(s, component, name, args);
					if (xml)
					{
						if (component == "LDC.DataStructure")
						{
							response.Headers["X-LDC-Response-Time"] = "1 ms";
							response.Headers["X-LDC-Hyper-Cache"] = "False";
							response.Headers["X-LDC-Generator-OS"] = Environment.OSVersion.ToString();
						}
						Write(response, 200, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(result?.ToString() ?? ""));
					}
					else
						Json(response, new JObject { ["result"] = result == null ? null : JToken.FromObject(result) });
					return;
				}
				if ((m = Regex.Match(path, "^/api/v1/(\\w+)/file/(?:(\\d+)/)?(contents/|lock/)?$")).Success)
				{
					FileApi(request, response, s, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, body);
					return;
				}
				if (verb == "GET" && (m = Regex.Match(path, "^/api/v1/(\\w+)/$")).Success)
				{
					lock (State.Sync)
					{
						var db = State.Db(m.Groups[1].Value);
						Json(response, new JObject { ["display_name"] = db["display_name"], ["features"] = db["features"], ["tz-info"] = db["tz-info"] });
					}
					return;
				}
				if (verb == "GET" && (m = Regex.Match(path, "^/(\\w+)/webclient/(?:search/|limeobject/(\\w+)/aggregate/property/count/)$")).Success)
				{
					var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
					lock (State.Sync)
					{
						if (m.Groups[1].Value != s.Database) throw new CrmError(404, $"Unknown database '{m.Groups[1].Value}'.");
						var hits = State.Search(s, m.Groups[2].Success ? m.Groups[2].Value : query["type"], query["q"]);
						var answer = new JObject { ["count"] = hits.Count };
						if (!m.Groups[2].Success)
							answer["objects"] = new JArray(hits.Select(h => new JObject(h.Attributes().Select(a => new JProperty(a.Name.LocalName, a.Value))) { ["_type"] = h.Name.LocalName }));
						Json(response, answer);
					}
					return;
				}
				throw new CrmError(404, $"No such endpoint: {verb} {path}");
			}
			catch (Exception error)
			{
				var crm = error as CrmError ?? new CrmError(error is Newtonsoft.Json.JsonException || error is System.Xml.XmlException || error is FormatException ? 400 : 500, error.Message);
				try { Json(response, new JObject { ["type"] = "core", ["hresult"] = "0x" + crm.Code.ToString("X8"), ["message"] = crm.Message }, crm.Status); }
				catch (Exception) { }
			}
		}

		void FileApi(HttpListenerRequest request, HttpListenerResponse response, CrmState.Session s, string database, string id, string sub, byte[] body)
		{
			lock (State.Sync)
			{
				var verb = request.HttpMethod;
				JObject file;
				if (id == "")
				{
					if (verb != "POST") throw new CrmError(405, "Only POST creates a file.");
					file = State.AddFile(database, FileName(request), body);
				}
				else
				{
					file = State.FindFile(database, id);
					var lockedBy = (int?)file["locked_by"];
					var mine = (int)s.User["id"];
					if (sub == "contents/") { Write(response, 200, "application/octet-stream", Convert.FromBase64String((string)file["content"])); return; }
					if (verb != "GET" && lockedBy.HasValue && lockedBy != mine) throw new CrmError(409, $"The file is locked by user {lockedBy}.");
					if (sub == "lock/") file["locked_by"] = verb == "POST" ? (JToken)mine : null;
					else if (verb == "PUT")
					{
						file["content"] = Convert.ToBase64String(body);
						file["name"] = FileName(request);
						CrmState.Touch(file);
					}
					else if (verb == "DELETE") { file.Remove(); Json(response, new JObject()); return; }
				}
				var name = (string)file["name"];
				var self = $"{Url}api/v1/{database}/file/{file["id"]}/";
				Json(response, new JObject
				{
					["id"] = file["id"], ["filename"] = name, ["extension"] = Path.GetExtension(name).TrimStart('.'), ["content_type"] = System.Web.MimeMapping.GetMimeMapping(name),
					["size"] = Convert.FromBase64String((string)file["content"]).Length, ["locked_by"] = file["locked_by"],
					["last_modified"] = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds((int)file["timestamp"]),
					["_links"] = new JObject { ["self"] = new JObject { ["href"] = self }, ["contents"] = new JObject { ["href"] = self + "contents/" } },
				}, id == "" ? 201 : 200);
			}
		}

		static string FileName(HttpListenerRequest request)
		{
			var disposition = request.Headers["Content-Disposition"] ?? "";
			var m = Regex.Match(disposition, "filename\\*=UTF-8''([^;]+)");
			return m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : Regex.Match(disposition, "filename=\"?([^\";]+)").Groups[1].Value;
		}
	}
}
