using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A fresh game per test: the player's scene table, the server stand-in in-process on a free port,
// PlayerPrefs in a temp folder, frames in fixed steps.
public static class Harness {
	public static GameServer Server;
	public static List<string> Output = new List<string>();
	static int port;

	public static void Fresh(string token = "token-alice", string account = "alice") {
		string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
		if (Server == null) {
			GameServer.Log = _ => { };
			port = FreePort();
			Server = new GameServer("127.0.0.1:" + port, dataFile);
			Server.Start();
			Environment.SetEnvironmentVariable("GAME_SERVER_TAIWAN", "127.0.0.1:" + port);
		}
		Server.Data = JObject.Parse(File.ReadAllText(dataFile));
		GameServer.Log = line => { lock (ServerLog) ServerLog.Add(line); };
		Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N")));
		Restart();
		if (token != null) {
			PlayerPrefs.SetString("access_token", token);
			PlayerPrefs.SetString("account", account);
		}
	}

	public static List<string> ServerLog = new List<string>();

	// A new start of the program: the saved prefs and downloads stay.
	public static void Restart() {
		Engine.Reset();
		Output.Clear();
		lock (ServerLog) ServerLog.Clear();
		Engine.Print = line => { lock (Output) Output.Add(line); };
		foreach (string name in new[] { "isUpdated", "isFirstNewsLoad" }) {
			typeof(MainPanel).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
		}
		ScenePlayer.RegisterScenes();
		// Answers that an earlier test left on their way to the main thread are dropped.
		((List<UnityEngine.Events.UnityAction>)typeof(Loom).GetField("actions", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
	}

	static int FreePort() {
		for (int p = 20000 + new System.Random().Next(20000); ; p += 2) {
			try {
				TcpListener a = new TcpListener(IPAddress.Loopback, p), b = new TcpListener(IPAddress.Loopback, p + 1);
				a.Start(); b.Start(); a.Stop(); b.Stop();
				return p;
			} catch (SocketException) { }
		}
	}

	// Runs player commands; a wait runs that many seconds of frames.
	public static void Run(params string[] lines) {
		foreach (string line in lines) {
			Frames(ScenePlayer.Execute(line));
		}
	}

	public static void Frames(float seconds) {
		for (int n = (int)Math.Round(seconds / 0.05f); n > 0; n--) {
			Engine.Step(0.05f);
		}
	}

	// Steps frames (letting other threads answer) until the condition holds.
	public static void Until(Func<bool> condition, float maxSeconds = 15) {
		DateTime end = DateTime.Now.AddSeconds(maxSeconds);
		while (!condition()) {
			Assert.True(DateTime.Now < end, "timed out");
			Engine.Step(0.05f);
			Thread.Sleep(2);
		}
	}

	public static GameObject Find(string path) {
		return ScenePlayer.Resolve(path);
	}

	public static string Text(string path) {
		return Find(path).GetComponent<UnityEngine.UI.Text>().text;
	}

	public static string Click(string path) {
		string result = ScenePlayer.Click(path);
		Assert.StartsWith("clicked", result);
		Engine.Step(0.05f);
		return result;
	}

	public static int Count(string root) {
		return Engine.Roots.Count(r => r.name == root);
	}

	// Starts scene Main and answers the popup news and the greeting.
	public static void StartHome() {
		SceneManager.LoadScene("Main");
		Until(() => Count("MessagePanel") == 2);
		Click("MessagePanel/Button_OK");
		Click("MessagePanel/Button_OK");
	}
}
