/*
 * These tests load the Main scene through Harness against a test game server and check what
 * start-up shows, stores and requests. They cover the first download, the cached second start,
 * question caching by version, a failed sound download, and the error paths that end in Launch or
 * a quit. Each case starts with Harness.Fresh. Harness.Restart followed by StartHome stands for a
 * later start. Edits to Harness.Server.Data change what the server answers next.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class StartupTests {
	[Fact]
	public void First_start_downloads_enters_and_greets_and_a_second_start_downloads_nothing() {
		Harness.Fresh();
		SceneManager.LoadScene("Main");
		// Seeing the sound-download text on the loading panel shows the download step ran before
		// any message appeared.
		Harness.Until(() => Harness.Find("LoadingPanel/Text") != null && Harness.Text("LoadingPanel/Text").StartsWith("下載資料中(sound)..."));
		// Two panels are expected, and the second is addressed as MessagePanel#2 in the next
		// check.
		Harness.Until(() => Harness.Count("MessagePanel") == 2);
		Assert.Equal("歡迎來到漢字學習!\n每天練習一課。", Harness.Text("MessagePanel/Text"));
		Assert.Equal("alice 你好，歡迎回來!", Harness.Text("MessagePanel#2/Text"));
		Assert.Equal("ID: alice", Harness.Text("Canvas/Panel_Home/Text_Account"));
		Assert.Equal("1,200", Harness.Text("Canvas/Panel_Home/Text_Money"));
		Assert.True(File.Exists(Define.SOUND_PATH + "he2shui3.mp3"));
		Assert.True(File.Exists(Define.DOWNLOAD_PATH + "radical_nv.png"));
		Assert.Equal("he2shui3", SystemManager.Instance.wordDict["河水"].pinyin);

		Harness.Restart();
		Harness.StartHome();
		// On the second start, the update request carries version 1 for all four kinds and the
		// answer is an empty object. With no GET in the log, nothing is fetched again.
		Assert.Contains(Harness.ServerLog, l => l.StartsWith("POST update {\"version_system\":1,\"version_word\":1,\"version_sound\":1,\"version_game_data\":1} -> {}"));
		Assert.DoesNotContain(Harness.ServerLog, l => l.StartsWith("GET"));
		Assert.Equal("ID: alice", Harness.Text("Canvas/Panel_Home/Text_Account"));
	}

	[Fact]
	public void Questions_are_cached_while_their_version_matches_and_replaced_when_it_differs() {
		Harness.Fresh();
		Harness.StartHome();
		Harness.Restart();
		// The name changes while question_version stays the same, so the old cached name is still
		// expected.
		Harness.Server.Data["questions"][0]["name"] = "改名";
		Harness.StartHome();
		Assert.Equal("部首入門", SystemManager.Instance.quesions[0]["name"].str);

		Harness.Restart();
		// Only a different question_version makes the renamed set load, and the new version is
		// then saved.
		Harness.Server.Data["question_version"] = "2";
		Harness.StartHome();
		Assert.Equal("改名", SystemManager.Instance.quesions[0]["name"].str);
		Assert.Equal("2", PlayerPrefs.GetString("pp_question_version"));
	}

	[Fact]
	public void A_failed_sound_download_keeps_the_old_sound_version() {
		Harness.Fresh();
		Harness.StartHome();
		Harness.Restart();
		Harness.Server.Data["versions"]["sound"] = 2;
		Harness.Server.Data["words"]["山"] = "shan1";
		// The file goes away between the update answer and its download.
		GameServer.Log = line => { if (line.StartsWith("POST update")) ((JObject)Harness.Server.Data["words"]).Remove("山"); };
		SceneManager.LoadScene("Main");
		Harness.Until(() => Harness.Count("MessagePanel") == 3);
		Assert.Equal("下載資料失敗，請稍後在試。", Harness.Text("MessagePanel#3/Text"));
		// The sound version and the stored sound list keep their old state after the failure.
		Assert.Equal(1, PlayerPrefs.GetInt("pp_version_sound"));
		Assert.DoesNotContain("shan1", PlayerPrefs.GetString("pp_sound"));
	}

	[Fact]
	public void Start_up_errors_lead_to_Launch_or_quit() {
		// A token the server doesn't know: the session is cleared, then Launch.
		Harness.Fresh("nope", "zed");
		SceneManager.LoadScene("Main");
		Harness.Until(() => Harness.Count("MessagePanel") == 1);
		Assert.Equal("", PlayerPrefs.GetString("access_token"));
		Assert.Equal("", UserInfo.Instance.Account);
		Harness.Click("MessagePanel/Button_OK");
		// Waiting a few frames gives the scene change time to reach Output.
		Harness.Frames(0.1f);
		Assert.Equal("scene: Launch", Harness.Output.Last());

		// No saved session: Launch.
		Harness.Fresh(null);
		SceneManager.LoadScene("Main");
		Harness.Until(() => Harness.Output.Contains("scene: Launch"));

		// need_upgrade: a message, then quit.
		Harness.Fresh();
		Harness.Server.Data["min_app_version"] = "9.0";
		SceneManager.LoadScene("Main");
		Harness.Until(() => Harness.Count("MessagePanel") == 1);
		Assert.Equal("請更新到最新版本 9.0", Harness.Text("MessagePanel/Text"));
		Harness.Click("MessagePanel/Button_OK");
		Assert.True(Engine.QuitRequested);

		// The server is not running: a message, then quit.
		Harness.Fresh();
		string address = Environment.GetEnvironmentVariable("GAME_SERVER_TAIWAN");
		// The address is restored in finally, so a timeout here leaves later tests with the normal
		// server.
		Environment.SetEnvironmentVariable("GAME_SERVER_TAIWAN", "127.0.0.1:1");
		try {
			SceneManager.LoadScene("Main");
			Harness.Until(() => Harness.Count("MessagePanel") == 1);
		} finally {
			Environment.SetEnvironmentVariable("GAME_SERVER_TAIWAN", address);
		}
		Harness.Click("MessagePanel/Button_OK");
		Assert.True(Engine.QuitRequested);
	}
}
