using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Rabbit round: each question shows one character on a random rabbit slot; tapping a right
/// character or letting a wrong one pass counts as correct.
/// </summary>
public class Game_Rabbit : GameBase
{
    [SerializeField]
    private Image[] answerImages = new Image[6];

    [SerializeField]
    private Text[] answerTexts = new Text[6];

    [SerializeField]
    private Animation[] rabbitAnims = new Animation[6];

    [SerializeField]
    private Animation[] rabbitEarAnims = new Animation[6];

    [SerializeField]
    private Animation rabbitRightAnim;

    [SerializeField]
    private Animation rabbitWrongAnim;

    [SerializeField]
    private Text rabbitRightMoney;

    [SerializeField]
    private Text rabbitWrongMoney;

    [SerializeField]
    private Text radicalText;

    private List<CharInfo> rightCharList = new List<CharInfo>();

    private List<CharInfo> wrongCharList = new List<CharInfo>();

    /// <summary>
    /// Index 0 and 1 are never read; word data is applied straight onto the right and wrong
    /// CharInfo lists.
    /// </summary>
    private List<string>[] wordLists = new List<string>[2]
    {
            new List<string>(),
            new List<string>()
    };

    private List<CharInfo> questionList = new List<CharInfo>();

    /// <summary>
    /// Starts at -1 so the first question may pick any of the six slots; later questions never
    /// reuse the previous slot.
    /// </summary>
    private int answerIndex = -1;

    /// <summary>
    /// Coin amount both won on a correct tap and lost on a wrong tap.
    /// </summary>
    private int money = 40;

    private int currentQuestionIndex;

    private JSONObject questionJSON;

    private string radical;

    private bool answerIgnore;

    private int rabbitJumpCount;

    private void Start()
    {
        if ((bool)(UnityEngine.Object)gameMain)
        {
            gameMain.SetMainColor(Color.white);
        }
        for (int i = 0; i < answerImages.Length; i++)
        {
            // Copy of the loop variable so each listener keeps its own slot index.
            int index = i;
            answerImages[i].transform.parent.GetComponent<Button>().onClick.AddListener(delegate
            {
                Answer(index);
            });
            rabbitAnims[i].GetComponent<Button>().onClick.AddListener(delegate
            {
                Answer(index);
            });
        }
        // Number of animation steps before a rabbit times out; speeds other than 1 to 3 leave it
        // at 0, and then the increment never equals it, so the rabbit never times out.
        switch (Singleton<UserInfo>.Instance.Room.speed)
        {
            case 1:
                rabbitJumpCount = 2;
                break;
            case 2:
                rabbitJumpCount = 3;
                break;
            case 3:
                rabbitJumpCount = 5;
                break;
        }
        questionJSON = Singleton<UserInfo>.Instance.GetQuestion();
        radical = questionJSON["radical"].str;
        for (int j = 0; j < questionJSON["right"].list.Count; j++)
        {
            CharInfo charInfo = new CharInfo();
            charInfo.text = questionJSON["right"].list[j].str;
            charInfo.isRight = true;
            if (systemManager.charDict.ContainsKey(charInfo.text))
            {
                charInfo.pinyin = systemManager.charDict[charInfo.text].pinyin;
            }
            rightCharList.Add(charInfo);
        }
        // Wrong characters come as object keys whose numeric value is the error type later written
        // to history.
        for (int k = 0; k < questionJSON["wrong"].keys.Count; k++)
        {
            CharInfo charInfo2 = new CharInfo();
            charInfo2.text = questionJSON["wrong"].keys[k];
            charInfo2.isRight = false;
            charInfo2.errType = (int)questionJSON["wrong"][charInfo2.text].n;
            if (systemManager.charDict.ContainsKey(charInfo2.text))
            {
                charInfo2.pinyin = systemManager.charDict[charInfo2.text].pinyin;
            }
            wrongCharList.Add(charInfo2);
        }
        if (questionJSON.HasField("word"))
        {
            for (int l = 0; l < questionJSON["word"][0].keys.Count; l++)
            {
                string key = questionJSON["word"][0].keys[l];
                string str = questionJSON["word"][0][key].str;
                // Indexes of every right character equal to the key, so duplicate characters all
                // receive the word.
                int[] array = (from x in rightCharList.Select((CharInfo x, int index) => (!(x.text == key)) ? (-1) : index)
                               where x != -1
                               select x).ToArray();
                for (int m = 0; m < array.Count(); m++)
                {
                    int num = array[m];
                    rightCharList[num].word = str;
                    if (systemManager.wordDict.ContainsKey(str))
                    {
                        rightCharList[num].wordPinyin = systemManager.wordDict[str].pinyin;
                    }
                }
            }
            for (int n = 0; n < questionJSON["word"][1].keys.Count; n++)
            {
                string key2 = questionJSON["word"][1].keys[n];
                string str2 = questionJSON["word"][1][key2].str;
                int[] array2 = (from x in wrongCharList.Select((CharInfo x, int index) => (!(x.text == key2)) ? (-1) : index)
                                where x != -1
                                select x).ToArray();
                for (int num2 = 0; num2 < array2.Count(); num2++)
                {
                    int num3 = array2[num2];
                    wrongCharList[num3].word = str2;
                    if (systemManager.wordDict.ContainsKey(str2))
                    {
                        wrongCharList[num3].wordPinyin = systemManager.wordDict[str2].pinyin;
                    }
                }
            }
        }
        if (questionJSON.HasField("bonus"))
        {
            for (int num4 = 0; num4 < questionJSON["bonus"].keys.Count; num4++)
            {
                string key3 = questionJSON["bonus"].keys[num4];
                int[] array3 = (from x in rightCharList.Select((CharInfo x, int index) => (!(x.text == key3)) ? (-1) : index)
                                where x != -1
                                select x).ToArray();
                for (int num5 = 0; num5 < array3.Count(); num5++)
                {
                    int num6 = array3[num5];
                    rightCharList[num6].bonusJSON = questionJSON["bonus"][key3];
                }
            }
        }
        // With the defaults, 6 right and 4 wrong picks make a 10-question round; right and wrong
        // lists cycle by modulo when shorter, and an empty list would throw here.
        int question_max = Singleton<SystemManager>.Instance.GetInt("question_max", 10);
        int question_right = Singleton<SystemManager>.Instance.GetInt("question_right", 6);
        List<CharInfo> list = new List<CharInfo>();
        bool retry = true;
        while (retry)
        {
            retry = false;
            for (int i = 0; i < question_right; i++)
            {
                list.Add(rightCharList[i % rightCharList.Count]);
            }
            for (int i = 0; i < question_max - question_right; i++)
            {
                list.Add(wrongCharList[i % wrongCharList.Count]);
            }
            // An order without repeats exists only when no character fills more than half the
            // round, such as one right character six times in ten.
            bool canAvoidRepeats = list.GroupBy(x => x.text).Max(g => g.Count()) <= (list.Count + 1) / 2;
            for (int j = 0; j < question_max; j++)
            {
                CharInfo charInfo3;
                // Never put the same character twice in a row, unless no order can avoid it.
                do
                {
                    charInfo3 = list[rand.Next(list.Count)];
                }
                while (canAvoidRepeats && questionList.Count > 0 && charInfo3.text == questionList.Last().text);
                questionList.Add(charInfo3);
                list.Remove(charInfo3);
                // With one item or none left, or when repeats are allowed, no dead end is possible.
                if (list.Count <= 1 || !canAvoidRepeats)
                {
                    continue;
                }
                // If every remaining item has the same text, the next pick would have to repeat
                // the last one and the do-loop would spin forever, so the whole draw restarts. For
                // example, a pool of A, A after picking A leaves only A.
                string text = list[0].text;
                int k;
                for (k = 1; k < list.Count && !(list[k].text != text); k++)
                {
                }
                if (k == list.Count)
                {
                    list.Clear();
                    questionList.Clear();
                    retry = true;
                    break;
                }
            }
        }
        // A leading "!" marks the radical as an image key in gameDataDict instead of display text.
        if (radical.IndexOf("!") == 0)
        {
            Image img = radicalText.transform.parent.Find("Image").GetComponent<Image>();
            string text2 = radical.Replace("!", "");
            if (systemManager.gameDataDict.ContainsKey(text2))
            {
                string url = systemManager.gameDataDict[text2];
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
            radicalText.text = radical;
        }
        radicalText.transform.parent.gameObject.SetActive(true);
        if ((bool)(UnityEngine.Object)gameMain)
        {
            gameMain.radical = radical;
            for (int l = 0; l < questionList.Count; l++)
            {
                if (questionList[l].bonusJSON != null)
                {
                    gameMain.bonusCharList.Add(questionList[l]);
                }
            }
            gameMain.allCount = questionList.Count;
        }
        // Sounds preload one at a time: each completion callback dequeues and runs the next
        // action, and the last action starts the first question.
        Queue<UnityAction> actionQ = new Queue<UnityAction>();
        for (int m = 0; m < questionList.Count; m++)
        {
            string name = questionList[m].pinyin;
            if (!string.IsNullOrEmpty(name))
            {
                actionQ.Enqueue(delegate
                {
                    audioManager.PreloadSound(name, delegate (bool result)
                    {
                        if (!result)
                        {
                            audioManager.PreloadResourceSound("Sounds/Game/Char/" + name, name);
                        }
                        actionQ.Dequeue()();
                    });
                });
                string wordPinyin = questionList[m].wordPinyin;
                if (!string.IsNullOrEmpty(wordPinyin))
                {
                    actionQ.Enqueue(delegate
                    {
                        audioManager.PreloadSound(wordPinyin, delegate (bool result)
                        {
                            if (!result)
                            {
                                audioManager.PreloadResourceSound("Sounds/Game/Word/" + wordPinyin, wordPinyin);
                            }
                            actionQ.Dequeue()();
                        });
                    });
                }
            }
        }
        // Always empty, so the first question starts after a fixed 1 second delay.
        string intro = "";
        actionQ.Enqueue(delegate
        {
            if (intro != "")
            {
                audioManager.PlaySound(intro, delegate
                {
                    CreateQuestion();
                });
            }
            else
            {
                actionManager.StartDelayProcess(1f, delegate
                {
                    CreateQuestion();
                });
            }
        });
        actionQ.Dequeue()();
    }

    private void Update()
    {
    }

    /// <summary>
    /// Shows the current question on a new slot and starts its jump chain; playing the last jump
    /// counts as a timeout.
    /// </summary>
    protected override void CreateQuestion()
    {
        base.CreateQuestion();
        reaction = "";
        int num;
        do
        {
            num = rand.Next(6);
        }
        while (num == answerIndex);
        answerIndex = num;
        CharInfo charInfo = questionList[currentQuestionIndex];
        // Wrong characters must be left alone, so for them a timeout is the correct outcome.
        answerIgnore = !charInfo.isRight;
        answerTexts[answerIndex].text = charInfo.text;
        answerImages[answerIndex].transform.parent.gameObject.SetActive(true);
        actionManager.StopAnimation(answerImages[answerIndex].GetComponent<Animation>(), true, "answer_fadeout");
        question = charInfo.text;
        actionManager.StopAnimation(rabbitAnims[answerIndex], true, "rabbit_up_2");
        int jumpCount = 0;
        UnityAction jumpAction = null;
        jumpAction = delegate
        {
            // With rabbitJumpCount 3: rabbit up, then jump, then down, then timeout on the third
            // callback.
            if (++jumpCount == rabbitJumpCount)
            {
                Answer(answerIndex, true);
            }
            else if (jumpCount + 1 == rabbitJumpCount)
            {
                actionManager.PlayAnimation(rabbitEarAnims[answerIndex], "rabbit_jump_ear");
                actionManager.PlayAnimation(rabbitAnims[answerIndex], "rabbit_down_2", jumpAction);
            }
            else
            {
                actionManager.PlayAnimation(rabbitEarAnims[answerIndex], "rabbit_jump_ear");
                actionManager.PlayAnimation(rabbitAnims[answerIndex], "rabbit_jump_2", jumpAction);
            }
        };
        rabbitAnims[answerIndex].gameObject.SetActive(true);
        actionManager.PlayAnimation(rabbitEarAnims[answerIndex], "rabbit_up_ear");
        actionManager.PlayAnimation(rabbitAnims[answerIndex], "rabbit_up_2", jumpAction);
        audioManager.PlaySound(charInfo.pinyin, null);
    }

    /// <summary>
    /// Handles a tap or a timeout. Input stays disabled until the delayed step moves to the next
    /// question or ends the game.
    /// </summary>
    private void Answer(int index, bool timeout = false)
    {
        if ((bool)(UnityEngine.Object)gameMain)
        {
            gameMain.StopCountDown();
        }
        eventSystem.enabled = false;
        reaction = (timeout ? "0" : "1");
        actionManager.StopAnimation(rabbitAnims[answerIndex], false, "");
        float num = 0.5f;
        // Correct when a tap lands on a right character (false == false) or a wrong one times out
        // (true == true).
        if (answerIgnore == timeout)
        {
            if (answerIgnore)
            {
                if ((bool)(UnityEngine.Object)gameMain)
                {
                    gameMain.Right(true);
                }
                actionManager.PlayAnimation(answerImages[index].GetComponent<Animation>(), "answer_fadeout");
            }
            else
            {
                if ((bool)(UnityEngine.Object)gameMain)
                {
                    gameMain.Right(true);
                }
                if ((bool)(UnityEngine.Object)gameMain)
                {
                    gameMain.rightCharList.Add(questionList[currentQuestionIndex]);
                }
                audioManager.PlaySound(0, -1f);
                rabbitRightMoney.text = "+" + money;
                if ((bool)(UnityEngine.Object)gameMain)
                {
                    gameMain.AdjustMoney(money);
                }
                actionManager.PlayAnimation(answerImages[index].GetComponent<Animation>(), "answer_success", delegate
                {
                    actionManager.PlayAnimation(answerImages[index].GetComponent<Animation>(), "answer_fadeout");
                });
                actionManager.StopAnimation(rabbitRightAnim, true, "fadeout");
                rabbitRightAnim.transform.parent.position = rabbitAnims[index].transform.parent.position;
                rabbitRightAnim.transform.parent.gameObject.SetActive(true);
                rabbitAnims[index].gameObject.SetActive(false);
                actionManager.DelayPlayAnimation(0.5f, rabbitRightAnim, "fadeout", delegate
                {
                    rabbitRightAnim.transform.parent.gameObject.SetActive(false);
                });
                // Extra second so the success effects finish before the next question.
                num += 1f;
            }
            SaveQuestion();
            actionManager.StartDelayProcess(num, delegate
            {
                eventSystem.enabled = true;
                currentQuestionIndex++;
                if (currentQuestionIndex >= questionList.Count)
                {
                    GameOver();
                }
                else
                {
                    answerImages[index].transform.parent.gameObject.SetActive(false);
                    rabbitAnims[index].gameObject.SetActive(false);
                    CreateQuestion();
                }
            });
            // Returns early so the shared wrong-path tail below does not run a second time.
            return;
        }
        else if (timeout)
        {
            if ((bool)(UnityEngine.Object)gameMain)
            {
                gameMain.Wrong(true);
            }
            if ((bool)(UnityEngine.Object)gameMain)
            {
                gameMain.otherCharList.Add(questionList[currentQuestionIndex]);
            }
            actionManager.PlayAnimation(answerImages[index].GetComponent<Animation>(), "answer_fadeout");
        }
        else
        {
            if ((bool)(UnityEngine.Object)gameMain)
            {
                gameMain.Wrong(true);
            }
            if ((bool)(UnityEngine.Object)gameMain)
            {
                gameMain.wrongCharList.Add(questionList[currentQuestionIndex]);
            }
            rabbitWrongMoney.text = "-" + money;
            if ((bool)(UnityEngine.Object)gameMain)
            {
                gameMain.AdjustMoney(-money);
            }
            actionManager.PlayAnimation(answerImages[index].GetComponent<Animation>(), "answer_fail", delegate
            {
                actionManager.PlayAnimation(answerImages[index].GetComponent<Animation>(), "answer_fadeout");
            });
            actionManager.StopAnimation(rabbitWrongAnim, true, "fadeout");
            rabbitWrongAnim.transform.parent.position = rabbitAnims[index].transform.parent.position;
            rabbitWrongAnim.transform.parent.gameObject.SetActive(true);
            rabbitAnims[index].gameObject.SetActive(false);
            actionManager.DelayPlayAnimation(0.5f, rabbitWrongAnim, "fadeout", delegate
            {
                rabbitWrongAnim.transform.parent.gameObject.SetActive(false);
            });
            num += 1f;
        }
        SaveQuestion();
        actionManager.StartDelayProcess(num, delegate
        {
            eventSystem.enabled = true;
            currentQuestionIndex++;
            if (currentQuestionIndex >= questionList.Count)
            {
                GameOver();
            }
            else
            {
                answerImages[index].transform.parent.gameObject.SetActive(false);
                rabbitAnims[index].gameObject.SetActive(false);
                CreateQuestion();
            }
        });
    }

    public override JSONObject CreateHistory()
    {
        int speed = Singleton<UserInfo>.Instance.Room.speed;
        JSONObject jSONObject = new JSONObject();
        jSONObject.AddField("difficult", speed);
        jSONObject.AddField("question", radical);
        jSONObject.AddField("param_1", question);
        jSONObject.AddField("reaction", reaction);
        if ((bool)gameMain && !gameMain.isSuccess)
        {
            // Only on a failed round; uses the error type of the current question, which is 0 for
            // right characters.
            jSONObject.AddField("count", questionList[currentQuestionIndex].errType);
        }
        return jSONObject;
    }

    public override void Stop()
    {
        audioManager.StopAllSound();
        audioManager.ClearPreloadSound();
        actionManager.StopAllAnimation();
        actionManager.StopAllTween();
        actionManager.StopAllProcess();
        base.enabled = false;
    }

    public override void Replay(Button btn)
    {
        btn.interactable = false;
        // The button stays disabled while the current character's sound plays.
        audioManager.PlaySound(questionList[currentQuestionIndex].pinyin, delegate
        {
            btn.interactable = true;
        });
    }

    public override void Timeout()
    {
    }

    public override void GameOver()
    {
        if ((bool)(UnityEngine.Object)gameMain)
        {
            gameMain.GameOver();
        }
    }
}
