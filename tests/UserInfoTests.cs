/*
 * These tests check question picking and the level text in UserInfo. Setup builds one group, G,
 * with ids 0 to 2, and a pool nested under the keys 0, 1, 2 and 3. Those keys match the stage,
 * level, semester and lesson that Setup writes into Room.
 */
using System.Collections.Generic;
using Xunit;

public class UserInfoTests {
	/// <summary>
	/// The pool holds ids 0 to questions-1.
	/// </summary>
	static UserInfo Setup(int questions) {
		Harness.Fresh();
		SystemManager sys = SystemManager.Instance;
		sys.quesions = new JSONObject("[{\"name\":\"G\",\"questions\":[{\"id\":0},{\"id\":1},{\"id\":2}]}]");
		JSONObject pool = new JSONObject(JSONObject.Type.ARRAY);
		for (int i = 0; i < questions; i++) {
			pool.Add(new JSONObject("{\"id\":" + i + "}"));
		}
		sys.allQuesions = new JSONObject("{\"0\":{\"1\":{\"2\":{}}}}");
		sys.allQuesions["0"]["1"]["2"].AddField("3", pool);
		UserInfo user = UserInfo.Instance;
		user.Room.stage = "0";
		user.Room.level = "1";
		user.Room.semester = "2";
		user.Room.lesson = "3";
		return user;
	}

	[Fact]
	public void NextQuestion_never_gives_the_same_question_twice_in_a_row_and_GetQuestion_repeats_it() {
		UserInfo user = Setup(3);
		long previous = -1;
		HashSet<long> seen = new HashSet<long>();
		// Two hundred draws from three ids check three things: no id repeats twice in a row,
		// GetQuestion returns the last draw, and all three ids turn up.
		for (int i = 0; i < 200; i++) {
			long id = user.NextQuestion()["id"].i;
			Assert.NotEqual(previous, id);
			Assert.Equal(id, user.GetQuestion()["id"].i);
			seen.Add(id);
			previous = id;
		}
		Assert.Equal(3, seen.Count);
	}

	[Fact]
	public void A_one_question_pool_gives_that_question() {
		UserInfo user = Setup(1);
		// With one question, no other id exists, so the same id comes back each time.
		Assert.Equal(0, user.NextQuestion()["id"].i);
		Assert.Equal(0, user.NextQuestion()["id"].i);
		Assert.Equal(0, user.GetQuestion()["id"].i);
	}

	[Fact]
	public void Help_mode_takes_the_first_groups_question_at_the_set_index() {
		UserInfo user = Setup(3);
		user.Room.isHelp = true;
		// In help mode the index picks from the first group's list rather than the pool.
		user.Room.questionIndex = 2;
		Assert.Equal(2, user.NextQuestion()["id"].i);
		Assert.Equal(2, user.GetQuestion()["id"].i);
		Assert.Equal("教學模式", user.GetLevelText());
	}

	[Fact]
	public void GetLevelText_gives_the_semester_mark_and_the_whole_term_form() {
		UserInfo user = Setup(3);
		// Semester 2 with lesson 3 gives 1下 L3, while semester 1 with lesson 15 gives 1上 全.
		Assert.Equal("G\n1下 L3", user.GetLevelText());
		user.Room.semester = "1";
		user.Room.lesson = "15";
		Assert.Equal("G\n1上 全", user.GetLevelText());
	}
}
