/*
 * Runs the main menu scene. On the first entry it reports the stored data versions to the "update"
 * endpoint. It then stores fresh word, sound, game-data and system data, or restores the saved
 * copies, and downloads changed files one at a time through a queue of actions. After that it logs
 * in through "account/enter" and builds a nested question index on a worker thread before filling
 * the home and menu panels. Start wires every button, and the handlers share state through
 * captured locals such as currentLevelIndex and through singletons. The static isUpdated flag lets
 * a later Start skip the update and enter steps and go straight to filling the panels.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;

public class MainPanel : MonoBehaviour
{
    [SerializeField]
    private Fading fading;
    [SerializeField]
    public Sprite[] musicSprites;
	[SerializeField]
    public GameObject menuSubPanel;
	[SerializeField]
	public Text menuSubTitleText;
	[SerializeField]
	public GameObject newsPrefab;
	[SerializeField]
	public GameObject aboutPrefab;
	[SerializeField]
	public GameObject groupPrefab;
	[SerializeField]
    public GameObject levelPanel;
	[SerializeField]
	public GameObject[] levelPanels;
	[SerializeField]
	public GameObject speedPanel;

	/// <summary>
	/// Assigned in Start to the closure that sends "account/enter". Because it is static, it holds
	/// the closure built by the most recent Start.
	/// </summary>
	public static UnityAction enterCB;
	/// <summary>
	/// Set true on the main thread only after onlineCB has run following a successful enter. From
	/// then on, Awake skips language setup and Start jumps straight to onlineCB.
	/// </summary>
	private static bool isUpdated = false;
	/// <summary>
	/// Static, so it survives scene reloads. It is set on the first popup-news response, including
	/// error responses, so that request is made at most once per run.
	/// </summary>
	private static bool isFirstNewsLoad = false;

	void Awake() {
		if (!isUpdated) {
			// Stored language defaults to "Chinese". Any other stored value gives an "en"
			// Accept-Language, and "Chinese" gives "zh-TW".
			string lang = PlayerPrefs.GetString("pp_language", "Chinese");
			Language.LanguageService.Instance.Language = new Language.LanguageInfo(lang);
			Singleton<Restful>.Instance.AcceptLanguage = lang == "Chinese" ? "zh-TW" : "en";
		}
	}

	// Use this for initialization
	void Start () 
    {
		// Each singleton is captured by the closures below, which run long after Start returns.
		Loom loom = Singleton<Loom>.Instance;
		UserInfo userInfo = Singleton<UserInfo>.Instance;
		Utils utils = Singleton<Utils>.Instance;
		ActionManager actionManager = Singleton<ActionManager>.Instance;
		Language.LanguageService lang = Language.LanguageService.Instance;
		SystemManager systemManager = Singleton<SystemManager>.Instance;
		AudioManager audioManager = Singleton<AudioManager>.Instance;
		Restful restful = Singleton<Restful>.Instance;
		loom.enabled = true;
		audioManager.SetMusicVol(0.4f);
		audioManager.PlayMusic(0, false);
		restful.Timeout = 20f;

		GameObject menuPanel = transform.Find("Panel_Menu").gameObject;

		GameObject homePanel = transform.Find("Panel_Home").gameObject;

		// User info is cleared before the logout request is sent. The switch to the Launch scene
		// waits for the response handler, whatever the response contains.
		UnityAction logoutHandler = () => {
			menuPanel.SetActive(false);
			userInfo.Clear();
			restful.RequestAsync("account/logout", null, new RestfulHandler((JSONObject json) => {
				SceneManager.LoadScene("Launch", LoadSceneMode.Single);
			}));
		};

		// The same quit action is both the Back button listener and the action registered with
		// SetBegin on actionManager.
		UnityEvent quitEvent = homePanel.transform.Find("Button_Back").GetComponent<Button>().onClick;
		UnityAction quitAction = () =>
		{
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			MessagePanel.ShowOkCancel("離開遊戲?", () =>
			{
				audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
				Application.Quit();
			});
		};
		quitEvent.AddListener(quitAction);
		actionManager.SetBegin(quitAction);

		// Raycasts are blocked while the panel fades so clicks can't land mid-animation. They are
		// restored before the panel is deactivated so it accepts input when shown again.
		UnityAction exitMenuAction = actionManager.Create(() =>
		{
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			menuPanel.GetComponent<CanvasGroup>().blocksRaycasts = false;
			menuPanel.transform.Find("Image_Bg").GetComponent<Animation>().Play("mask_bg_zoomout_1");
			actionManager.PlayAnimation(menuPanel.GetComponent<Animation>(), "dialog_fadeout", () =>
			{
				menuPanel.GetComponent<CanvasGroup>().blocksRaycasts = true;
				menuPanel.SetActive(false);
			});
		});
		// Back and OK both close the menu the same way.
		menuPanel.transform.Find("Button_Back").GetComponent<Button>().onClick.AddListener(exitMenuAction);
		menuPanel.transform.Find("Button_OK").GetComponent<Button>().onClick.AddListener(exitMenuAction);

		// News and About both fill this same content node, so each clears it before adding its own
		// items.
		Transform menuSubContent = menuSubPanel.transform.Find("Scroll View/Viewport/Content");
		// Same fade-out pattern as exitMenuAction, using the second mask animation, and it is
		// pushed on actionManager whenever the sub panel opens.
		UnityAction exitMenuSubAction = actionManager.Create(() =>
		{
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			menuSubPanel.GetComponent<CanvasGroup>().blocksRaycasts = false;
			menuSubPanel.transform.Find("Image_Bg").GetComponent<Animation>().Play("mask_bg_zoomout_2");
			actionManager.PlayAnimation(menuSubPanel.GetComponent<Animation>(), "dialog_fadeout", () =>
			{
				menuSubPanel.SetActive(false);
				menuSubPanel.GetComponent<CanvasGroup>().blocksRaycasts = true;
			});
		});
		menuSubPanel.transform.Find("Button_Back").GetComponent<Button>().onClick.AddListener(exitMenuSubAction);

		menuPanel.transform.Find("Button_News").GetComponent<Button>().onClick.AddListener(() => {
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			// Children are copied to a list before being destroyed, so the loop over the transform
			// isn't changed while it runs.
			List<GameObject> toDestroy = new List<GameObject>();
			foreach (Transform t in menuSubContent)
			{
				toDestroy.Add(t.gameObject);
			}
			for (int i = 0; i < toDestroy.Count; i++)
			{
				DestroyImmediate(toDestroy[i]);
			}
			toDestroy.Clear();
			menuSubPanel.SetActive(true);
			menuSubTitleText.text = "最新消息";
			actionManager.Push(exitMenuSubAction);

			LoadingPanel.Show("");
			JSONObject data = new JSONObject(JSONObject.Type.OBJECT);
			restful.RequestAsync("news", data, new RestfulHandler((JSONObject json) => {
				LoadingPanel.Close();
				// A positive errcode marks a failed request: its msg is shown and no items are
				// built.
				if (json.HasField("errcode") && (int)json["errcode"].n > 0)
				{
					MessagePanel.ShowMessage(json["msg"].str);
					return;
				}
				if (json["news"].IsArray)
				{
					foreach (JSONObject o in json["news"].list)
					{
						string content = o["content"].str;
						// The two-character escape pair is replaced first. For example, the text
						// a\r\nb with literal backslashes becomes a, newline, b; replacing \n
						// alone first would leave a stray literal \r.
						content = content.Replace("\\r\\n", "\n");
						content = content.Replace("\\n", "\n");
						// created_at is read as Unix seconds and shown as a local date. For
						// example, 86400 is 1970-01-02 in UTC, then shifted to the device's zone.
						int epoch = (int)o["created_at"].i;
						DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
						dt = dt.AddSeconds(epoch).ToLocalTime();
						
						GameObject newsClone = Instantiate(newsPrefab);
						newsClone.transform.SetParent(menuSubContent);
						newsClone.transform.localScale = Vector3.one;
						newsClone.transform.Find("Text_Date").GetComponent<Text>().text = dt.ToString("yyyy-MM-dd");
						newsClone.transform.Find("Text_Content").GetComponent<Text>().text = content;
					}
				}
			}));
		});

		menuPanel.transform.Find("Button_About").GetComponent<Button>().onClick.AddListener(() => {
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			List<GameObject> toDestroy = new List<GameObject>();
			foreach (Transform t in menuSubContent)
			{
				toDestroy.Add(t.gameObject);
			}
			for (int i = 0; i < toDestroy.Count; i++)
			{
				DestroyImmediate(toDestroy[i]);
			}
			toDestroy.Clear();
			menuSubPanel.SetActive(true);
			menuSubTitleText.text = "關於我們";
			actionManager.Push(exitMenuSubAction);

			GameObject aboutClone = Instantiate(aboutPrefab);
			aboutClone.transform.SetParent(menuSubContent);
			aboutClone.transform.localScale = Vector3.one;
			// The about text comes from the system key "about", and only the \r\n pair is turned
			// into newlines here.
			aboutClone.transform.GetComponent<Text>().text = systemManager.GetValue("about").Replace("\\r\\n", "\n");
		});

		menuPanel.transform.Find("Button_Link").GetComponent<Button>().onClick.AddListener(() => {
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			Application.OpenURL("http://portal.example/brain/index.html");
		});

		Text musicEnableText = menuPanel.transform.Find("Button_Music/Text_Enable").GetComponent<Text>();
		Image musicEnableImage = menuPanel.transform.Find("Button_Music/Image").GetComponent<Image>();
		menuPanel.transform.Find("Button_Music").GetComponent<Button>().onClick.AddListener(() => {
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			// pp_music holds 1 for on and 0 for off, with on as the default. The stored value
			// doubles as the sprite index, so musicSprites[0] is the off image and musicSprites[1]
			// the on image.
			bool isEnable = PlayerPrefs.GetInt("pp_music", 1) > 0;
			// Trace: stored 1 (on) then a click gives text "OFF", sprite 0, stores 0 and disables
			// music; a second click reverses each step.
			musicEnableText.text = !isEnable ? "ON" : "OFF";
			musicEnableImage.sprite = musicSprites[isEnable ? 0 : 1];
			PlayerPrefs.SetInt("pp_music", isEnable ? 0 : 1);
			audioManager.SetMusicEnable(!isEnable);
		});
		musicEnableText.text = PlayerPrefs.GetInt("pp_music", 1) > 0 ? "ON" : "OFF";
		// Indexing by the stored value assumes pp_music is only ever 0 or 1.
		musicEnableImage.sprite = musicSprites[PlayerPrefs.GetInt("pp_music", 1)];

		menuPanel.transform.Find("Text_Version").GetComponent<Text>().text = "版本資訊: "+Application.version;

		menuPanel.transform.Find("Button_Login").GetComponent<Button>().onClick.AddListener(() => {
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			SceneManager.LoadScene("Launch", LoadSceneMode.Single);
			menuPanel.SetActive(false);
		});
		menuPanel.transform.Find("Button_Logout").GetComponent<Button>().onClick.AddListener(() => {
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			MessagePanel.ShowOkCancel(lang.GetStringByKey("is_logout"), () => {
				logoutHandler();
			});
		});

		// Closing the speed panel when level selection is enabled reopens lesson panel 3, so
		// Cancel steps back one level instead of leaving the flow.
		UnityAction exitSpeedAction = actionManager.Create(() =>
		{
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			speedPanel.GetComponent<CanvasGroup>().blocksRaycasts = false;
			speedPanel.transform.Find("Image_Bg").GetComponent<Animation>().Play("mask_bg_zoomout_2");
			actionManager.PlayAnimation(speedPanel.GetComponent<Animation>(), "dialog_fadeout", () =>
			{
				speedPanel.SetActive(false);
				speedPanel.GetComponent<CanvasGroup>().blocksRaycasts = true;
			});
			if (userInfo.isLevelEnable)
				levelPanels[3].SetActive(true);
		});
		speedPanel.transform.Find("Button_Cancel").GetComponent<Button>().onClick.AddListener(exitSpeedAction);

		for (int j = 0; j < 3; j++)
		{
			// The loop variable is copied, so each closure keeps its own speed. Button_Play_1..3
			// give speeds 1, 2 and 3.
			int speed = j + 1;
			speedPanel.transform.Find("Button_Play_" + (j + 1)).GetComponent<Button>().onClick.AddListener(() =>
			{
				audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
				speedPanel.transform.Find("Image_Bg").GetComponent<Animation>().Play("mask_bg_zoomout_2");
				userInfo.Room.gameCode = "Rabbit";
				userInfo.Room.speed = speed;
				// Room fields are set before NextQuestion and the fade to the Game scene.
				userInfo.NextQuestion();
				utils.FadeScene("Game", fading);
			});
		}

        // Hides the level panel at the given index with the same raycast-blocking fade used by the
        // other dialogs, without playing a click sound.
        UnityAction<int> hideLevelAction = (index) =>
        {
            levelPanels[index].GetComponent<CanvasGroup>().blocksRaycasts = false;
            levelPanels[index].transform.Find("Image_Bg").GetComponent<Animation>().Play("mask_bg_zoomout_2");
            actionManager.PlayAnimation(levelPanels[index].GetComponent<Animation>(), "dialog_fadeout", () =>
            {
                levelPanels[index].SetActive(false);
                levelPanels[index].GetComponent<CanvasGroup>().blocksRaycasts = true;
            });
        };
        // Index of the level panel now showing: 0 lists question groups, 1 grades, 2 semesters, 3
        // lessons. Every level handler reads and moves it.
        int currentLevelIndex = 0;

		// Steps back one panel. From 3 it hides 3, shows 2 and sets the index to 2; from 0 it only
		// hides. At panel 1 with a single group there is no group panel to return to, so it only
		// hides.
		UnityAction exitLevelAction = actionManager.Create(() =>
		{
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			// The index is copied before hiding so the checks below use the panel that was
			// showing.
			int levelIndex = currentLevelIndex;
            hideLevelAction(levelIndex);
            if (levelIndex > 0)
            {
                if (levelIndex == 1 && systemManager.quesions.Count == 1)
                    return;
                levelPanels[levelIndex - 1].SetActive(true);
                currentLevelIndex--;
            }
        });
		// All four level panels share one Cancel action, which relies on currentLevelIndex to know
		// which panel is open.
		for(int i = 0; i < 4; i++)
		{
			levelPanels[i].transform.Find("Button_Cancel").GetComponent<Button>().onClick.AddListener(exitLevelAction);
		}
		for (int i = 0; i<6; i++)
		{
			// Grade buttons Button_1..6 store "1".."6" as Room.level and move to panel 2.
			string level = (i + 1).ToString();
			levelPanels[1].transform.Find("Panel/Button_"+(i+1)).GetComponent<Button>().onClick.AddListener(() => {
				audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
				userInfo.Room.level = level;
				hideLevelAction(currentLevelIndex);
				currentLevelIndex = 2;
				levelPanels[currentLevelIndex].SetActive(true);
				// The label is built from the chosen group's name and the grade. Stage is a
				// numeric string because group buttons store their loop index.
				levelPanels[currentLevelIndex].transform.Find("Text_Level").GetComponent<Text>().text = systemManager.quesions[Convert.ToInt32(userInfo.Room.stage)]["name"].str+"/"+userInfo.Room.level+"年級";
				actionManager.Push(exitLevelAction);
				for(int j = 0; j<2; j++)
				{
					// A semester button is enabled only if the index has that semester key under
					// the chosen group and grade.
					levelPanels[currentLevelIndex].transform.Find("Panel/Button_" + (j + 1)).GetComponent<Button>().interactable = systemManager.allQuesions[userInfo.Room.stage][level].HasField((j+1).ToString());
				}
			});
		}
		for (int i = 0; i < 2; i++)
		{
			string semester = (i + 1).ToString();
			levelPanels[2].transform.Find("Panel/Button_" + (i + 1)).GetComponent<Button>().onClick.AddListener(() => {
				audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
				userInfo.Room.semester = semester;
				hideLevelAction(currentLevelIndex);
				currentLevelIndex = 3;
				levelPanels[currentLevelIndex].SetActive(true);
				// Semester "1" and any other value map to two different labels.
				levelPanels[currentLevelIndex].transform.Find("Text_Level").GetComponent<Text>().text = systemManager.quesions[Convert.ToInt32(userInfo.Room.stage)]["name"].str + "/" + userInfo.Room.level + "年級/" + (userInfo.Room.semester=="1" ? "上" : "下") + "學期";
				actionManager.Push(exitLevelAction);
				if (userInfo.isLessonEnable)
				{
					// Only lessons 1..14 are checked. Button 15 selects the "15" bucket, which the
					// index builder adds for every semester, so it is left enabled.
					for (int j = 0; j < 14; j++)
					{
						levelPanels[currentLevelIndex].transform.Find("Panel/Button_" + (j + 1)).GetComponent<Button>().interactable = systemManager.allQuesions[userInfo.Room.stage][userInfo.Room.level][semester].HasField((j + 1).ToString());
					}
				}
			});
		}
		// Lesson buttons 1..15 store their number as Room.lesson, then open the speed panel
		// instead of another level panel.
		for (int i = 0; i < 15; i++)
		{
			string lesson = (i + 1).ToString();
			levelPanels[3].transform.Find("Panel/Button_" + (i + 1)).GetComponent<Button>().onClick.AddListener(() => {
				audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
				userInfo.Room.lesson = lesson;
				hideLevelAction(currentLevelIndex);
				speedPanel.SetActive(true);
				actionManager.Push(exitSpeedAction);
				// Lesson "15" gets its own label, while the others read as L plus the number, e.g.
				// "L3".
				speedPanel.transform.Find("Text_Level").GetComponent<Text>().text = systemManager.quesions[Convert.ToInt32(userInfo.Room.stage)]["name"].str + "/" + userInfo.Room.level + "年級/" + (userInfo.Room.semester == "1" ? "上" : "下") + "學期/" + (lesson=="15" ? "全" : "L"+lesson);
			});
		}

		homePanel.transform.Find("Button_Menu").GetComponent<Button>().onClick.AddListener(() => {
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			menuPanel.SetActive(true);
			actionManager.Push(exitMenuAction);
		});

		// Rank loads additively, so this scene stays loaded underneath it.
		homePanel.transform.Find("Button_Rank").GetComponent<Button>().onClick.AddListener(() => {
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			SceneManager.LoadScene("Rank", LoadSceneMode.Additive);
		});

		homePanel.transform.Find("Button_Help").GetComponent<Button>().onClick.AddListener(() =>
		{
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			// Help mode uses a fixed setup: its own game code, speed 2 and question 0, skipping
			// level and speed choice.
			userInfo.Room.isHelp = true;
			userInfo.Room.gameCode = "Help_Rabbit";
			userInfo.Room.speed = 2;
			userInfo.Room.questionIndex = 0;
			utils.FadeScene("Game", fading);
		});

		homePanel.transform.Find("Button_Play").GetComponent<Button>().onClick.AddListener(() => {
			audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
			// With level selection on, Play opens the group panel when there are several groups.
			// With one group it fixes stage "0" and starts at the grade panel. With level
			// selection off it goes straight to the speed panel.
			if (userInfo.isLevelEnable)
			{
				if (systemManager.quesions.Count > 1)
				{
					currentLevelIndex = 0;
				}
				else
				{
					userInfo.Room.stage = "0";
					currentLevelIndex = 1;
					levelPanels[currentLevelIndex].transform.Find("Text_Level").GetComponent<Text>().text = systemManager.quesions[Convert.ToInt32(userInfo.Room.stage)]["name"].str;
				}
                levelPanels[currentLevelIndex].SetActive(true);
				actionManager.Push(exitLevelAction);
			}
			else
			{
				actionManager.Push(exitSpeedAction);
				speedPanel.SetActive(true);
			}
		});

		// Fills the panels once the user has entered. It runs after a fresh enter or directly on a
		// later Start.
		UnityAction onlineCB = () => {
			menuPanel.transform.Find("Button_Login").gameObject.SetActive(false);
			menuPanel.transform.Find("Button_Logout").gameObject.SetActive(true);
			gameObject.SetActive(true);
			homePanel.transform.Find("Text_Account").GetComponent<Text>().text = "ID: "+userInfo.Account;
			menuPanel.transform.Find("Text_ID").GetComponent<Text>().text = userInfo.Account;
			// Money uses "#,0" grouping, e.g. 12345 shows as 12,345.
			homePanel.transform.Find("Text_Money").GetComponent<Text>().text = userInfo.money.ToString("#,0");
			if (!isFirstNewsLoad)
			{
				LoadingPanel.Show("");
				JSONObject data = new JSONObject(JSONObject.Type.OBJECT);
				data.AddField("type", 1);
				restful.RequestAsync("news", data, new RestfulHandler((JSONObject json) => {
					LoadingPanel.Close();
					isFirstNewsLoad = true;
					if (json.HasField("errcode") && (int)json["errcode"].n > 0)
					{
						MessagePanel.ShowMessage(json["msg"].str);
						return;
					}
					if (json["news"].IsArray)
					{
						foreach (JSONObject o in json["news"].list)
						{
							// Each popup news item gets its own message, with the same escape
							// handling as the News list.
							MessagePanel.ShowMessage(o["content"].str.Replace("\\r\\n", "\n").Replace("\\n", "\n"));
						}
					}
				}));
			}

			// Group buttons are rebuilt each time this runs, after the previous clones are
			// destroyed, so they match the current question list.
			if (systemManager.quesions.Count > 1)
			{
				List<GameObject> toDestroy = new List<GameObject>();
				foreach (Transform t in levelPanels[0].transform.Find("Panel"))
				{
					toDestroy.Add(t.gameObject);
				}
				for (int i = 0; i < toDestroy.Count; i++)
				{
					DestroyImmediate(toDestroy[i]);
				}
				toDestroy.Clear();
				//Level0 Groups add
				for (int i = 0; i < systemManager.quesions.Count; i++)
				{
					JSONObject item = systemManager.quesions.list[i];
					// The index is copied to a string per iteration; it becomes Room.stage and the
					// key into allQuesions.
					string index = i.ToString();
					GameObject groupClone = Instantiate(groupPrefab);
					groupClone.transform.SetParent(levelPanels[0].transform.Find("Panel"));
					groupClone.transform.localScale = Vector3.one;
					groupClone.transform.Find("Text").GetComponent<Text>().text = item["name"].str;
					groupClone.GetComponent<Button>().onClick.AddListener(() => {
						audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
						userInfo.Room.stage = index;
						hideLevelAction(currentLevelIndex);
						currentLevelIndex = 1;
						levelPanels[currentLevelIndex].SetActive(true);
						levelPanels[currentLevelIndex].transform.Find("Text_Level").GetComponent<Text>().text = systemManager.quesions[Convert.ToInt32(userInfo.Room.stage)]["name"].str;
						actionManager.Push(exitLevelAction);
						for (int j = 0; j < 6; j++)
						{
							// A grade button is enabled only if the chosen group has questions at
							// that level.
							levelPanels[currentLevelIndex].transform.Find("Panel/Button_" + (j + 1)).GetComponent<Button>().interactable = systemManager.allQuesions[index].HasField((j + 1).ToString());
						}
					});
				}
			}
			// With lessons disabled, lessons 1..14 are hidden, leaving only button 15, which
			// covers the whole semester.
			if (!userInfo.isLessonEnable)
			{
				for (int i = 0; i < 14; i++)
				{
					levelPanels[3].transform.Find("Panel/Button_" + (i + 1)).gameObject.SetActive(false);
				}
			}
		};

		enterCB = () => {
			JSONObject data = new JSONObject(JSONObject.Type.OBJECT);
			data.AddField("os", 3);
			data.AddField("os_version", SystemInfo.operatingSystem);
			data.AddField("app_version", Application.version);
			data.AddField("question_version", PlayerPrefs.GetString("pp_question_version", ""));
			restful.RequestAsync("account/enter", data, new RestfulHandler((JSONObject json) => {
				// A positive errcode clears the user and returns to Launch once the message is
				// dismissed. A need_upgrade field quits the app after its message.
				if (json.HasField("errcode") && (int)json["errcode"].n > 0)
				{
					LoadingPanel.Close();
					userInfo.Clear();
					MessagePanel.ShowMessage(json["msg"].str, () => {
						SceneManager.LoadScene("Launch", LoadSceneMode.Single);
					});
					return;
				}
				if (json.HasField("need_upgrade"))
				{
					LoadingPanel.Close();
					MessagePanel.ShowMessage(json["msg"].str, () => {
						Application.Quit();
					});
					return;
				}
				if (json.HasField("money"))
				{
					userInfo.money = (int)json["money"].n;
				}
				// Stays empty when fresh questions arrive, so the worker thread parses the cached
				// string only when the server sent none.
				string questionsStr = "";
				if (json.HasField("questions"))
				{
					systemManager.quesions = json["questions"];
					// Fresh questions are cached as text together with their version. The stored
					// version is sent on the next enter, and the cache is what gets reused when no
					// questions come back.
					PlayerPrefs.SetString("pp_questions", systemManager.quesions.Print());
					if (json.HasField("question_version"))
					{
						PlayerPrefs.SetString("pp_question_version", json["question_version"].str);
					}
				}
				else
				{
					questionsStr = PlayerPrefs.GetString("pp_questions");
				}
				

				// Parsing and indexing run on a new thread. The UI work is handed back through
				// Loom.QueueOnMainThread, since the panels must be changed on the main thread.
				new Thread(delegate ()
				{
					if (questionsStr != "")
						systemManager.quesions = new JSONObject(questionsStr, -2, false, false);
					// Both switches come from system values loaded during update, with 1 passed as
					// the fallback; only the value 1 enables them.
					userInfo.isLessonEnable = systemManager.GetInt("lesson_enable", 1) == 1;
					userInfo.isLevelEnable = systemManager.GetInt("level_enable", 1) == 1;
					if (userInfo.isLevelEnable)
					{
						try
						{
							// Builds the index as group index, then level, then semester, then
							// lesson, then an array of questions. For example, a group-0 question
							// with level 3, semester 1 and lesson 2 is added to
							// jAll["0"]["3"]["1"]["2"] and also to jAll["0"]["3"]["1"]["15"].
							JSONObject jAll = new JSONObject();
							for (int i = 0; i < systemManager.quesions.Count; i++)
							{
								JSONObject jGroup = new JSONObject();
								JSONObject jLevel = systemManager.quesions[i]["questions"];
								for (int j = 0; j < jLevel.Count; j++)
								{
									string level = jLevel[j]["level"].n.ToString();
									string semester = jLevel[j]["semester"].n.ToString();
									// An empty lesson reads as number 0, which names no lesson.
									string lesson = jLevel[j]["lesson"].n > 0 ? jLevel[j]["lesson"].n.ToString() : "";
									if (!jGroup.HasField(level))
									{
										jGroup.AddField(level, new JSONObject());
									}
									if (!jGroup[level].HasField(semester))
									{
										jGroup[level].AddField(semester, new JSONObject());
									}
									if (!jGroup[level][semester].HasField(lesson) && lesson != "")
									{
										jGroup[level][semester].AddField(lesson, new JSONObject());
									}
									// Every semester gets a "15" bucket holding all of its
									// questions, including those with no lesson.
									if (!jGroup[level][semester].HasField("15"))
									{
										jGroup[level][semester].AddField("15", new JSONObject());
									}
									if (lesson != "")
									{
										jGroup[level][semester][lesson].Add(jLevel[j]);
									}
									jGroup[level][semester]["15"].Add(jLevel[j]);
								}
								jAll.AddField(i.ToString(), jGroup);
							}
							systemManager.allQuesions = jAll;
						}
						catch (Exception)
						{
							userInfo.isLevelEnable = false;
						}
					}
					
					Loom.QueueOnMainThread(()
					=> {
						LoadingPanel.Close();
						MessagePanel.ShowMessage(userInfo.Account + " " + lang.GetStringByKey("enter_hi"));
						onlineCB();
						// isUpdated is set only after the panels are filled, so a Start before
						// this point still runs the full update path.
						isUpdated = true;
					});
				}).Start();
			}));
		};

		// On later entries the update and enter requests are skipped and only the panels are
		// filled.
		if (isUpdated)
		{
			onlineCB();
			return;
		}
		
		// Queued last, so it runs only after every download step has finished. It enters when
		// there is an access token and otherwise returns to Launch.
		UnityAction loginCB = () => {
			if (userInfo.AccessToken != "")
			{
				enterCB();
				return;
			}
			SceneManager.LoadScene("Launch", LoadSceneMode.Single);
			LoadingPanel.Close();
		};
		JSONObject updateData = new JSONObject(JSONObject.Type.OBJECT);
		// Each version defaults to 0 when nothing has been stored yet.
		updateData.AddField("version_system", PlayerPrefs.GetInt("pp_version_system", 0));
		updateData.AddField("version_word", PlayerPrefs.GetInt("pp_version_word", 0));
		updateData.AddField("version_sound", PlayerPrefs.GetInt("pp_version_sound", 0));
		updateData.AddField("version_game_data", PlayerPrefs.GetInt("pp_version_game_data", 0));
		RestfulHandler requestHandler = new RestfulHandler((JSONObject json) => {
			if (json.HasField("errcode") && (int)json["errcode"].n > 0)
			{
				LoadingPanel.Close();
				MessagePanel.ShowMessage(json["msg"].str, () => {
					Application.Quit();
				});
				return;
			}

			// Downloads run strictly one at a time: each queued action, when done, dequeues and
			// runs the next. downloadCounter spans the sound and image lists, so the percentage
			// covers both.
			Queue<UnityAction> actionQ = new Queue<UnityAction>();
			List<string> downloadURLs = new List<string>();
			int downloadCounter = 0;

			JSONObject words;
			if (json.HasField("words"))
			{
				words = json["words"];
				PlayerPrefs.SetString("pp_word_data", words.Print());
				if (json.HasField("version_word"))
				{
					PlayerPrefs.SetInt("pp_version_word", (int)json["version_word"].n);
				}
			}
			else
			{
				// Without new words, the saved words are used, falling back to the built-in
				// default data.
				words = new JSONObject(PlayerPrefs.GetString("pp_word_data", SystemManager.GetDefaultWordData()), -2, false, false);
			}
			systemManager.SetWords(words);

			if (json.HasField("version_sound"))
			{
				// When version_sound is present but no sound list is sent, an empty array is used,
				// so only the finishing step runs.
				JSONObject sounds = json.HasField("sounds") ? json["sounds"] : new JSONObject(JSONObject.Type.ARRAY);
				if (!Directory.Exists(Define.SOUND_PATH))
				{
					Directory.CreateDirectory(Define.SOUND_PATH);
				}
				int counter = 0;
				bool downloadSuccess = true;
				foreach (JSONObject item in sounds.list)
				{
					string name = item["name"].str;
					string url = item["url"].str;
					downloadURLs.Add(url);
					// Once one download fails, the remaining steps just pass control to the next
					// action without downloading.
					actionQ.Enqueue(delegate () {
						if (!downloadSuccess)
						{
							actionQ.Dequeue()();
							return;
						}
						utils.DownloadAndSaveImage(url, "sound", (string error) => {
							downloadSuccess = String.IsNullOrEmpty(error);
							if (downloadSuccess)
							{
								audioManager.AddSoundURL(name, Path.GetFileName(url));
								counter++;
							}
							downloadCounter++;
							// Progress counts failed downloads too. For example, 3 done of 8 URLs
							// shows 37.5%.
							LoadingPanel.SetDetail("下載資料中(sound)..." + ((float)downloadCounter / downloadURLs.Count * 100f).ToString("0.0") + "%");
							actionQ.Dequeue()();
						});
					});
				}
				// Finishing step: only when every sound downloaded does it delete files whose URL
				// has left the list, then save the new version and list. Otherwise the old version
				// stays stored, so the next update reports it again.
				actionQ.Enqueue(delegate () {
					if (json.HasField("version_sound"))
					{
						if (counter == sounds.Count)
						{
							string dPath = Define.DOWNLOAD_PATH + "sound/";
							JSONObject soundTemp = new JSONObject(PlayerPrefs.GetString("pp_sound", "{}"), -2, false, false);
							foreach (JSONObject item in soundTemp.list.Where(o => !sounds.list.Select(n => n["url"].str).Contains(o["url"].str)))
							{
								string url = item["url"].str;
								File.Delete(dPath + Path.GetFileName(url));
							}
							PlayerPrefs.SetInt("pp_version_sound", (int)json["version_sound"].n);
							PlayerPrefs.SetString("pp_sound", sounds.Print());
						}
						else
						{
							MessagePanel.ShowMessage("下載資料失敗，請稍後在試。");
						}
					}
					actionQ.Dequeue()();
				});
			}
			else
			{
				// With no new sound version, the saved list is registered without downloading.
				JSONObject sounds = new JSONObject(PlayerPrefs.GetString("pp_sound", "{}"), -2, false, false);
				foreach (JSONObject item in sounds.list)
				{
					string name = item["name"].str;
					string url = item["url"].str;
					audioManager.AddSoundURL(name, Path.GetFileName(url));
				}
			}

			if (json.HasField("version_game_data"))
			{
				// Game data follows the same queued download pattern as sounds, using key and
				// value fields, where the value is the file URL.
				JSONObject gameDatas = json.HasField("game_datas") ? json["game_datas"] : new JSONObject(JSONObject.Type.ARRAY);
				int counter = 0;
				bool downloadSuccess = true;
				foreach (JSONObject item in gameDatas.list)
				{
					string key = item["key"].str;
					string url = item["value"].str;
					downloadURLs.Add(url);
					actionQ.Enqueue(delegate () {
						if (!downloadSuccess)
						{
							actionQ.Dequeue()();
							return;
						}
						utils.DownloadAndSaveImage(url, "", (string error) => {
							downloadSuccess = String.IsNullOrEmpty(error);
							if (downloadSuccess)
							{
								systemManager.gameDataDict.Add(key, url);
								counter++;
							}
							downloadCounter++;
							LoadingPanel.SetDetail("下載資料中(image)..." + ((float)downloadCounter / downloadURLs.Count * 100f).ToString("0.0") + "%");
							actionQ.Dequeue()();
						});
					});
				}
				// Same finishing rule as sounds: the version and list are saved only if every file
				// arrived, and files no longer listed are deleted.
				actionQ.Enqueue(delegate () {
					if (json.HasField("version_game_data"))
					{
						if (counter == gameDatas.Count)
						{
							string dPath = Define.DOWNLOAD_PATH + "/";
							JSONObject gameDataTemp = new JSONObject(PlayerPrefs.GetString("pp_game_data", "{}"), -2, false, false);
							foreach (JSONObject item in gameDataTemp.list.Where(o => !gameDatas.list.Select(n => n["value"].str).Contains(o["value"].str)))
							{
								string url = item["value"].str;
								File.Delete(dPath + Path.GetFileName(url));
							}
							PlayerPrefs.SetInt("pp_version_game_data", (int)json["version_game_data"].n);
							PlayerPrefs.SetString("pp_game_data", gameDatas.Print());
						}
						else
						{
							MessagePanel.ShowMessage("下載資料失敗，請稍後在試。");
						}
					}
					actionQ.Dequeue()();
				});
			}
			else
			{
				// With no new game-data version, the saved key and URL pairs are registered from
				// the stored list.
				JSONObject gameDatas = new JSONObject(PlayerPrefs.GetString("pp_game_data", "{}"), -2, false, false);
				foreach (JSONObject item in gameDatas.list)
				{
					string key = item["key"].str;
					string url = item["value"].str;
					systemManager.gameDataDict.Add(key, url);
				}
			}

			JSONObject systems;
			if (json.HasField("systems"))
			{
				systems = json["systems"];
				PlayerPrefs.SetString("pp_system", systems.Print());
				if (json.HasField("version_system"))
				{
					PlayerPrefs.SetInt("pp_version_system", (int)json["version_system"].n);
				}
			}
			else
			{
				systems = new JSONObject(PlayerPrefs.GetString("pp_system", "{}"), -2, false, false);
			}
			// System values are applied synchronously, before the queue starts, so the about text
			// and the enable switches read later are already set.
			foreach (JSONObject item in systems.list)
			{
				systemManager.SetValue(item["key"].str, item["value"].str);
			}

			// The starting progress text is shown only when there is something to download.
			if (downloadURLs.Count > 0)
			{
				LoadingPanel.SetDetail("下載資料中...0%");
			}

			actionQ.Enqueue(loginCB);
			// Starts the chain; with nothing queued but loginCB, this enters at once.
			actionQ.Dequeue()();
		});
		LoadingPanel.Show("");
		// URLs are set up before the first request so "update" goes to the chosen host.
		Define.InitURL(Define.HOST_NAME.Taiwan, Utils.IsIPv6Only());
		restful.RequestAsync("update", updateData, requestHandler);
	}
	
	// Update is called once per frame
	void Update () 
    {
        
	}
}
