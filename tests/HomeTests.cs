/*
 * Tests of the home screen and its menus, driven through Harness clicks, back-key commands and
 * frame steps. Each test starts from Harness.Fresh and usually StartHome, which answers the
 * start-up messages, then follows one flow: menu items, quitting, the level chooser, the rank
 * panel or the back stack. Checks read shown texts, button interactability, PlayerPrefs, printed
 * output lines and the server log.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

public class HomeTests {
	/// <summary>
	/// Reads whether the Button at the path accepts clicks, which shows what the question tree
	/// enabled.
	/// </summary>
	static bool Interactable(string path) {
		return Harness.Find(path).GetComponent<Button>().interactable;
	}

	[Fact]
	public void Menu_news_about_link_music_and_logout() {
		Harness.Fresh();
		Harness.StartHome();
		Harness.Click("Canvas/Panel_Home/Button_Menu");
		Assert.Equal("版本資訊: 1.0.0", Harness.Text("Canvas/Panel_Menu/Text_Version"));
		Harness.Click("Canvas/Panel_Menu/Button_News");
		// The news items arrive from the server, so the test waits for the later newsPrefab clone
		// named by the #2 suffix.
		Harness.Until(() => Harness.Find("Canvas/menuSubPanel/Scroll View/Viewport/Content/newsPrefab(Clone)#2") != null);
		Assert.Equal("新課程上線: 部首進階。", Harness.Text("Canvas/menuSubPanel/Scroll View/Viewport/Content/newsPrefab(Clone)#2/Text_Content"));
		Assert.Matches(@"^2025-12-1[67]$", Harness.Text("Canvas/menuSubPanel/Scroll View/Viewport/Content/newsPrefab(Clone)#2/Text_Date"));
		Harness.Run("back", "wait 1.1");
		Harness.Click("Canvas/Panel_Menu/Button_About");
		Assert.Equal("漢字學習遊戲\n兔子與蜜蜂陪你認識部首。", Harness.Text("Canvas/menuSubPanel/Scroll View/Viewport/Content/aboutPrefab(Clone)"));
		// Exactly one child under Content shows that opening About replaced the news items.
		Assert.Single(Harness.Find("Canvas/menuSubPanel/Scroll View/Viewport/Content").transform.Cast<Transform>());
		Harness.Click("Canvas/menuSubPanel/Button_Back");
		Harness.Click("Canvas/Panel_Menu/Button_Link");
		// The link button opens its address through the engine, which prints it to the output.
		Assert.Contains("open url: http://portal.example/brain/index.html", Harness.Output);
		Harness.Click("Canvas/Panel_Menu/Button_Music");
		Assert.Equal("OFF", Harness.Text("Canvas/Panel_Menu/Button_Music/Text_Enable"));

		// Restart keeps the saved prefs, so the music setting is still OFF and no music starts.
		Harness.Restart();
		Harness.StartHome();
		Assert.Equal("OFF", Harness.Text("Canvas/Panel_Menu/Button_Music/Text_Enable"));
		Assert.DoesNotContain(Harness.Output, l => l.StartsWith("music:"));
		Harness.Click("Canvas/Panel_Home/Button_Menu");
		Harness.Click("Canvas/Panel_Menu/Button_Logout");
		// Cancelling the logout question leaves the saved token in place.
		Harness.Click("MessagePanel/Button_Cancel");
		Assert.Equal("token-alice", PlayerPrefs.GetString("access_token"));
		Harness.Click("Canvas/Panel_Menu/Button_Logout");
		Assert.Equal("確定要登出?", Harness.Text("MessagePanel/Text"));
		Harness.Click("MessagePanel/Button_OK");
		// Confirming clears the token, then loads the Launch scene and sends a logout request to
		// the server.
		Assert.Equal("", PlayerPrefs.GetString("access_token"));
		Harness.Until(() => Harness.Output.Contains("scene: Launch"));
		Assert.Contains(Harness.ServerLog, l => l.StartsWith("POST account/logout"));
	}

	[Fact]
	public void The_home_back_button_and_the_back_key_ask_and_OK_quits() {
		Harness.Fresh();
		Harness.StartHome();
		Harness.Click("Canvas/Panel_Home/Button_Back");
		Assert.Equal("離開遊戲?", Harness.Text("MessagePanel/Text"));
		Harness.Click("MessagePanel/Button_Cancel");
		// The back command stands for the device back key and opens the same quit question as the
		// button.
		Harness.Run("back", "wait 0.1");
		Assert.Equal("離開遊戲?", Harness.Text("MessagePanel/Text"));
		Harness.Click("MessagePanel/Button_OK");
		// OK on the quit question asks the engine to quit.
		Assert.True(Engine.QuitRequested);
	}

	[Fact]
	public void The_chooser_enables_what_the_question_tree_holds_and_back_walks_back() {
		Harness.Fresh();
		Harness.StartHome();
		Harness.Click("Canvas/Panel_Home/Button_Play");
		Harness.Click("Canvas/levelPanels_0/Panel/groupPrefab(Clone)");
		Assert.Equal("部首入門", Harness.Text("Canvas/levelPanels_1/Text_Level"));
		// Only buttons for grades, terms and lessons that the question tree holds are
		// interactable.
		Assert.True(Interactable("Canvas/levelPanels_1/Panel/Button_2"));
		Assert.False(Interactable("Canvas/levelPanels_1/Panel/Button_3"));
		Harness.Click("Canvas/levelPanels_1/Panel/Button_2");
		Assert.True(Interactable("Canvas/levelPanels_2/Panel/Button_1"));
		Assert.False(Interactable("Canvas/levelPanels_2/Panel/Button_2"));
		Harness.Click("Canvas/levelPanels_2/Panel/Button_1");
		Assert.True(Interactable("Canvas/levelPanels_3/Panel/Button_1"));
		Assert.False(Interactable("Canvas/levelPanels_3/Panel/Button_2"));
		// Button_15 chooses all lessons, which the speed panel shows as 全.
		Harness.Click("Canvas/levelPanels_3/Panel/Button_15");
		Assert.Equal("部首入門/2年級/上學期/全", Harness.Text("Canvas/speedPanel/Text_Level"));
		Harness.Frames(1.1f);

		// Each back closes the top chooser panel and shows the one before it.
		Harness.Run("back", "wait 1.1");
		Assert.False(Harness.Find("Canvas/speedPanel").activeSelf);
		Assert.True(Harness.Find("Canvas/levelPanels_3").activeSelf);
		Harness.Run("back", "wait 1.1", "back", "wait 1.1");
		Assert.True(Harness.Find("Canvas/levelPanels_1").activeSelf);
		// The cancel button on the grade panel goes back like the back key.
		Harness.Click("Canvas/levelPanels_1/Button_Cancel");
		Harness.Frames(1.1f);
		Assert.True(Harness.Find("Canvas/levelPanels_0").activeSelf);
		Harness.Run("back", "wait 1.1");
		Assert.False(Harness.Find("Canvas/levelPanels_0").activeSelf);
		// With the chooser closed, back reaches home and asks whether to quit.
		Harness.Run("back", "wait 0.1");
		Assert.Equal("離開遊戲?", Harness.Text("MessagePanel/Text"));
	}

	[Fact]
	public void Rank_shows_the_order_and_the_praise_and_closes_back_to_home() {
		Harness.Fresh("token-bob", "bob");
		// The first account is alice, so she tops the rank with 9,000 coins.
		Harness.Server.Data["accounts"][0]["money"] = 9000;
		Harness.StartHome();
		Harness.Click("Canvas/Panel_Home/Button_Rank");
		Harness.Until(() => Harness.Find("Rank/Panel/Panel/Text_2") != null);
		Assert.Equal("alice", Harness.Text("Rank/Panel/Panel/Text_1"));
		Assert.Equal("9,000", Harness.Text("Rank/Panel/Panel/Text_1/Text"));
		Assert.Equal("bob", Harness.Text("Rank/Panel/Panel/Text_2"));
		// This praise shows when the player's own coins place them among the rows shown.
		Assert.Equal("真厲害~ 你是大富翁~", Harness.Text("Rank/Panel/Text_Mine"));
		Assert.Equal("5,600", Harness.Text("Rank/Text_Money"));
		Harness.Run("back", "wait 1.2");
		Assert.Null(Harness.Find("Rank"));
		Harness.Click("Canvas/Panel_Home/Button_Menu");

		// With fewer coins than the last row shown, the gap is given.
		UserInfo.Instance.money = 1000;
		Harness.Click("Canvas/Panel_Home/Button_Rank");
		Harness.Until(() => Harness.Find("Rank/Panel/Panel/Text_2") != null);
		// With 1,000 coins against the 5,600 of the last row shown, the gap is 5,600 − 1,000 =
		// 4,600.
		Assert.Equal("還差4600進前十名\n請繼續努力喔", Harness.Text("Rank/Panel/Text_Mine"));
		Harness.Click("Rank/Button_Back");
		Harness.Frames(1.2f);
		Assert.Null(Harness.Find("Rank"));
	}

	[Fact]
	public void The_back_stack_pops_one_Created_entry_runs_the_begin_action_when_empty_and_starts_fresh_after_FadeScene() {
		Harness.Fresh();
		ActionManager actions = ActionManager.Instance;
		int begin = 0, created = 0;
		actions.SetBegin(() => begin++);
		// Create gives an action that the back stack recognises, which is then pushed twice.
		UnityAction action = actions.Create(() => created++);
		actions.Push(action);
		actions.Push(action);
		// Each back pops one pushed action and runs it, so two backs run it twice.
		Harness.Run("back", "wait 0.1");
		Assert.Equal(1, created);
		Harness.Run("back", "wait 0.1");
		Assert.Equal(2, created);
		// On an empty stack, back runs the begin action instead.
		Harness.Run("back", "wait 0.1");
		Assert.Equal(2, created);
		Assert.Equal(1, begin);

		actions.Push(action);
		Utils utils = Singleton<Utils>.Instance;
		// FadeScene clears the stack, so the action pushed before it never runs again and begin
		// does not run either.
		utils.FadeScene("Launch", null);
		Harness.Run("back", "wait 0.1");
		Assert.Equal(2, created);
		Assert.Equal(1, begin);
		Assert.Contains("scene: Launch", Harness.Output);
	}
}
