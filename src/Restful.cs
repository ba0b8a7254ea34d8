using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public delegate void RestfulHandler(JSONObject json);

/// <summary>
/// POSTs JSON to the game server at Define.URL + api. The reply's JSON goes to the handler on the
/// main thread; a request that fails answers with errcode 1 and the error as msg.
/// </summary>
public class Restful : Singleton<Restful> {
	public string Authorization = "";
	public string AcceptLanguage = "zh-TW";
	public float Timeout = 20f;

	public void RequestAsync(string api, JSONObject data, RestfulHandler handler = null) {
		string url = Define.URL + api;
		byte[] body = Encoding.UTF8.GetBytes(data == null ? "{}" : data.Print());
		string authorization = Authorization;
		string acceptLanguage = AcceptLanguage;
		int timeoutMS = (int)(Timeout * 1000);
		new Thread(() => {
			JSONObject json;
			try {
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = "POST";
				request.ContentType = "application/json";
				request.Accept = "application/json";
				request.Timeout = timeoutMS;
				request.Proxy = null;
				request.Headers["Authorization"] = authorization;
				request.Headers["Accept-Language"] = acceptLanguage;
				using (Stream stream = request.GetRequestStream()) {
					stream.Write(body, 0, body.Length);
				}
				using (WebResponse response = request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
					json = new JSONObject(reader.ReadToEnd());
				}
			} catch (Exception e) {
				json = new JSONObject(JSONObject.Type.OBJECT);
				json.AddField("errcode", 1);
				json.AddField("msg", e.Message);
			}
			if (handler != null) {
				Loom.QueueOnMainThread(() => handler(json));
			}
		}) { IsBackground = true }.Start();
	}
}

// Game_Bee and Game_Help_Bee name this namespace; nothing in it is used.
namespace Network { }
