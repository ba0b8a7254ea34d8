/*
 * End-to-end game tests that drive the program only through Harness: they click UI paths, step
 * fixed 0.05-second frames, and wait on conditions. They then check shown texts, the player's
 * money and the reports the in-process server received. StartRabbit and PlayRabbitRound walk the
 * chooser and play one Rabbit round with a fixed tap pattern, which other tests reuse before
 * checking the Bee challenge or the result panel. A few tests use reflection to read private lists
 * or call Game methods directly, which tests game rules apart from the clicks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class GameTests {
	// Home, then the chooser to group 1, grade 1, upper term, lesson 1, at the given speed.
	static void StartRabbit(int speed) {
		Harness.StartHome();
		// Harness.Frames rounds 1.1 / 0.05 to 22 steps after each click, so each panel's
		// transition runs before the next path is resolved.
		foreach (string path in new[] { "Canvas/Panel_Home/Button_Play", "Canvas/levelPanels_0/Panel/groupPrefab(Clone)", "Canvas/levelPanels_1/Panel/Button_1",
			"Canvas/levelPanels_2/Panel/Button_1", "Canvas/levelPanels_3/Panel/Button_1", "Canvas/speedPanel/Button_Play_" + speed }) {
			Harness.Click(path);
			Harness.Frames(1.1f);
		}
		// Until keeps stepping frames, up to 15 seconds of real time, until the Game_Rabbit root
		// exists.
		Harness.Until(() => Harness.Find("Game_Rabbit") != null);
	}

	// Waits for the next rabbit: the shown slot whose character's sound has just played.
	static int NextRabbit(out string text) {
		// Only sounds printed after this count are matched, so a sound from an earlier question
		// cannot pick a slot.
		int sounds = Harness.Output.Count, slot = -1;
		Harness.Until(() => {
			// The lambda writes the captured slot, so when it returns true the outer slot keeps
			// the matching index that the lines after Until read.
			for (slot = 0; slot < 6; slot++) {
				string shown = Harness.Text("Game_Rabbit/answerTexts_" + slot + "/answerTexts_" + slot);
				if (Harness.Find("Game_Rabbit/answerImages_" + slot).activeSelf && shown != ""
					&& Harness.Output.Skip(sounds).Contains("sound: " + SystemManager.Instance.charDict[shown].pinyin)) {
					return true;
				}
			}
			return false;
		});
		text = Harness.Text("Game_Rabbit/answerTexts_" + slot + "/answerTexts_" + slot);
		return slot;
	}

	// Plays a Rabbit round: taps the right characters but leaves the first one alone, and taps
	// the first wrong one.
	static void PlayRabbitRound() {
		bool leftOne = false, tappedWrong = false;
		string[] right = { "河", "湖", "海", "洗", "池", "江" };
		for (int q = 0; q < 10; q++) {
			string text;
			int slot = NextRabbit(out text);
			bool isRight = right.Contains(text);
			// Since && binds tighter than ||, this taps a right character only after one right
			// character has been seen, which skips the first one, or taps a wrong character while
			// none has been tapped yet.
			if (isRight && leftOne || !isRight && !tappedWrong) {
				int money = UserInfo.Instance.money;
				Harness.Click("Game_Rabbit/answerImages_" + slot);
				Assert.Equal(isRight ? "+40" : "-40", Harness.Text(isRight ? "Game_Rabbit/rabbitRightMoney/rabbitRightMoney" : "Game_Rabbit/rabbitWrongMoney/rabbitWrongMoney"));
				Assert.Equal(money + (isRight ? 40 : -40), UserInfo.Instance.money);
				// ScenePlayer.Click is called directly because Harness.Click would assert that the
				// click succeeds, and a second tap on the same rabbit must be refused.
				Assert.StartsWith("refused", ScenePlayer.Click("Game_Rabbit/answerImages_" + slot));
				tappedWrong |= !isRight;
			}
			// Set after the tap check, so the first right character is passed over and every later
			// right character is tapped.
			leftOne |= isRight;
			Harness.Frames(0.5f);
		}
		// The round ends with the game_over sound, and the four seconds of frames let the result
		// panel appear.
		Harness.Until(() => Harness.Output.Contains("sound: game_over"));
		Harness.Frames(4);
	}

	[Fact]
	public void A_Rabbit_round_scores_taps_shows_the_result_reports_and_exits_home() {
		Harness.Fresh();
		StartRabbit(3);
		Assert.Equal("部首入門\n1上 L1", Harness.Text("Canvas_Game/Panel/levelText/levelText"));
		PlayRabbitRound();
		string result = "Canvas_Game/Panel/Panel_Result/";
		// With six right characters, the first left alone and one wrong tap, the panels hold 5
		// right, 1 wrong and 1 other entry, and the money is 5 × 40 − 40 = 160.
		Assert.Equal("氵", Harness.Text(result + "Panel_Radical/Text_Radical"));
		Assert.Equal(5, Harness.Find(result + "Panel_Right").transform.childCount);
		Assert.Equal(1, Harness.Find(result + "Panel_Wrong").transform.childCount);
		Assert.Equal(1, Harness.Find(result + "Panel_Other").transform.childCount);
		Assert.Equal("160", Harness.Text(result + "Text_Money"));
		Harness.Click(result + "Panel_Right/resultButtonPrefabs_0(Clone)");
		// The result button opens the word for one of the tapped characters; the single-character
		// word is padded with spaces.
		Assert.Matches("^(河   |湖邊|大海|洗手|水池|江水)$", Harness.Text(result + "Panel_Word/Text_Word"));
		Assert.True(Harness.Find(result + "Panel/Button_Bonus").activeSelf);
		// Reports reach the server asynchronously, so the test waits for the first one before
		// reading it.
		Harness.Until(() => Harness.Server.Data["reports"].Any());
		JToken report = Harness.Server.Data["reports"][0];
		Assert.Equal("Rabbit", (string)report["game_code"]);
		Assert.Equal("部首入門 1 1 1 160", report["stage"] + " " + report["level"] + " " + report["semester"] + " " + report["lesson"] + " " + report["money"]);
		Assert.Equal(10, report["history"].Count());
		// The server's stored balance includes the round's 160, and the home screen later shows it
		// with a thousands separator.
		Assert.Equal(1360, (int)Harness.Server.Data["accounts"][0]["money"]);

		Harness.Click(result + "Button_Exit");
		Harness.Until(() => Harness.Find("Canvas/Panel_Home") != null);
		Harness.Frames(0.2f);
		Assert.Equal("1,360", Harness.Text("Canvas/Panel_Home/Text_Money"));
	}

	[Fact]
	public void The_Bee_challenge_counts_down_scores_pays_the_bonus_and_leads_to_the_next_Rabbit() {
		Harness.Fresh();
		StartRabbit(3);
		PlayRabbitRound();
		Harness.Click("Canvas_Game/Panel/Panel_Result/Panel/Button_Bonus");
		Harness.Until(() => Harness.Find("Game_Bee") != null);
		Harness.Frames(1.1f);
		// After 1.1 seconds of frames the timer shows 00:29.
		Assert.Equal("00:29", Harness.Text("Canvas_Game/Panel/timerText/timerText"));
		// Whole seconds in the background come off; the timer shows the second before each tick's
		// decrement, so it now reads 29 - 1 - 5.
		Harness.Run("pause", "wait 5.2", "resume");
		Assert.Equal("00:23", Harness.Text("Canvas_Game/Panel/timerText/timerText"));

		CharInfo bonus = Game_Bee.charInfo;
		// Each bonus word with the bonus character removed gives the text that a matching flower
		// shows.
		List<string> parts = bonus.bonusJSON[0].list.Select(w => w.str.Replace(bonus.text, "")).ToList();
		int money = UserInfo.Instance.money;
		for (int i = 0; i < 8; i++) {
			GameObject flower = Harness.Find("Game_Bee/answerAnims_" + i);
			// Only visible flowers whose text completes a bonus word are tapped, each followed by
			// 0.6 seconds of frames.
			if (flower.activeSelf && parts.Contains(Harness.Text("Game_Bee/answerAnims_" + i + "/answerAnims_" + i + "/Text"))) {
				Harness.Click("Game_Bee/answerAnims_" + i);
				Harness.Frames(0.6f);
			}
		}
		// Each found word adds 60 coins at once.
		Assert.Equal(money + 60 * parts.Count, UserInfo.Instance.money);
		Harness.Until(() => Harness.Output.Contains("sound: game_over"));
		Harness.Frames(6);
		string result = "Canvas_Game/Panel/Panel_Result_Bee/";
		// The honey shows each found word; 河水 has its readings split over two fonts.
		IEnumerable<string> honey = Enumerable.Range(1, parts.Count).Select(i => Harness.Text(result + "Panel_Honey/Panel_" + i + "/Panel/Text"));
		Assert.Equal(bonus.bonusJSON[0].list.Select(w => w.str == "河水" ? "河\t" : w.str).OrderBy(w => w), honey.OrderBy(w => w));
		Assert.True(Harness.Find(result + "Text_BonusTitle/Text_Bonus").activeSelf);
		// Finding every word pays 80 more on the result panel, and the Bee report's money counts
		// both parts.
		Assert.Equal(money + 60 * parts.Count + 80, UserInfo.Instance.money);
		Harness.Until(() => Harness.Server.Data["reports"].Count() == 2);
		Assert.Equal("Bee", (string)Harness.Server.Data["reports"][1]["game_code"]);
		Assert.Equal(60 * parts.Count + 80, (int)Harness.Server.Data["reports"][1]["money"]);

		Harness.Click(result + "Panel/Button_Next");
		Harness.Until(() => Harness.Find("Game_Rabbit") != null);
	}

	[Fact]
	public void The_tutorials_step_through_their_panels_and_the_help_round_leaves_the_balance() {
		Harness.Fresh();
		Harness.StartHome();
		Harness.Click("Canvas/Panel_Home/Button_Help");
		Harness.Until(() => Harness.Find("Game_Help_Rabbit") != null);
		// preloaded is a private instance field of AudioManager, read by reflection so the test
		// can check that each question's sound was loaded under its pinyin.
		Dictionary<string, AudioClip> preloaded = (Dictionary<string, AudioClip>)typeof(AudioManager).GetField("preloaded", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AudioManager.Instance);
		Assert.All((List<CharInfo>)typeof(Game_Help_Rabbit).GetField("questionList", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Harness.Find("Game_Help_Rabbit").GetComponent<Game_Help_Rabbit>()), c => Assert.Equal(c.pinyin, preloaded[c.pinyin].name));
		for (int panel = 0; panel < 5; panel++) {
			// Each of the five help panels must be active and its next button interactable before
			// the click goes through.
			Harness.Until(() => Harness.Find("Game_Help_Rabbit/helpPanels_" + panel).activeSelf && Harness.Find("Game_Help_Rabbit/nextButton/nextButton").GetComponent<Button>().interactable);
			Harness.Click("Game_Help_Rabbit/nextButton/nextButton");
		}
		// In help mode the result panel's bonus button leads to the Bee tutorial and says so.
		Assert.Equal("挑戰題說明", Harness.Text("Canvas_Game/Panel/Panel_Result/Panel/Button_Bonus/Text"));
		Harness.Click("Canvas_Game/Panel/Panel_Result/Panel/Button_Bonus");
		Harness.Until(() => Harness.Find("Game_Help_Bee") != null);
		for (int panel = 0; panel < 5; panel++) {
			Harness.Until(() => Harness.Find("Game_Help_Bee/helpPanels_" + panel).activeSelf && Harness.Find("Game_Help_Bee/nextButton/nextButton").GetComponent<Button>().interactable);
			Harness.Click("Game_Help_Bee/nextButton/nextButton");
		}
		Harness.Frames(4);
		Harness.Click("Canvas_Game/Panel/Panel_Result_Bee/Panel/Button_Help");
		Harness.Until(() => Harness.Find("Game_Bee") != null);
		Harness.Frames(1);
		int money = UserInfo.Instance.money;
		// The first visible of the eight flowers is tapped, whether or not it is right.
		int shown = Enumerable.Range(0, 8).First(i => Harness.Find("Game_Bee/answerAnims_" + i).activeSelf);
		Harness.Click("Game_Bee/answerAnims_" + shown);
		// The help round records ±60 in totalMoney but leaves the balance unchanged.
		Assert.Equal(60, System.Math.Abs(Game.self.totalMoney));
		Assert.Equal(money, UserInfo.Instance.money);
	}

	[Fact]
	public void Game_rules_first_reaction_money_floor_help_balance_and_the_history_entry() {
		Harness.Fresh();
		StartRabbit(3);
		Game game = Game.self;
		// The round's own countdown is stopped first so that only the countdowns started here
		// tick.
		game.StopCountDown();
		// A second start while the countdown runs replaces it: still one tick a second.
		game.StartCountDown(10);
		game.StartCountDown(10);
		Harness.Frames(2.5f);
		// After 2.5 seconds (50 frames) a 10-second countdown shows 00:08.
		Assert.Equal("00:08", Harness.Text("Canvas_Game/Panel/timerText/timerText"));
		game.StopCountDown();
		// The first reaction counts: once Wrong is recorded, Right returns false and does not
		// raise rightCount.
		Assert.True(game.Wrong(false));
		Assert.False(game.Right(false));
		Assert.Equal(0, game.rightCount);
		Assert.Equal(1, game.wrongCount);

		UserInfo.Instance.money = 5;
		game.totalMoney = 0;
		// A balance of 5 minus 20 stops at 0, and totalMoney records only the 5 actually taken.
		game.AdjustMoney(-20);
		Assert.Equal(0, UserInfo.Instance.money);
		Assert.Equal(-5, game.totalMoney);
		UserInfo.Instance.Room.isHelp = true;
		// In help mode the balance stays as it is, while totalMoney still moves from −5 to 25.
		game.AdjustMoney(30);
		Assert.Equal(0, UserInfo.Instance.money);
		Assert.Equal(25, game.totalMoney);
		UserInfo.Instance.Room.isHelp = false;

		// answerJSONs is private and read by reflection to follow the history entries.
		JSONObject history = (JSONObject)typeof(Game).GetField("answerJSONs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game);
		int before = history.Count;
		game.Next();
		Assert.Equal(before + 1, history.Count);
		// A second Next() right after the first adds no entry, while Next(true) adds one.
		game.Next();
		Assert.Equal(before + 1, history.Count);
		game.Next(true);
		Assert.Equal(before + 2, history.Count);
		JSONObject entry = history[before];
		// The first new entry holds its own position as index, success true and zero time and
		// count, since no taps were made.
		Assert.Equal(before, entry["index"].i);
		Assert.True(entry["success"].b);
		Assert.Equal(0, entry["average_ms"].i);
		Assert.Equal(0, entry["count"].i);

		// A help round without bonus characters offers no challenge that would pick from none.
		UserInfo.Instance.Room.gameCode = "Help_Rabbit";
		game.bonusCharList.Clear();
		game.GameOver();
		Harness.Frames(5);
		// With the bonus list emptied, clicking the challenge button must not produce an exception
		// in the click result.
		Assert.DoesNotContain("exception", ScenePlayer.Click("Canvas_Game/Panel/Panel_Result/Panel/Button_Bonus"));
	}

	[Fact]
	public void Bee_timeout_fires_once_and_puts_the_unpicked_words_into_the_wrong_list() {
		Harness.Fresh();
		// A 3-second challenge, so six seconds of frames let the timeout run.
		Harness.Server.Data["systems"]["bonus_seconds"] = "3";
		StartRabbit(3);
		// Two bonus words in the first list and one in the second, so both words of the first list
		// go unpicked.
		Game_Bee.charInfo = new CharInfo { text = "河", bonusJSON = new JSONObject("[[\"河水\",\"河邊\"],[\"木\"]]") };
		UserInfo.Instance.Room.gameCode = "Bee";
		Singleton<Utils>.Instance.FadeScene("Game", null);
		Harness.Until(() => Harness.Find("Game_Bee") != null);
		// A game component that the engine constructs apart from the scene, as a prefab load does.
		new Game_Rabbit();
		Harness.Frames(6);
		// The words are sorted with 河水 first so that the assertion does not depend on the order of
		// the wrong list.
		Assert.Equal(new[] { "河水", "河邊" }, Game.self.wrongCharList.Select(c => c.word).OrderByDescending(w => w == "河水").ToArray());
		// Exactly one game_over line shows that the timeout ended the round only once.
		Assert.Single(Harness.Output, l => l == "sound: game_over");
		Assert.Equal("00:00", Harness.Text("Canvas_Game/Panel/timerText/timerText"));
	}

	[Fact]
	public void Rabbit_never_draws_the_same_character_twice_in_a_row() {
		Harness.Fresh();
		// Nine right characters per question list raise the chance of neighbours with the same
		// text, which the draw must still avoid.
		Harness.Server.Data["systems"]["question_right"] = "9";
		StartRabbit(3);
		FieldInfo field = typeof(Game_Rabbit).GetField("questionList", BindingFlags.Instance | BindingFlags.NonPublic);
		for (int round = 0; round < 30; round++) {
			Game_Rabbit rabbit = new GameObject("Game_Rabbit").AddComponent<Game_Rabbit>();
			// One frame lets the new Game_Rabbit build its list of ten questions.
			Engine.Step(0.05f);
			List<CharInfo> list = (List<CharInfo>)field.GetValue(rabbit);
			Assert.Equal(10, list.Count);
			for (int i = 1; i < list.Count; i++) {
				Assert.NotEqual(list[i - 1].text, list[i].text);
			}
			// Each test game is destroyed so that the next round starts without it.
			Object.Destroy(rabbit.gameObject);
		}
		// One right character six times in ten: no order avoids a repeat, and the draw still ends.
		SystemManager.Instance.SetValue("question_right", "6");
		// Removing five of the right entries leaves 河 as the only right character, to be drawn six
		// times.
		UserInfo.Instance.GetQuestion()["right"].list.RemoveRange(1, 5);
		Game_Rabbit one = new GameObject("Game_Rabbit").AddComponent<Game_Rabbit>();
		// The draw runs on a task with a 5-second wait, so an endless retry fails the test instead
		// of hanging it.
		Assert.True(System.Threading.Tasks.Task.Run(() => Engine.Step(0.05f)).Wait(5000));
		Assert.Equal(6, ((List<CharInfo>)field.GetValue(one)).Count(c => c.text == "河"));
	}
}
