/*
 * Holds the signed-in player's tokens and account, the current room and the volume settings, and
 * picks quiz questions for that room. Awake copies the stored tokens and account from PlayerPrefs
 * into memory and sets the Restful bearer header from the access token. The Local properties write
 * straight to PlayerPrefs, while AccessToken, RefreshToken and Account change only memory. Both
 * need setting for a login to persist, as Clear does when emptying them.
 */
using System;
using UnityEngine;

public class UserInfo : Singleton<UserInfo> {
	private Player player = new Player();
	private Room room = new Room();
	private string access_token = "";
	private string refresh_token = "";
	public int money;
	public bool isLessonEnable = true, isLevelEnable = false;

	void Awake(){
		AccessToken = LocalAccessToken;
		RefreshToken = LocalRefreshToken;
		Account = LocalAccount;
		Restful.Instance.Authorization = "Bearer " + AccessToken;
	}

	void Start() {
	}
	
	void Update() {
	}

	public string LocalAccessToken{
		get{ return PlayerPrefs.GetString("access_token");}
		set{ PlayerPrefs.SetString("access_token", value); }
	}
	public string LocalRefreshToken{
		get{ return PlayerPrefs.GetString("refresh_token");}
		set{ PlayerPrefs.SetString("refresh_token", value); }
	}
	public string LocalAccount{
		get{ return PlayerPrefs.GetString("account");}
		set{ PlayerPrefs.SetString("account", value); }
	}

	public string AccessToken {
		get{ return access_token;}
		set{access_token = value;}
	}

	public string RefreshToken {
		get{return refresh_token;}
		set{refresh_token = value;}
	}
	
	public string Account{
		get{ return player.account;}
		set{ player.account = value;}
	}

	public Room Room {
		get{ return room; }
	}

	public float MusicVol {
		get { return PlayerPrefs.GetFloat("music_vol", 1); }
		set { PlayerPrefs.SetFloat("music_vol", value); }
	}

	public float SoundVol {
		get { return PlayerPrefs.GetFloat("sound_vol", 1); }
		set { PlayerPrefs.SetFloat("sound_vol", value); }
	}

	public string GroupName {
		get { return PlayerPrefs.GetString("group_name", ""); }
		set { PlayerPrefs.SetString("group_name", value); }
	}

	public float [][] levelPercents = new float [][] {
		new float [] {0, 0, 1 },
		new float [] {0, 0.7f, 0.3f },
		new float [] {0.8f, 0.15f, 0.05f }
	};

	public System.Random rand = new System.Random(Guid.NewGuid().GetHashCode());
	/// <summary>
	/// In help mode the question at the current index is returned unchanged. Otherwise the list
	/// comes from the room's stage, level, semester and lesson, and a one-question list is returned
	/// as is. Larger lists are drawn from at random until the result differs from questionIndex,
	/// e.g. with three questions and index 1 it yields 0 or 2. The new index is stored so
	/// GetQuestion returns the same question.
	/// </summary>
	public JSONObject NextQuestion() {
		SystemManager sysMgr = SystemManager.Instance;
		if (Room.isHelp) {
			return sysMgr.quesions[0]["questions"][Room.questionIndex];
		}

		JSONObject jsonQuestions = sysMgr.allQuesions[Room.stage][Room.level][Room.semester][Room.lesson];
		if (jsonQuestions.Count == 1) {
			return jsonQuestions[0];
		}

		System.Random random = new System.Random(Guid.NewGuid().GetHashCode());
		int nextIndex = 0;
		do {
			nextIndex = random.Next(jsonQuestions.Count);
		} while (nextIndex == Room.questionIndex);
		Room.questionIndex = nextIndex;
		return jsonQuestions[nextIndex];
	}
	

	/// <summary>
	/// Uses the same lookup as NextQuestion but does not advance, returning the question at the
	/// stored index.
	/// </summary>
	public JSONObject GetQuestion() {
		SystemManager sysMgr = SystemManager.Instance;
		if (Room.isHelp) {
			return sysMgr.quesions[0]["questions"][Room.questionIndex];
		}

		JSONObject jsonQuestions = sysMgr.allQuesions[Room.stage][Room.level][Room.semester][Room.lesson];
		if (jsonQuestions.Count == 1) {
			return jsonQuestions[0];
		}
		return jsonQuestions[Room.questionIndex];
	}

	public string GetLevelText() {
		if (Room.isHelp) {
			return "教學模式";
		}
		// Gives the stage name, a newline, the level, 上 for semester "1" or else 下, then L plus
		// the lesson, or 全 for lesson "15"; e.g. level "3", semester "2", lesson "4" gives "3下
		// L4".
		return SystemManager.Instance.quesions[Convert.ToInt32(Room.stage)]["name"].str + "\n" + Room.level + (Room.semester == "1" ? "上" : "下") + " " + (Room.lesson == "15" ? "全" : "L" + Room.lesson);
	}

	public void Clear(){
		LocalAccessToken = "";
		LocalRefreshToken = "";
		LocalAccount = "";
		AccessToken = "";
		RefreshToken = "";
        Account = "";
        PlayerPrefs.SetInt("pp_question_version", 0);
	}
}

public class Player {
	public string id = "";
	public string account = "";
	public int teamId = 0, title = 0;
	public bool isReady = false;
}

public class Room {
	public int roomId = 0, speed = 0;
	public string gameCode = "";
	public string stage = "";
	public string level = "";
	public string semester = "";
	public string lesson = "";
	/// <summary>
	/// -1 matches no real index, so the first NextQuestion draw accepts any question.
	/// </summary>
	public int questionIndex = -1;
	public bool isHelp = false;
	public void Clear() {
		roomId = 0;
		gameCode = "";
		questionIndex = -1;
		speed = 0;
		isHelp = false;
	}
}
