// Stand-in for the game server: a plain HTTP server on a loopback address that answers the APIs
// the game calls from one data file, serves placeholder download files, and relays websocket
// text and binary messages to every connected client. It prints one line per request and per
// message.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

public class GameServer
{
	public JObject Data;
	readonly HttpListener listener = new HttpListener();
	readonly WebSocketServer relay;
	readonly string baseUrl;

	// address is host:port; the relay listens on the next port.
	public GameServer(string address, string dataFile)
	{
		Data = JObject.Parse(File.ReadAllText(dataFile));
		baseUrl = "http://" + address + "/";
		listener.Prefixes.Add(baseUrl);
		int port = int.Parse(address.Split(':').Last());
		relay = new WebSocketServer(IPAddress.Loopback, port + 1);
		relay.AddWebSocketService<Relay>("/");
	}

	public static Action<string> Log = Console.WriteLine;

	public void Start()
	{
		listener.Start();
		relay.Start();
		listener.BeginGetContext(OnContext, null);
		Log("server on " + baseUrl + ", relay on ws://127.0.0.1:" + relay.Port + "/");
	}

	public void Stop()
	{
		listener.Close();
		relay.Stop();
	}

	void OnContext(IAsyncResult result)
	{
		HttpListenerContext context;
		try {
			context = listener.EndGetContext(result);
			listener.BeginGetContext(OnContext, null);
		} catch (Exception) {
			return;
		}
		string path = context.Request.Url.AbsolutePath.TrimStart('/');
		byte[] reply;
		lock (Data) {
			if (path.StartsWith("files/")) {
				reply = ServeFile(path.Substring(6));
				Log("GET " + path + (reply == null ? " -> 404" : ""));
			} else {
				string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
				JObject request = body.Trim() == "" ? new JObject() : JObject.Parse(body);
				string token = (context.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
				JObject answer = Answer(path, request, Data["accounts"].FirstOrDefault(a => (string)a["token"] == token && token != ""));
				Log("POST " + path + " " + request.ToString(Formatting.None) + " -> " + Shorten(answer.ToString(Formatting.None)));
				reply = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
			}
		}
		if (reply == null) {
			context.Response.StatusCode = 404;
		} else {
			context.Response.ContentType = path.StartsWith("files/") ? "application/octet-stream" : "application/json";
			context.Response.OutputStream.Write(reply, 0, reply.Length);
		}
		context.Response.Close();
	}

	static string Shorten(string text) { return text.Length > 200 ? text.Substring(0, 200) + "..." : text; }

	JObject Answer(string api, JObject request, JToken account)
	{
		JObject answer = new JObject();
		switch (api) {
			case "update":
				// Each kind of data goes only where its version is newer than the one asked with.
				foreach (string kind in new[] { "system", "word", "sound", "game_data" }) {
					int version = (int)Data["versions"][kind];
					if (version <= (int?)request["version_" + kind])
						continue;
					answer["version_" + kind] = version;
					if (kind == "system")
						answer["systems"] = new JArray(((JObject)Data["systems"]).Properties().Select(p => new JObject { { "key", p.Name }, { "value", (string)p.Value } }));
					else if (kind == "word")
						answer["words"] = Data["words"];
					else if (kind == "sound")
						answer["sounds"] = new JArray(Sounds().Select(s => new JObject { { "name", s }, { "url", baseUrl + "files/sound/" + s + ".mp3" } }));
					else
						answer["game_datas"] = new JArray(Data["game_datas"].Select(g => new JObject { { "key", g["key"] }, { "value", (string)g["url"] ?? baseUrl + "files/" + g["file"] } }));
				}
				break;
			case "account/enter":
				if (account == null)
					return Error(401, "登入資訊已失效，請重新登入");
				if (new Version((string)request["app_version"] ?? "0.0") < new Version((string)Data["min_app_version"])) {
					answer["need_upgrade"] = true;
					answer["msg"] = "請更新到最新版本 " + Data["min_app_version"];
					return answer;
				}
				answer["money"] = account["money"];
				if ((string)request["question_version"] != (string)Data["question_version"]) {
					answer["questions"] = Data["questions"];
					answer["question_version"] = Data["question_version"];
				}
				break;
			case "account/logout":
				break;
			case "news":
				answer["news"] = new JArray(Data["news"].Where(n => (int?)request["type"] != 1 || (bool)n["popup"]));
				break;
			case "rank":
				answer["ranks"] = new JArray(Data["accounts"].OrderByDescending(a => (int)a["money"]).Select(a => new JObject { { "account", a["account"] }, { "money", a["money"] } }));
				break;
			case "statistic/create":
				if (account == null)
					return Error(401, "登入資訊已失效，請重新登入");
				account["money"] = Math.Max(0, (int)account["money"] + (int)request["money"]);
				((JArray)Data["reports"]).Add(request);
				break;
			default:
				return Error(404, "unknown api " + api);
		}
		return answer;
	}

	static JObject Error(int code, string msg) { return new JObject { { "errcode", code }, { "msg", msg } }; }

	// A sound for each pinyin that the words give.
	string[] Sounds() { return ((JObject)Data["words"]).Properties().Select(p => (string)p.Value).Distinct().ToArray(); }

	// Placeholder bytes for each file the data names; anything else is not found.
	byte[] ServeFile(string name)
	{
		bool known = name.StartsWith("sound/") ? Sounds().Contains(Path.GetFileNameWithoutExtension(name))
			: Data["game_datas"].Any(g => (string)g["file"] == name);
		return known ? Encoding.UTF8.GetBytes("placeholder " + name) : null;
	}

	class Relay : WebSocketBehavior
	{
		protected override void OnMessage(MessageEventArgs e)
		{
			Log("relay " + e.Data);
			if (e.IsBinary)
				Sessions.Broadcast(e.RawData);
			else
				Sessions.Broadcast(e.Data);
		}
	}

	public static void Main(string[] args)
	{
		string address = args.Length > 0 ? args[0] : "127.0.0.1:5080";
		string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
		GameServer server = new GameServer(address, dataFile);
		server.Start();
		System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
	}
}
