/*
 * Runs a round in which a rabbit pops out of one of six holes carrying a character, and the player
 * taps it or lets it pass, depending on whether the character is right or wrong for the shown
 * radical. Start turns the question JSON into right and wrong CharInfo entries and builds a
 * shuffled questionList with no character twice in a row where possible. It then shows the radical
 * and preloads every sound one after another before the first question. CreateQuestion places the
 * current character in a new hole and makes the rabbit jump. The rabbit times out after
 * rabbitJumpCount animations. Answer scores the tap or timeout and schedules the next question or
 * GameOver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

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

    private List<string>[] wordLists = new List<string>[2]
    {
            new List<string>(),
            new List<string>()
    };

    /// <summary>
    /// Order of play. Its entries are shared references to right or wrong list items, and
    /// currentQuestionIndex walks through it.
    /// </summary>
    private List<CharInfo> questionList = new List<CharInfo>();

    /// <summary>
    /// Hole of the current rabbit. It starts at -1 so the first question may use any of the six
    /// holes.
    /// </summary>
    private int answerIndex = -1;

    /// <summary>
    /// Fixed amount added for a correct tap and taken away for a wrong tap.
    /// </summary>
    private int money = 40;

    private int currentQuestionIndex;

    private JSONObject questionJSON;

    private string radical;

    /// <summary>
    /// True when the current character is a wrong one, so letting the rabbit time out is the
    /// correct response.
    /// </summary>
    private bool answerIgnore;

    private int rabbitJumpCount;

    private void Start()
    {
        if (gameMain)
        {
            gameMain.SetMainColor(Color.white);
        }
        // Both the answer image's parent button and the rabbit's button answer for the same hole.
        // The index is copied into a local so each closure keeps its own hole number instead of
        // the final loop value.
        for (int i = 0; i < answerImages.Length; i++)
        {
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
        // Room speed 1, 2 and 3 give 2, 3 and 5 rabbit animations before timeout, so a higher
        // speed gives a longer window here.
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
        // Pinyin is set only when charDict knows the character. Otherwise it stays unset and the
        // sound preload for it is skipped later.
        for (int i = 0; i < questionJSON["right"].list.Count; i++)
        {
            CharInfo charInfo = new CharInfo();
            charInfo.text = questionJSON["right"].list[i].str;
            charInfo.isRight = true;
            if (systemManager.charDict.ContainsKey(charInfo.text))
            {
                charInfo.pinyin = systemManager.charDict[charInfo.text].pinyin;
            }
            rightCharList.Add(charInfo);
        }
        // In "wrong", each key is the character and its number is an error type, which
        // CreateHistory later reports as "count".
        for (int i = 0; i < questionJSON["wrong"].keys.Count; i++)
        {
            CharInfo charInfo = new CharInfo();
            charInfo.text = questionJSON["wrong"].keys[i];
            charInfo.isRight = false;
            charInfo.errType = (int)questionJSON["wrong"][charInfo.text].n;
            if (systemManager.charDict.ContainsKey(charInfo.text))
            {
                charInfo.pinyin = systemManager.charDict[charInfo.text].pinyin;
            }
            wrongCharList.Add(charInfo);
        }
        // "word" holds two maps, index 0 for right characters and index 1 for wrong ones. Each map
        // links a character to a word whose pinyin is also preloaded.
        if (questionJSON.HasField("word"))
        {
            for (int i = 0; i < questionJSON["word"][0].keys.Count; i++)
            {
                string key = questionJSON["word"][0].keys[i];
                string word = questionJSON["word"][0][key].str;
                // Collects every position holding this character, so all duplicates in the list
                // get the same word.
                int[] indexes = (from x in rightCharList.Select((x, index) => x.text == key ? index : -1)
                                 where x != -1
                                 select x).ToArray();
                for (int j = 0; j < indexes.Length; j++)
                {
                    int charIndex = indexes[j];
                    rightCharList[charIndex].word = word;
                    if (systemManager.wordDict.ContainsKey(word))
                    {
                        rightCharList[charIndex].wordPinyin = systemManager.wordDict[word].pinyin;
                    }
                }
            }
            for (int i = 0; i < questionJSON["word"][1].keys.Count; i++)
            {
                string key = questionJSON["word"][1].keys[i];
                string word = questionJSON["word"][1][key].str;
                int[] indexes = (from x in wrongCharList.Select((x, index) => x.text == key ? index : -1)
                                 where x != -1
                                 select x).ToArray();
                for (int j = 0; j < indexes.Length; j++)
                {
                    int charIndex = indexes[j];
                    wrongCharList[charIndex].word = word;
                    if (systemManager.wordDict.ContainsKey(word))
                    {
                        wrongCharList[charIndex].wordPinyin = systemManager.wordDict[word].pinyin;
                    }
                }
            }
        }
        // Bonus data attaches only to right characters. Later, Game's bonusCharList gets every
        // question entry that carries it.
        if (questionJSON.HasField("bonus"))
        {
            for (int i = 0; i < questionJSON["bonus"].keys.Count; i++)
            {
                string key = questionJSON["bonus"].keys[i];
                int[] indexes = (from x in rightCharList.Select((x, index) => x.text == key ? index : -1)
                                 where x != -1
                                 select x).ToArray();
                for (int j = 0; j < indexes.Length; j++)
                {
                    int charIndex = indexes[j];
                    rightCharList[charIndex].bonusJSON = questionJSON["bonus"][key];
                }
            }
        }
        // question_right items are drawn from right characters and the rest from wrong ones. With
        // the defaults that is 6 right and 4 wrong.
        int question_max = Singleton<SystemManager>.Instance.GetInt("question_max", 10);
        int question_right = Singleton<SystemManager>.Instance.GetInt("question_right", 6);
        List<CharInfo> list = new List<CharInfo>();
        bool retry = true;
        while (retry)
        {
            retry = false;
            // Both source lists must be non-empty because they are indexed modulo their counts.
            // For example, two right characters A and B fill the six right slots as A, B, A, B, A,
            // B.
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
            // Draws question_max items at random without replacement. Each pick is redrawn while
            // it matches the previous character.
            for (int j = 0; j < question_max; j++)
            {
                CharInfo charInfo;
                // Never put the same character twice in a row, unless no order can avoid it.
                do
                {
                    charInfo = list[rand.Next(list.Count)];
                }
                while (canAvoidRepeats && questionList.Count > 0 && charInfo.text == questionList.Last().text);
                questionList.Add(charInfo);
                // Removes one occurrence. Duplicates of the same character stay available for
                // later picks.
                list.Remove(charInfo);
                // With one item or none left, or when repeats are allowed, no dead end is possible.
                if (list.Count <= 1 || !canAvoidRepeats)
                {
                    continue;
                }
                // Checks whether every remaining item has the same text. If so, the rest would
                // have to repeat, for example a remaining list of A and A, so the whole shuffle is
                // thrown away and rebuilt.
                string text = list[0].text;
                int k;
                for (k = 1; k < list.Count && list[k].text == text; k++)
                {
                }
                if (k == list.Count)
                {
                    // Both lists are cleared because the next pass of the while loop refills list
                    // from scratch and questionList must start empty.
                    list.Clear();
                    questionList.Clear();
                    retry = true;
                    break;
                }
            }
        }
        // A leading "!" marks the radical as an image id, not text. The sprite loads
        // asynchronously and the image appears only in the callback. An id missing from
        // gameDataDict leaves both image and text unset.
        if (radical.IndexOf("!") == 0)
        {
            Image img = radicalText.transform.parent.Find("Image").GetComponent<Image>();
            string id = radical.Replace("!", "");
            if (systemManager.gameDataDict.ContainsKey(id))
            {
                string url = systemManager.gameDataDict[id];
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
        // Passes the radical, the bonus entries and the question count to Game. A bonus character
        // that appears twice in questionList is added twice.
        if (gameMain)
        {
            gameMain.radical = radical;
            for (int i = 0; i < questionList.Count; i++)
            {
                if (questionList[i].bonusJSON != null)
                {
                    gameMain.bonusCharList.Add(questionList[i]);
                }
            }
            gameMain.allCount = questionList.Count;
        }
        // Each queued action starts one preload, and its completion callback dequeues and runs the
        // next. Loads therefore happen one at a time, and the game starts only after the last one
        // finishes.
        Queue<UnityAction> actionQ = new Queue<UnityAction>();
        for (int i = 0; i < questionList.Count; i++)
        {
            string name = questionList[i].pinyin;
            if (!string.IsNullOrEmpty(name))
            {
                actionQ.Enqueue(delegate
                {
                    audioManager.PreloadSound(name, delegate (bool result)
                    {
                        if (!result)
                        {
                            // When the preload reports failure, the sound is loaded from the
                            // Resources path under the same name instead.
                            audioManager.PreloadResourceSound("Sounds/Game/Char/" + name, name);
                        }
                        actionQ.Dequeue()();
                    });
                });
                // Word audio is queued only inside the branch for a character that has pinyin.
                string wordPinyin = questionList[i].wordPinyin;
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
        string intro = "";
        // This action is always queued last, so the first Dequeue below never finds the queue
        // empty. It starts the first question after the intro sound, or after a one-second delay.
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
        // Starts the chain. All later steps are dequeued from the preload callbacks.
        actionQ.Dequeue()();
    }

    private void Update()
    {
    }

    /// <summary>
    /// Shows questionList[currentQuestionIndex] in a hole different from the previous one and plays
    /// the rabbit animations. The jump chain ends by calling Answer with a timeout.
    /// </summary>
    protected override void CreateQuestion()
    {
        base.CreateQuestion();
        reaction = "";
        int nextIndex;
        // Redraws until the hole differs from the last one, so the rabbit never reappears in the
        // same hole twice in a row.
        do
        {
            nextIndex = rand.Next(6);
        }
        while (nextIndex == answerIndex);
        answerIndex = nextIndex;
        CharInfo charInfo = questionList[currentQuestionIndex];
        answerIgnore = !charInfo.isRight;
        answerTexts[answerIndex].text = charInfo.text;
        answerImages[answerIndex].transform.parent.gameObject.SetActive(true);
        actionManager.StopAnimation(answerImages[answerIndex].GetComponent<Animation>(), true, "answer_fadeout");
        // question is stored so CreateHistory can record the character shown.
        question = charInfo.text;
        actionManager.StopAnimation(rabbitAnims[answerIndex], true, "rabbit_up_2");
        int jumpCount = 0;
        UnityAction jumpAction = null;
        // Each finished animation calls this again. With rabbitJumpCount 3: rise, then count 1 and
        // jump, then count 2 and go down, then count 3 and time out. With 2, the rabbit rises,
        // goes down, then times out.
        jumpAction = delegate
        {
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
        // The character's sound plays alongside the rise. Replay uses the same pinyin.
        audioManager.PlaySound(charInfo.pinyin, null);
    }

    /// <summary>
    /// Handles both a tap on hole index and a timeout. Input stays off until the delayed step moves
    /// on, so only one answer counts per question.
    /// </summary>
    private void Answer(int index, bool timeout = false)
    {
        if (gameMain)
        {
            gameMain.StopCountDown();
        }
        eventSystem.enabled = false;
        // Reaction is "0" for a timeout and "1" for a tap.
        reaction = timeout ? "0" : "1";
        actionManager.StopAnimation(rabbitAnims[answerIndex], false, "");
        float delay = 0.5f;
        // The response is correct when a wrong character times out or a right character is tapped.
        // Both cases call Right, but only the tap earns money and plays the rabbit's right
        // animation.
        if (answerIgnore == timeout)
        {
            if (answerIgnore)
            {
                if (gameMain)
                {
                    gameMain.Right(true);
                }
                actionManager.PlayAnimation(answerImages[index].GetComponent<Animation>(), "answer_fadeout");
            }
            else
            {
                if (gameMain)
                {
                    gameMain.Right(true);
                }
                if (gameMain)
                {
                    gameMain.rightCharList.Add(questionList[currentQuestionIndex]);
                }
                audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick, -1f);
                rabbitRightMoney.text = "+" + money;
                if (gameMain)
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
                // The base half-second wait grows to 1.5 seconds so the reward animation can
                // finish before the next rabbit.
                delay += 1f;
            }
            SaveQuestion();
            // After the wait it re-enables input and advances the index. It ends the game after
            // the last entry, or hides this hole and shows the next question.
            actionManager.StartDelayProcess(delay, delegate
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
            return;
        }
        else if (timeout)
        {
            // A right character that was let pass counts as wrong. It goes to Game's otherCharList
            // with no money change.
            if (gameMain)
            {
                gameMain.Wrong(true);
            }
            if (gameMain)
            {
                gameMain.otherCharList.Add(questionList[currentQuestionIndex]);
            }
            actionManager.PlayAnimation(answerImages[index].GetComponent<Animation>(), "answer_fadeout");
        }
        else
        {
            // A wrong character that was tapped costs money and goes to Game's wrongCharList.
            if (gameMain)
            {
                gameMain.Wrong(true);
            }
            if (gameMain)
            {
                gameMain.wrongCharList.Add(questionList[currentQuestionIndex]);
            }
            rabbitWrongMoney.text = "-" + money;
            if (gameMain)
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
            delay += 1f;
        }
        SaveQuestion();
        actionManager.StartDelayProcess(delay, delegate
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

    /// <summary>
    /// Records the room speed as "difficult", the radical as "question" and the character shown as
    /// "param_1". When the game was not a success, it adds that character's error type as "count".
    /// </summary>
    public override JSONObject CreateHistory()
    {
        int speed = Singleton<UserInfo>.Instance.Room.speed;
        JSONObject json = new JSONObject();
        json.AddField("difficult", speed);
        json.AddField("question", radical);
        json.AddField("param_1", question);
        json.AddField("reaction", reaction);
        if (gameMain && !gameMain.isSuccess)
        {
            json.AddField("count", questionList[currentQuestionIndex].errType);
        }
        return json;
    }

    /// <summary>
    /// Stops the sounds, animations, tweens and delayed processes started through the managers, and
    /// clears preloaded sounds, before disabling the component.
    /// </summary>
    public override void Stop()
    {
        audioManager.StopAllSound();
        audioManager.ClearPreloadSound();
        actionManager.StopAllAnimation();
        actionManager.StopAllTween();
        actionManager.StopAllProcess();
        enabled = false;
    }

    /// <summary>
    /// The button stays disabled until the sound's completion callback, so replays cannot overlap.
    /// </summary>
    public override void Replay(Button btn)
    {
        btn.interactable = false;
        audioManager.PlaySound(questionList[currentQuestionIndex].pinyin, delegate
        {
            btn.interactable = true;
        });
    }

    public override void Timeout()
    {
    }

    /// <summary>
    /// Only hands the end of the round to Game when one is registered.
    /// </summary>
    public override void GameOver()
    {
        if (gameMain)
        {
            gameMain.GameOver();
        }
    }
}
