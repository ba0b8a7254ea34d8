/*
 * Runs a timed round in which eight flower slots show text fragments. Correct fragments come from
 * the words in charInfo.bonusJSON[0] with charInfo.text removed, distractors come from
 * bonusJSON[1], and blanks fill any remaining slots. Start builds and shuffles the slot list,
 * wires the slot buttons, then preloads each word's sound one after another before starting the
 * countdown. Tapping a slot calls Answer, which scores the tap through gameMain, plays feedback
 * and, for a correct word, flies the slot to the next honey slot. The round ends when every
 * correct word is found, or when Timeout records the words still unfound.
 */
using Network;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Game_Bee : GameBase
{
    [SerializeField]
    private Animation[] answerAnims;
    [SerializeField]
    private Image[] flowerImages;
    [SerializeField]
    private Text radicalText;
    [SerializeField]
    private Sprite[] answerDisableSprites;
    [SerializeField]
    private Sprite[] flowerDisableSprites;
    [SerializeField]
    private Animation[] honeyAnims;
    [SerializeField]
    private Color textWrongColor;
    [SerializeField]
    private Color coinWrongColor;

    public static CharInfo charInfo;

    private List<AnswerInfo> answerList = new List<AnswerInfo>();
    /// <summary>
    /// Reward for a correct answer and penalty for a wrong one. Answer passes +money or -money to
    /// AdjustMoney and shows the same amount on the coin badge.
    /// </summary>
    private int money = 60;
    /// <summary>
    /// Number of correct words built in Start. The round is complete when answerCount reaches it.
    /// </summary>
    private int answerTotal = 0;
    /// <summary>
    /// Count of correct words found so far. It also selects the next honey slot, so honeyAnims
    /// needs at least answerTotal entries.
    /// </summary>
    private int answerCount = 0;
    /// <summary>
    /// Slot being answered, or -1 once its history has been saved. CreateHistory reads it to decide
    /// what to record.
    /// </summary>
    private int currentAnswerIndex;

    // Use this for initialization
    void Start()
    {
        if (gameMain)
        {
            gameMain.SetMainColor(Color.white);
        }

        for (int i = 0; i < answerAnims.Length; i++)
        {
            // A copy of the loop variable, so each listener keeps its own slot index rather than
            // the final value of i.
            int index = i;
            var btn = answerAnims[i].transform.parent.GetComponent<Button>();
            btn.onClick.AddListener(() =>
            {
                // Once all correct words are found, further taps are ignored while the round winds
                // down.
                if (answerCount >= answerTotal)
                {
                    return;
                }

                // Disabling the button makes each slot answerable only once.
                btn.interactable = false;

                Answer(index);
            });
        }

        radicalText.text = charInfo.text;

        for (int i = 0; i < charInfo.bonusJSON[0].Count; i++)
        {
            AnswerInfo info = new AnswerInfo();
            info.word = charInfo.bonusJSON[0][i].str;
            // The displayed text is the word with charInfo.text removed. pos is the 1-based
            // position of charInfo.text in the word, or 0 when it is absent, because IndexOf
            // returns -1. For example, a two-character word whose second character is
            // charInfo.text gets pos 2.
            info.text = info.word.Replace(charInfo.text, "");
            info.pos = info.word.IndexOf(charInfo.text) + 1;
            info.answer = true;
            // Pinyin is only filled for words found in the word dictionary. Without it, the word
            // gets no sound-preload step below.
            if (systemManager.wordDict.ContainsKey(info.word))
            {
                info.wordPinyin = systemManager.wordDict[info.word].pinyin;
            }

            answerList.Add(info);
            answerTotal++;
        }

        for (int i = 0; i < charInfo.bonusJSON[1].Count; i++)
        {
            AnswerInfo info = new AnswerInfo();
            info.text = charInfo.bonusJSON[1][i].str;
            info.answer = false;

            answerList.Add(info);
        }

        {
            // Pads with blank entries up to eight slots. With more than eight entries, count is
            // negative, nothing is added, and only the first eight after shuffling are shown.
            int count = 8 - answerList.Count;
            for (int i = 0; i < count; i++)
            {
                answerList.Add(new AnswerInfo());
            }
        }

        // Ordering by a fresh random Guid per entry shuffles the list, so each word lands in a
        // random slot.
        answerList = answerList.OrderBy(n => Guid.NewGuid()).ToList();

        for (int i = 0; i < 8; i++)
        {
            AnswerInfo info = answerList[i];
            // Blank padding entries hide their whole slot.
            if (info.text == null || info.text == "")
            {
                answerAnims[i].transform.parent.gameObject.SetActive(false);
            }
            else
            {
                answerAnims[i].transform.Find("Text").GetComponent<Text>().text = info.text;
                answerAnims[i].transform.parent.gameObject.SetActive(true);
            }

            // question collects the eight slot texts in shuffled order; blank slots add nothing.
            question += info.text;
        }

        // Sounds load as a chain. Each preload callback dequeues and runs the next action, and the
        // last action starts the countdown. With two pinyin words, the queue is [preload1,
        // preload2, countdown], so the timer starts only after both callbacks have run.
        Queue<UnityAction> actionQ = new Queue<UnityAction>();

        for (int i = 0; i < answerList.Count; i++)
        {
            string wordPinyin = answerList[i].wordPinyin;
            if (wordPinyin != null && wordPinyin != "")
            {
                actionQ.Enqueue(delegate ()
                {
                    audioManager.PreloadSound(wordPinyin, (result) =>
                    {
                        if (!result)
                        {
                            // When the first preload reports failure, the bundled resource under
                            // Sounds/Game/Word is requested instead. The chain then continues
                            // either way.
                            audioManager.PreloadResourceSound("Sounds/Game/Word/" + wordPinyin, wordPinyin);
                        }
                        actionQ.Dequeue()();
                    });
                });
            }
        }

        actionQ.Enqueue(() =>
        {
            if (gameMain)
            {
                // The countdown length comes from the bonus_seconds setting, with 30 as the
                // default.
                gameMain.StartCountDown(Singleton<SystemManager>.Instance.GetInt("bonus_seconds", 30));
            }
        });

        // Starts the chain. With no pinyin words, this directly runs the countdown action.
        actionQ.Dequeue()();
    }

    // Update is called once per frame
    void Update()
    {

    }

    private void Answer(int index)
    {
        currentAnswerIndex = index;
        var info = answerList[index];
        // status 1 marks the slot as tapped. Timeout uses it to find correct words that were never
        // chosen.
        info.status = 1;
        if (info.answer)
        {
            if (gameMain)
            {
                gameMain.Right(true);
            }

            if (gameMain)
            {
                CharInfo item = new CharInfo();
                item.text = charInfo.text;
                item.word = info.word;
                item.wordPinyin = info.wordPinyin;
                gameMain.rightCharList.Add(item);
            }

            audioManager.PlaySound((int)AudioEnum.PlaySound.ButtonClick);
            // The word's sound plays 0.2 s after the click sound.
            actionManager.StartDelayProcess(0.2f, () =>
            {
                audioManager.PlaySound(info.wordPinyin, null, false);
            });

            if (gameMain)
            {
                gameMain.AdjustMoney(money);
            }

            actionManager.PlayAnimation(answerAnims[index], "answer_success", delegate ()
            {

            });

            var rightAnim = answerAnims[index].transform.parent.transform.Find("Image_Right").GetComponent<Animation>();
            rightAnim.gameObject.SetActive(true);
            actionManager.PlayAnimation(rightAnim, "fadein_zoomout", delegate ()
            {
                actionManager.PlayAnimation(rightAnim, "fadeout", delegate ()
                {
                    rightAnim.gameObject.SetActive(false);
                });
            }, 0.5f);

            answerAnims[index].transform.parent.transform.Find("Image_Coin").gameObject.SetActive(true);
            answerAnims[index].transform.parent.transform.Find("Image_Coin/Text").GetComponent<Text>().text = "+" + money.ToString();
            var pos = answerAnims[index].transform.position;
            // Correct words fill honey slots in the order they are found, indexed by answerCount
            // before it is incremented below.
            var honeyPos = honeyAnims[answerCount].transform.position;
            var honeyAnim = honeyAnims[answerCount];
            Text honeyText = honeyAnim.transform.Find("Text").GetComponent<Text>();
            honeyText.text = info.word;
            // After 0.5 s the slot gets its own Canvas with override sorting order 8, then tweens
            // from its position to the honey slot. completeDistance is 30 multiplied by this
            // object's world x scale. When the tween completes, the slot fades out and the honey
            // slot with the word appears.
            actionManager.StartDelayProcess(0.5f, () =>
            {
                var canvas = answerAnims[index].gameObject.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = 8;

                var tween = answerAnims[index].GetComponent<Tween>();
                tween.completeDistance = 30 * transform.lossyScale.x;
                tween.Play(4, pos, honeyPos, () =>
                {
                    actionManager.PlayAnimation(answerAnims[index], "answer_fadeout");
                    honeyAnim.gameObject.SetActive(true);
                    audioManager.PlaySound("Sounds/medal");
                });
            });

            // Words listed in brokenDict are drawn as two Text pieces: honeyText, plus a clone
            // placed at the same position. The first font key styles character 0, and each later
            // key restyles character 1. An empty or unknown key falls back to fonts[0]. The tab
            // and the leading spaces separate the two pieces visually.
            if (gameMain.brokenDict.ContainsKey(info.word))
            {
                Text brokenText = Instantiate(honeyText.gameObject).GetComponent<Text>();
                brokenText.transform.SetParent(honeyText.transform.parent);
                brokenText.transform.localScale = Vector3.one;
                brokenText.transform.position = honeyText.transform.position;
                List<string> fontKeyList = gameMain.brokenDict[info.word];
                for (int i = 0; i < fontKeyList.Count; i++)
                {
                    if (i == 0)
                    {
                        honeyText.text = info.word[0] + "\t";
                        honeyText.font = fontKeyList[i] == "" || !gameMain.fontDict.ContainsKey(fontKeyList[i]) ? gameMain.fonts[0] : gameMain.fontDict[fontKeyList[i]];
                    }
                    else
                    {
                        brokenText.text = "   " + info.word[1];
                        brokenText.font = fontKeyList[i] == "" || !gameMain.fontDict.ContainsKey(fontKeyList[i]) ? gameMain.fonts[0] : gameMain.fontDict[fontKeyList[i]];
                    }
                }
            }

            // History is saved while currentAnswerIndex still names this slot, and the index is
            // cleared afterwards.
            SaveQuestion();
            currentAnswerIndex = -1;

            answerCount++;
            // After the last correct word, the countdown stops and GameOver follows 2.5 s later.
            if (answerCount >= answerTotal)
            {
                if (gameMain)
                {
                    gameMain.StopCountDown();
                }

                actionManager.StartDelayProcess(2.5f, () =>
                {
                    GameOver();
                });
            }
        }
        else
        {
            if (gameMain)
            {
                gameMain.Wrong(true);
            }

            if (gameMain)
            {
                gameMain.AdjustMoney(-money);
            }

            actionManager.PlayAnimation(answerAnims[index], "answer_fail", delegate ()
            {

            });

            var wrongAnim = answerAnims[index].transform.parent.transform.Find("Image_Wrong").GetComponent<Animation>();
            wrongAnim.gameObject.SetActive(true);
            actionManager.PlayAnimation(wrongAnim, "pop", delegate ()
            {
                wrongAnim.gameObject.SetActive(false);
            });

            // A wrong slot stays visible but is restyled. Its text and coin are recoloured, and
            // the disabled sprites for that slot index replace the slot and flower images.
            answerAnims[index].transform.Find("Text").GetComponent<Text>().color = textWrongColor;
            answerAnims[index].transform.parent.transform.Find("Image_Coin").gameObject.SetActive(true);
            answerAnims[index].transform.parent.transform.Find("Image_Coin/Text").GetComponent<Text>().text = "-" + money.ToString();
            answerAnims[index].transform.parent.transform.Find("Image_Coin/Text").GetComponent<Text>().color = coinWrongColor;
            answerAnims[index].GetComponent<Image>().sprite = answerDisableSprites[index];
            flowerImages[index].sprite = flowerDisableSprites[index];

            SaveQuestion();
            currentAnswerIndex = -1;
        }
    }

    public override JSONObject CreateHistory()
    {
        // With no current slot, a blank AnswerInfo gives an empty reaction and param_1 "*", plus
        // an extra count of -1. A pos of 0 also yields "*".
        var info = currentAnswerIndex != -1 ? answerList[currentAnswerIndex] : new AnswerInfo();
        string param1 = info.pos > 0 ? info.pos.ToString() : "*";
        var result = new JSONObject();
        result.AddField("question", charInfo.text);
        result.AddField("reaction", info.text);
        result.AddField("param_1", param1);
        if (currentAnswerIndex == -1)
        {
            result.AddField("count", -1);
        }

        return result;
    }

    public override void Stop()
    {
        audioManager.StopAllSound();
        audioManager.ClearPreloadSound();

        actionManager.StopAllAnimation();
        actionManager.StopAllTween();
        actionManager.StopAllProcess();

        enabled = false;
    }

    public override void Replay(Button btn)
    {

    }

    public override void Timeout()
    {
        if (gameMain)
        {
            // Every correct word whose status is not 1 was never tapped, so it is recorded as
            // wrong before the result.
            for (int i = 0; i < answerList.Count; i++)
            {
                var info = answerList[i];
                if (info.status != 1 && info.answer)
                {
                    CharInfo item = new CharInfo();
                    item.text = charInfo.text;
                    item.word = info.word;
                    item.wordPinyin = info.wordPinyin;
                    gameMain.wrongCharList.Add(item);
                }
            }

            // Next receives whether any reaction has been recorded, then the game is ended.
            gameMain.Next(true, gameMain.GetReactionCount() > 0);
            gameMain.GameOver();
        }
    }

    public override void GameOver()
    {
        if (gameMain)
        {
            gameMain.GameOver();
        }
    }

    public class AnswerInfo
    {
        public string text;
        public string word;
        public string wordPinyin;
        public int pos;
        public bool answer;
        public int status;

        /// <summary>
        /// Empty text by default marks padding entries, which Start hides.
        /// </summary>
        public AnswerInfo()
        {
            text = "";
            pos = 0;
        }
    }
}
