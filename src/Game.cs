/*
 * Runs one round of a word game and shows its results. Start reads the current question's
 * alternate-pronunciation font data, sets up audio, the money and level labels and the exit
 * button, picks a result panel by game code, and additively loads the scene "Game_" plus that
 * code, whose game registers through the static SetGame. During play that game drives the shared
 * state here through StartCountDown, StartQuestion, Right, Wrong, Next and AdjustMoney, which fill
 * the counters and the per-question history. GameOver fills the result panel, wires buttons that
 * rewrite the room's game code and reload the scene, and has ShowButton reveal everything on a
 * timed sequence. Outside the help paths it also posts the history as statistics, and because
 * Next, CountDown, GameOver and Exit all call currentGame, SetGame must run before any of them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class Game : MonoBehaviour
{
    /// <summary>
    /// Handed to utils.FadeScene on every scene change made here.
    /// </summary>
    [SerializeField] Fading fading;
    [SerializeField] Text timerText;
    /// <summary>
    /// Element 0 is the bar's container, made visible when a countdown starts; element 1 is the bar
    /// whose width shrinks with the remaining time.
    /// </summary>
    [SerializeField] RectTransform[] progressBars;
    [SerializeField] public Text moneyText;
    [SerializeField] public Text levelText;
    /// <summary>
    /// GameOver picks a prefab by list index modulo 2, so the right and other lists share prefab 0
    /// and the wrong list uses prefab 1.
    /// </summary>
    [SerializeField] GameObject[] resultButtonPrefabs;
    /// <summary>
    /// Used with honeyDisableColor to mark wrong characters on the Bee result panel.
    /// </summary>
    [SerializeField] public Sprite honeyDisableSprite;
    [SerializeField] public Color honeyDisableColor;
    /// <summary>
    /// Element 0 is the fallback font for any empty or unknown pronunciation name; elements 1 to 3
    /// are registered in fontDict in Start, so at least four entries are needed.
    /// </summary>
    [SerializeField] public Font[] fonts;

    /// <summary>
    /// Buttons gathered while GameOver builds the panel; ShowButton activates them all together as
    /// the last step of its sequence.
    /// </summary>
    List<Button> resultButtonList = new List<Button>();

    /// <summary>
    /// Next appends one entry per recorded question, so the array's count before an append is that
    /// entry's "index"; GameOver sends the whole array as "history".
    /// </summary>
    JSONObject answerJSONs = new JSONObject(JSONObject.Type.ARRAY);

    /// <summary>
    /// A value that starts with "!" is treated by GameOver as a key into the system game data for
    /// an image URL; any other value is shown as text.
    /// </summary>
    [HideInInspector]
    public string radical = "";

    /// <summary>
    /// Bee results put right characters in honey slots first and wrong ones after them; the other
    /// modes also show otherCharList, and bonusCharList supplies random challenge characters.
    /// </summary>
    public List<CharInfo> rightCharList = new List<CharInfo>();
    public List<CharInfo> wrongCharList = new List<CharInfo>();
    public List<CharInfo> otherCharList = new List<CharInfo>();
    public List<CharInfo> bonusCharList = new List<CharInfo>();

    // Key: 生字, Value: 破音
    public Dictionary<string, List<string>> brokenDict = new Dictionary<string, List<string>>();

    // Key: 破音, Font
    public Dictionary<string, Font> fontDict = new Dictionary<string, Font>();

    /// <summary>
    /// Set in Awake and cleared in OnDestroy, so SetGame can tell whether a Game exists.
    /// </summary>
    public static Game self;

    /// <summary>
    /// Assigned only through SetGame.
    /// </summary>
    GameBase currentGame;
    Utils utils;
    ActionManager actionManager;
    AudioManager audioManager;
    UserInfo userInfo;

    GameObject resultPanel;

    /// <summary>
    /// Zero width at the bar's height; Update moves the bar toward it.
    /// </summary>
    Vector2 timeBarTargetSize;
    /// <summary>
    /// Bar width lost per second, so a 300-wide bar with 60 seconds gives 5; zero means no
    /// countdown is running.
    /// </summary>
    float timeBarUnit;
    float startTime;
    /// <summary>
    /// Taken from realtimeSinceStartup, which keeps counting while the application is paused.
    /// </summary>
    float pauseTime;
    /// <summary>
    /// Seconds left; it reaches -1 once a countdown times out.
    /// </summary>
    int currentSecond;
    float questionStartTime;
    /// <summary>
    /// Zero means no wrong answer has been recorded since the last Next; Next uses a nonzero value
    /// as the end of the reaction time.
    /// </summary>
    float answerWrongTime;
    /// <summary>
    /// Answers given to the current question; Next resets it to zero.
    /// </summary>
    int reactionCount;

    /// <summary>
    /// Counts questions whose first answer was right; later answers to the same question do not
    /// change it.
    /// </summary>
    [HideInInspector]
    public int rightCount;
    [HideInInspector]
    public int wrongCount;
    /// <summary>
    /// Divisor of the right ratio that GameOver compares with the bonus threshold.
    /// </summary>
    [HideInInspector]
    public int allCount;
    [HideInInspector]
    public bool isSuccess;
    /// <summary>
    /// Money earned this round as shown on the result panel, including amounts earned in help mode
    /// that never reach the user's balance.
    /// </summary>
    [HideInInspector]
    public int totalMoney;
    /// <summary>
    /// GameOver sets 80 on a Bee round with no wrong first answers and no timeout; ShowButton adds
    /// it through AdjustMoney and the statistics add it to totalMoney.
    /// </summary>
    public int bonusMoney;

    // 回到前景時需計算計時器時間
    void OnApplicationPause(bool pauseStatus)
    {
        // The countdown runs on scaled time, which stops while the application is paused, so the
        // time spent away is subtracted on return.
        if (pauseStatus)
        {
            pauseTime = Time.realtimeSinceStartup;
        }
        else
        {
            // The cast truncates, so a pause of 12.7 seconds removes 12 seconds.
            currentSecond -= (int)(Time.realtimeSinceStartup - pauseTime);
            if (currentSecond < 0)
            {
                // Clamping to zero lets the next CountDown tick show 00:00 and then time out
                // through the normal path.
                currentSecond = 0;
            }
            if (timerText.gameObject.activeSelf)
            {
                RefreshTime();
                // The bar jumps straight to the width for the remaining seconds instead of
                // animating the whole gap.
                progressBars[1].sizeDelta = new Vector2(timeBarUnit * currentSecond, progressBars[1].sizeDelta.y);
            }
        }
    }

    void OnDestroy()
    {
        self = null;
    }

    void Awake()
    {
        self = this;
    }

    void Start()
    {
        utils = Singleton<Utils>.Instance;
        actionManager = Singleton<ActionManager>.Instance;
        audioManager = Singleton<AudioManager>.Instance;
        userInfo = Singleton<UserInfo>.Instance;
        // [JIRL-2750] 徵課：破音處理
        fontDict.Add("王漢宗中楷體破音一", fonts[1]);
        fontDict.Add("王漢宗中楷體破音二", fonts[2]);
        fontDict.Add("王漢宗中楷體破音三", fonts[3]);
        // "brokens" maps each word to an ordered list of font names; missing data leaves
        // brokenDict empty, and GameOver then uses plain text with the default font.
        JSONObject question = userInfo.GetQuestion();
        if (question.HasField("brokens") && question["brokens"].keys != null)
        {
            for (int i = 0; i < question["brokens"].keys.Count; i++)
            {
                string word = question["brokens"].keys[i];
                List<string> brokens = new List<string>();
                for (int j = 0; j < question["brokens"][word].list.Count; j++)
                {
                    brokens.Add(question["brokens"][word].list[j].str);
                }
                // A repeated word would make Add throw, so each key must appear once in the
                // question data.
                brokenDict.Add(word, brokens);
            }
        }

        // Help mode keeps the music quietly playing instead of stopping it.
        if (userInfo.Room.isHelp)
        {
            audioManager.SetMusicVol(0.1f);
        }
        else
        {
            audioManager.StopAllMusic();
        }
        // The "#,0" format adds group separators, so 12345 is shown as 12,345 under a culture that
        // groups with commas.
        moneyText.text = userInfo.money.ToString("#,0");
        levelText.text = userInfo.GetLevelText();

        // The same wrapped callback serves both as the exit button's listener and as the value
        // handed to SetBegin.
        UnityAction exitCallBack = actionManager.Create(delegate
        {
            audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
            StopCountDown();
            Exit();
        });
        transform.Find("Button_Exit").GetComponent<Button>().onClick.AddListener(exitCallBack);
        actionManager.SetBegin(exitCallBack);

        // Computed before any countdown changes the bar, from the height the bar starts with.
        timeBarTargetSize = new Vector2(0, progressBars[1].sizeDelta.y);

        if (userInfo.Room.gameCode == "Bee" || userInfo.Room.gameCode == "Help_Bee")
        {
            // Both Bee codes use the honey result layout; every other code uses the radical and
            // character-list layout.
            resultPanel = transform.Find("Panel_Result_Bee").gameObject;
        }
        else
        {
            resultPanel = transform.Find("Panel_Result").gameObject;
        }

        // Additive loading keeps this scene and its UI alive under the game scene.
        SceneManager.LoadScene("Game_" + userInfo.Room.gameCode, LoadSceneMode.Additive);
        // Used by GameOver to report the length of the round in seconds.
        startTime = Time.time;
    }

    void Update()
    {
        // Between one-second ticks the bar shrinks smoothly at timeBarUnit per second and stops at
        // width zero or when the countdown stops.
        if (timeBarUnit > 0 && timerText.gameObject.activeSelf && progressBars[1].sizeDelta.x > 0)
        {
            progressBars[1].sizeDelta = Vector2.MoveTowards(progressBars[1].sizeDelta, timeBarTargetSize, timeBarUnit * Time.deltaTime);
        }
    }

    // 開啟倒數計時
    public void StartCountDown(int second)
    {
        // A nonzero unit means a countdown is still running, so its CountDown invoke is cancelled
        // before a new one is scheduled, so two never tick together.
        if (timeBarUnit != 0)
        {
            // StopCountDown sets timeBarUnit back to zero, so this also clears the unit from the
            // earlier countdown.
            StopCountDown();
        }
        timerText.gameObject.SetActive(true);
        progressBars[0].gameObject.SetActive(true);
        currentSecond = second;
        // second must be above zero; the unit comes from the bar's current width, so a bar already
        // shrunk by an earlier countdown gives a smaller unit.
        timeBarUnit = progressBars[1].sizeDelta.x / second;
        // A zero delay makes the first tick run immediately: with 3 seconds the text shows 03, 02,
        // 01 and 00 at 0, 1, 2 and 3 seconds, and the tick at 3 seconds sets the value to -1 and
        // times out.
        InvokeRepeating("CountDown", 0f, 1f);
    }

    // 關閉倒數計時
    public void StopCountDown()
    {
        timeBarUnit = 0;
        CancelInvoke("CountDown");
    }

    // 更新倒數計時
    void CountDown()
    {
        // This guard skips a tick that fires after StopCountDown.
        if (timeBarUnit == 0)
        {
            return;
        }
        RefreshTime();
        currentSecond--;
        if (currentSecond < 0)
        {
            // Timeout runs before StopCountDown, so the game sees currentSecond at -1, which also
            // rules out the Bee time bonus.
            currentGame.Timeout();
            StopCountDown();
        }
    }

    // 更新倒數計時文字
    void RefreshTime()
    {
        // Only the minutes and seconds parts are shown, so 75 gives 01:15 and a value of an hour
        // or more loses its hours.
        System.TimeSpan t = System.TimeSpan.FromSeconds(currentSecond);
        timerText.text = string.Format("{0:D2}:{1:D2}", t.Minutes, t.Seconds);
    }

    public static void SetGame(GameBase game)
    {
        // Calls made when no Game instance exists are ignored.
        if (self != null)
        {
            self.currentGame = game;
        }
    }

    public void SetMainColor(Color color)
    {
        transform.Find("Button_Exit").GetComponent<Image>().color = color;
    }

    // 取得未成功的次數
    public int GetReactionCount()
    {
        // Answers given to the current question so far; Right and Wrong raise it and Next sets it
        // back to zero.
        return reactionCount;
    }

    // 計算答題時間用
    public void StartQuestion()
    {
        // Start point for the reaction time Next writes into the history.
        questionStartTime = Time.time;
    }

    // 計算答題時間用
    public void EndAnswer()
    {
        // Wrong calls this on every wrong answer, so the latest wrong answer marks the end of the
        // reaction time.
        answerWrongTime = Time.time;
    }

    // 調整金錢(回合制結束後才用調整主角色金錢)
    public void AdjustMoney(int money)
    {
        // totalMoney changes even in help mode, where the user's balance stays untouched.
        totalMoney += money;
        if (userInfo.Room.isHelp)
        {
            return;
        }
        userInfo.money += money;
        if (userInfo.money < 0)
        {
            // If the balance would go negative, the shortfall is taken back from totalMoney: with
            // 30 held and -50 applied, totalMoney drops by 30 and the balance becomes 0.
            totalMoney -= userInfo.money;
            userInfo.money = 0;
        }
        moneyText.text = userInfo.money.ToString("#,0");
    }

    // 答對處裡
    public bool Right(bool sound = true)
    {
        if (sound)
        {
            audioManager.PlaySound((int)AudioEnum.PlaySound.Success, -1f);
        }
        // Only the first answer to a question counts toward rightCount or wrongCount.
        if (reactionCount == 0)
        {
            rightCount++;
        }
        isSuccess = true;
        reactionCount++;
        // True only for the first answer to the current question; isSuccess always follows the
        // latest answer.
        return reactionCount == 1;
    }

    // 答錯處裡
    public bool Wrong(bool sound = true)
    {
        if (sound)
        {
            audioManager.PlaySound((int)AudioEnum.PlaySound.Fail, -1f);
        }
        if (reactionCount == 0)
        {
            wrongCount++;
        }
        isSuccess = false;
        reactionCount++;
        // Recording the time here makes the reaction time end at the latest wrong answer, not at a
        // later right one.
        EndAnswer();
        return reactionCount == 1;
    }

    // 強制設定是否成功
    public void SetSuccess(bool success)
    {
        isSuccess = success;
    }

    // 收集遊戲資料
    // forceSave -> 強制保存當次資料
    public void Next(bool forceSave = false, bool reactionTime = true)
    {
        // Questions with no answer are skipped unless forceSave asks for them to be recorded.
        if (reactionCount == 0 && !forceSave)
        {
            return;
        }
        // From StartQuestion to the latest wrong answer, or to now if there was none: a start at
        // 10.0 s and a wrong answer at 12.5 s give 2500.
        int reaction_ms = (int)(((answerWrongTime > 0 ? answerWrongTime : Time.time) - questionStartTime) * 1000);
        int average_ms = 0;
        switch (userInfo.Room.gameCode)
        {
            case "Rabbit":
                if (currentGame.Reaction == "0")
                {
                    // For Rabbit, a game whose Reaction is "0" records no reaction time, and its
                    // average stays zero.
                    reaction_ms = 0;
                }
                break;
            default:
                if (reactionCount > 0)
                {
                    // Integer division, so 2500 ms over 2 answers gives 1250; with no answers the
                    // average stays zero.
                    average_ms = reaction_ms / reactionCount;
                }
                break;
        }
        
        JSONObject answerJSON = currentGame.CreateHistory();
        answerJSON.AddField("index", answerJSONs.Count);
        answerJSON.AddField("reaction_ms", reaction_ms);
        answerJSON.AddField("average_ms", average_ms);
        answerJSON.AddField("success", isSuccess);
        if (!answerJSON.HasField("count"))
        {
            // The game's own history may set "count"; otherwise it is 1 only for a success with no
            // wrong answer recorded.
            answerJSON.AddField("count", (isSuccess && answerWrongTime == 0) ? 1 : 0);
        }
        answerJSONs.Add(answerJSON);
        // These resets start the next question from a clean state; without them the next
        // question's first answer would not count.
        isSuccess = false;
        reactionCount = 0;
        answerWrongTime = 0f;
    }

    // 遊戲結束，顯示遊戲結果
    public void GameOver()
    {
        // Clear runs before the result panel's delayed steps are scheduled through the same
        // manager.
        actionManager.Clear();
        audioManager.PlaySound((int)AudioEnum.PlaySound.GameOver, 0);
        // Disabling the game component stops its per-frame updates while the results are shown.
        currentGame.enabled = false;
        StopCountDown();
        resultPanel.SetActive(true);

        SystemManager system = Singleton<SystemManager>.Instance;
        
        resultPanel.transform.Find("Button_Exit").GetComponent<Button>().onClick.AddListener(delegate
        {
            audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
            Exit();
        });

        // 助教轉蜜蜂、兔子
        if (userInfo.Room.isHelp)
        {
            // From here on, help rounds use the Help_ codes, both for choosing buttons and for the
            // code sent with the statistics.
            if (userInfo.Room.gameCode == "Bee")
            {
                userInfo.Room.gameCode = "Help_Bee";
            }
            else if (userInfo.Room.gameCode == "Rabbit")
            {
                userInfo.Room.gameCode = "Help_Rabbit";
            }
        }
        if (userInfo.Room.gameCode == "Bee" || userInfo.Room.gameCode == "Help_Bee")
        {
            // 正確文字列表
            for (int i = 0; i < rightCharList.Count; i++)
            {
                // Declared inside the loop so each click listener keeps its own character.
                CharInfo charInfo = rightCharList[i];
                // Honey slots are numbered from 1, right characters first: 3 right and 2 wrong
                // fill slots 1 to 3 and then 4 and 5.
                Transform honeyPanel = resultPanel.transform.Find("Panel_Honey/Panel_" + (i + 1));
                Text honeyText = honeyPanel.transform.Find("Panel/Text").GetComponent<Text>();
                honeyText.text = charInfo.word;
                honeyPanel.gameObject.SetActive(true);
                // [JIRL-2750] 徵課：破音處理
                if (brokenDict.ContainsKey(charInfo.word))
                {
                    // A copy of the text sits at the same position, so a two-character word can
                    // show each character in its own pronunciation font.
                    Text brokenText = GameObject.Instantiate(honeyText.gameObject).GetComponent<Text>();
                    brokenText.transform.SetParent(honeyText.transform.parent);
                    brokenText.transform.localScale = Vector3.one;
                    brokenText.transform.position = honeyText.transform.position;
                    List<string> brokens = brokenDict[charInfo.word];
                    for (int j = 0; j < brokens.Count; j++)
                    {
                        if (j == 0)
                        {
                            honeyText.text = charInfo.word[0].ToString() + "\t";
                            // Entry 0 sets the first character's font and any later entry sets the
                            // second character's; an empty or unregistered name falls back to
                            // fonts[0].
                            honeyText.font = brokens[j] == "" || !fontDict.ContainsKey(brokens[j]) ? fonts[0] : fontDict[brokens[j]];
                        }
                        else
                        {
                            // Later entries read the word's second character, so a word with more
                            // than one entry must have at least two characters.
                            brokenText.text = "   " + charInfo.word[1].ToString();
                            brokenText.font = brokens[j] == "" || !fontDict.ContainsKey(brokens[j]) ? fonts[0] : fontDict[brokens[j]];
                        }
                    }
                }
                honeyPanel.transform.Find("Panel").GetComponent<Button>().onClick.AddListener(delegate
                {
                    // Words with no pinyin audio stay silent when clicked.
                    if (charInfo.wordPinyin != null && charInfo.wordPinyin != "")
                    {
                        audioManager.PlaySound(charInfo.wordPinyin);
                    }
                });
            }
            // 錯誤文字列表
            int rightNum = rightCharList.Count;
            for (int i = rightNum; i < rightNum + wrongCharList.Count; i++)
            {
                CharInfo charInfo = wrongCharList[i - rightNum];
                Transform honeyPanel = resultPanel.transform.Find("Panel_Honey/Panel_" + (i + 1));
                Text honeyText = honeyPanel.transform.Find("Panel/Text").GetComponent<Text>();
                honeyText.text = charInfo.word;
                // Wrong characters get the disabled colour and honey sprite; the rest matches the
                // right-character loop.
                honeyText.color = honeyDisableColor;
                honeyPanel.transform.Find("Panel").GetComponent<Image>().sprite = honeyDisableSprite;
                honeyPanel.gameObject.SetActive(true);
                // [JIRL-2750] 徵課：破音處理
                if (brokenDict.ContainsKey(charInfo.word))
                {
                    Text brokenText = GameObject.Instantiate(honeyText.gameObject).GetComponent<Text>();
                    brokenText.transform.SetParent(honeyText.transform.parent);
                    brokenText.transform.localScale = Vector3.one;
                    brokenText.transform.position = honeyText.transform.position;
                    List<string> brokens = brokenDict[charInfo.word];
                    for (int j = 0; j < brokens.Count; j++)
                    {
                        if (j == 0)
                        {
                            honeyText.text = charInfo.word[0].ToString() + "\t";
                            honeyText.font = brokens[j] == "" || !fontDict.ContainsKey(brokens[j]) ? fonts[0] : fontDict[brokens[j]];
                        }
                        else
                        {
                            brokenText.text = "   " + charInfo.word[1].ToString();
                            brokenText.font = brokens[j] == "" || !fontDict.ContainsKey(brokens[j]) ? fonts[0] : fontDict[brokens[j]];
                        }
                    }
                }
                honeyPanel.transform.Find("Panel").GetComponent<Button>().onClick.AddListener(delegate
                {
                    if (charInfo.wordPinyin != null && charInfo.wordPinyin != "")
                    {
                        audioManager.PlaySound(charInfo.wordPinyin);
                    }
                });
            }

            // 轉進兔子
            if (userInfo.Room.gameCode == "Bee")
            {
                // Only the normal Bee round moves on to Rabbit with the next question.
                Button nextButton = resultPanel.transform.Find("Panel/Button_Next").GetComponent<Button>();
                nextButton.onClick.AddListener(delegate
                {
                    audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
                    userInfo.Room.gameCode = "Rabbit";
                    userInfo.NextQuestion();
                    utils.FadeScene("Game", fading);
                });
                resultButtonList.Add(nextButton);
            }
            // 回到主選單
            Button exitButton = resultPanel.transform.Find("Panel/Button_Main").GetComponent<Button>();
            exitButton.onClick.AddListener(delegate
            {
                audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
                Exit();
            });
            resultButtonList.Add(exitButton);
            if (userInfo.Room.gameCode == "Help_Bee")
            {
                // Help_Bee goes back to Bee with the help round's character and returns early, so
                // no statistics are posted for it.
                Button helpButton = resultPanel.transform.Find("Panel/Button_Help").GetComponent<Button>();
                helpButton.onClick.AddListener(delegate
                {
                    audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
                    userInfo.Room.gameCode = "Bee";
                    Game_Bee.charInfo = Game_Help_Bee.charInfo;
                    utils.FadeScene("Game", fading);
                });
                resultButtonList.Add(helpButton);

                ShowButton();
                return;
            }
            else
            {
                // 無花，但沒錯字且有剩時間
                if (currentSecond >= 0 && wrongCount == 0)
                {
                    // currentSecond is -1 after a timeout, so this bonus needs the time to be left
                    // over and no wrong first answer.
                    bonusMoney = 80;
                }
            }
        }
        else
        {
            // IndexOf returns 0 only when the string starts with "!"; Replace then removes every
            // "!" to form the lookup key.
            if (radical.IndexOf("!") == 0)
            {
                Image img = resultPanel.transform.Find("Panel_Radical/Image").GetComponent<Image>();
                string radicalString = radical.Replace("!", "");
                if (system.gameDataDict.ContainsKey(radicalString))
                {
                    string url = system.gameDataDict[radicalString];
                    // The image shows up only after it has loaded, possibly after the panel is
                    // already visible.
                    utils.LoadImage(url, delegate (Sprite sprite)
                    {
                        img.sprite = sprite;
                        img.preserveAspect = true;
                        img.gameObject.SetActive(true);
                    });
                }
            }
            else
            {
                resultPanel.transform.Find("Panel_Radical/Text_Radical").GetComponent<Text>().text = radical;
            }
            // One captured variable shared by all character buttons and the word panel, so the
            // word panel plays the last shown word.
            CharInfo currentCharInfo = null;
            Transform[] resultParents = new Transform[] {
                    resultPanel.transform.Find("Panel_Right"),
                    resultPanel.transform.Find("Panel_Wrong"),
                    resultPanel.transform.Find("Panel_Other")
                };
            // Kept in the same order as resultParents, so list i lands under parent i.
            List<List<CharInfo>> resultCharList = new List<List<CharInfo>>();
            resultCharList.Add(rightCharList);
            resultCharList.Add(wrongCharList);
            resultCharList.Add(otherCharList);
            Text wordText = resultPanel.transform.Find("Panel_Word/Text_Word").GetComponent<Text>();
            Text wordText2 = resultPanel.transform.Find("Panel_Word/Text_Word2").GetComponent<Text>();
            for (int i = 0; i < resultCharList.Count; i++)
            {
                for (int j = 0; j < resultCharList[i].Count; j++)
                {
                    CharInfo charInfo = resultCharList[i][j];
                    // Buttons start inactive and are revealed one by one in ShowButton.
                    GameObject button = GameObject.Instantiate(resultButtonPrefabs[i % 2]);
                    button.transform.SetParent(resultParents[i]);
                    button.transform.localScale = Vector3.one;
                    button.transform.Find("Text").GetComponent<Text>().text = charInfo.text;
                    button.GetComponent<Button>().onClick.AddListener(delegate
                    {
                        // The word panel is hidden first and shown again only when the clicked
                        // entry has a word.
                        wordText.transform.parent.gameObject.SetActive(false);
                        if (charInfo.word != null && charInfo.word != "")
                        {
                            wordText.transform.parent.gameObject.SetActive(true);
                            wordText.text = charInfo.word;
                            currentCharInfo = charInfo;
                            // [JIRL-2750] 徵課：破音處理
                            if (brokenDict.ContainsKey(charInfo.word))
                            {
                                wordText2.gameObject.SetActive(true);
                                List<string> brokens = brokenDict[charInfo.word];
                                for (int k = 0; k < brokens.Count; k++)
                                {
                                    if (k == 0)
                                    {
                                        wordText.text = charInfo.word[0].ToString() + "   ";
                                        wordText.font = brokens[k] == "" || !fontDict.ContainsKey(brokens[k]) ? fonts[0] : fontDict[brokens[k]];
                                    }
                                    else
                                    {
                                        // Unlike the Bee layout, the second character goes to a
                                        // separate fixed text object.
                                        wordText2.text = "   " + charInfo.word[1].ToString();
                                        wordText2.font = brokens[k] == "" || !fontDict.ContainsKey(brokens[k]) ? fonts[0] : fontDict[brokens[k]];
                                    }
                                }
                            }
                            else
                            {
                                // Restores the default font and hides the second text, which an
                                // earlier click on a word with pronunciation fonts may have
                                // changed.
                                wordText.font = fonts[0];
                                wordText2.gameObject.SetActive(false);
                            }
                        }
                        // Plays the entry's own pinyin even when it has no word to show.
                        audioManager.PlaySound(charInfo.pinyin);
                    });
                    button.SetActive(false);
                }
            }
            wordText.transform.parent.GetComponent<Button>().onClick.AddListener(delegate
            {
                if (currentCharInfo != null && currentCharInfo.wordPinyin != "")
                {
                    audioManager.PlaySound(currentCharInfo.wordPinyin);
                }
            });

            // 助教兔子
            if (userInfo.Room.gameCode == "Help_Rabbit")
            {
                // 挑戰題
                if (bonusCharList.Count > 0)
                {
                    // In help mode the challenge button is relabelled and opens a help Bee round
                    // on a random bonus character.
                    Button bonusButton = resultPanel.transform.Find("Panel/Button_Bonus").GetComponent<Button>();
                    bonusButton.transform.Find("Text").GetComponent<Text>().text = "挑戰題說明";
                    bonusButton.onClick.AddListener(delegate
                    {
                        audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
                        userInfo.Room.gameCode = "Help_Bee";
                        // Random.Range with an int upper bound excludes it. The button is set up
                        // only when bonusCharList has an entry to pick.
                        Game_Help_Bee.charInfo = bonusCharList[Random.Range(0, bonusCharList.Count)];
                        utils.FadeScene("Game", fading);
                    });
                    resultButtonList.Add(bonusButton);
                }
                // 換角色
                Button helpButton = resultPanel.transform.Find("Panel/Button_Help").GetComponent<Button>();
                helpButton.onClick.AddListener(delegate
                {
                    audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
                    userInfo.Room.gameCode = "Rabbit";
                    utils.FadeScene("Game", fading);
                });
                resultButtonList.Add(helpButton);

                // Returning here skips the statistics for the help Rabbit round.
                ShowButton();
                return;
            }
            else
            {
                float total = allCount;
                // With 9 right out of 10, percent is 0.9, which meets the default 0.9 threshold
                // for the challenge button.
                float percent = rightCount / total;

                // 重玩
                Button replayButton = resultPanel.transform.Find("Panel/Button_Replay").GetComponent<Button>();
                replayButton.onClick.AddListener(delegate
                {
                    audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
                    // Replay reloads Rabbit without NextQuestion, so the same question is played
                    // again.
                    userInfo.Room.gameCode = "Rabbit";
                    utils.FadeScene("Game", fading);
                });
                resultButtonList.Add(replayButton);
                // 前進下一課或換角色
                Button nextButton = resultPanel.transform.Find("Panel/Button_Next").GetComponent<Button>();
                nextButton.onClick.AddListener(delegate
                {
                    audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
                    userInfo.Room.gameCode = "Rabbit";
                    userInfo.NextQuestion();
                    utils.FadeScene("Game", fading);
                });
                resultButtonList.Add(nextButton);

                // 挑戰題
                if (percent >= system.GetFloat("bonus_percent", 0.9f) && bonusCharList.Count > 0)
                {
                    Button bonusButton = resultPanel.transform.Find("Panel/Button_Bonus").GetComponent<Button>();
                    bonusButton.onClick.AddListener(delegate
                    {
                        audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
                        userInfo.Room.gameCode = "Bee";
                        // The bonus Bee round uses one bonus character picked at random.
                        Game_Bee.charInfo = bonusCharList[Random.Range(0, bonusCharList.Count)];
                        utils.FadeScene("Game", fading);
                    });
                    resultButtonList.Add(bonusButton);
                }
            }
        }

        // bonusMoney is added here because ShowButton applies it through AdjustMoney only after a
        // delay, so totalMoney does not include it yet.
        int money = totalMoney + bonusMoney;
        ShowButton();

        JSONObject json = new JSONObject(JSONObject.Type.OBJECT);
        json.AddField("game_code", userInfo.Room.gameCode);
        // The stage is stored as a string and converted to an index into the system's question
        // list.
        json.AddField("stage", system.quesions[System.Convert.ToInt32(userInfo.Room.stage)]["name"].str);
        json.AddField("level", userInfo.Room.level);
        json.AddField("semester", userInfo.Room.semester);
        // Lesson "15" is sent as a fixed label instead of the number.
        json.AddField("lesson", userInfo.Room.lesson == "15" ? "全" : userInfo.Room.lesson);
        json.AddField("game_code", userInfo.Room.gameCode);
        json.AddField("second", Time.time - startTime);
        json.AddField("money", money);
        json.AddField("history", answerJSONs);
        // Only the Bee and plain Rabbit paths reach this request.
        Singleton<Restful>.Instance.RequestAsync("statistic/create", json);
    }

    // 結果按鈕文字出現
    void ShowButton()
    {
        // Steps are timed from this call: the coin at 0.5 s, then the money and everything else
        // counted from 0.8 s.
        actionManager.StartDelayProcess(0.5f, delegate
        {
            resultPanel.transform.Find("Image_Coin").gameObject.SetActive(true);
        });
        actionManager.StartDelayProcess(0.8f, delegate
        {
            // This local shadows the field; the panel shows totalMoney as it is at this moment,
            // before any delayed bonus.
            Text moneyText = resultPanel.transform.Find("Text_Money").GetComponent<Text>();
            moneyText.text = totalMoney.ToString("#,0");
            moneyText.gameObject.SetActive(true);
            float time = 0.8f;
            if (userInfo.Room.gameCode == "Bee" || userInfo.Room.gameCode == "Help_Bee")
            {
                // 無花，但沒錯字且有剩時間
                if (currentSecond >= 0 && wrongCount == 0)
                {
                    actionManager.StartDelayProcess(time, delegate
                    {
                        resultPanel.transform.Find("Text_BonusTitle").gameObject.SetActive(true);
                        actionManager.StartDelayProcess(0.4f, delegate
                        {
                            resultPanel.transform.Find("Text_BonusTitle/Text_Bonus").gameObject.SetActive(true);
                            AdjustMoney(bonusMoney);
                        });
                    });
                    time += 0.8f;
                }
                // 文字出現
                for (int i = 0; i < rightCharList.Count + wrongCharList.Count; i++)
                {
                    // Each honey is revealed 0.15 s after the previous one: five characters after
                    // a bonus appear from 1.6 s to 2.2 s and the buttons at 2.75 s.
                    GameObject honey = resultPanel.transform.Find("Panel_Honey/Panel_" + (i + 1) + "/Panel").gameObject;
                    actionManager.StartDelayProcess(time, delegate
                    {
                        honey.SetActive(true);
                    });
                    time += 0.15f;
                }
                time += 0.4f;
            }
            else
            {
                resultPanel.transform.Find("Panel_Text").gameObject.SetActive(true);
                foreach (Transform parent in new Transform[] {resultPanel.transform.Find("Panel_Right"),
                    resultPanel.transform.Find("Panel_Wrong"), resultPanel.transform.Find("Panel_Other")})
                {
                    // 文字出現
                    foreach (Transform obj in parent.transform)
                    {
                        // A fresh local per child keeps each delayed step on its own object.
                        GameObject charObejct = obj.gameObject;
                        actionManager.StartDelayProcess(time, delegate
                        {
                            charObejct.SetActive(true);
                        });
                        time += 0.15f;
                    }
                }
            }
            // Buttons appear only after every character is revealed.
            actionManager.StartDelayProcess(time, delegate
            {
                foreach (Button button in resultButtonList)
                {
                    button.gameObject.SetActive(true);
                }
            });
        });
    }

    // 離開遊戲
    public void Exit()
    {
        audioManager.StopAllSound();
        audioManager.ClearPreloadSound();
        // currentGame must be set, since Exit calls it without a check.
        currentGame.Stop();
        userInfo.Room.Clear();
        utils.FadeScene("Main", fading);
        // Runs after the fade to the main scene has been requested.
        Resources.UnloadUnusedAssets();
    }
}
