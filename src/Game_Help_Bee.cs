/*
 * Runs a scripted tutorial version of the bee round. Slots are built as in the timed round, but
 * taps are not wired or scored. Instead, the result lists are filled up front: every correct word
 * except the last is counted right, and the last is counted wrong. Start also guarantees a correct
 * word in slot 0, sets totalMoney to 80, and steps through helpPanels 0 to 4 with nextButton. Each
 * press hides the current panel, disables the button and runs a stored continuation, which shows
 * the next panel after a delay. The press on panel 3 ends the game, and the press on panel 4 hides
 * the button and makes the result panel's help button flash.
 */
using Network;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Game_Help_Bee : GameBase
{
    [SerializeField]
    private Animation[] answerAnims;
    [SerializeField]
    private Text radicalText;
    [SerializeField]
    private Button nextButton;
    [SerializeField]
    private GameObject[] helpPanels;

    public static CharInfo charInfo;

    private List<AnswerInfo> answerList = new List<AnswerInfo>();
    private List<CharInfo> questionList = new List<CharInfo>();
    private int answerTotal = 0;
    /// <summary>
    /// Continuation run by the next button press. nextHelp stores it before it re-enables the
    /// button.
    /// </summary>
    private UnityAction nextAction;

    // Use this for initialization
    void Start()
    {
        if (gameMain)
        {
            gameMain.SetMainColor(Color.white);
        }

        UnityAction exitAction = actionManager.Create(() =>
        {
            audioManager.PlaySound(SoundType.Touch);
            if (gameMain)
            {
                gameMain.Exit();
            }
        });

        Button exitButton = transform.Find("Button_Exit").GetComponent<Button>();
        exitButton.onClick.AddListener(exitAction);

        // Index of the panel currently shown. It is shared through closure capture by the press
        // handler, which hides that panel, and by nextHelp, which updates it.
        int lastHelpIndex = 0;
        nextButton.onClick.AddListener(() =>
        {
            audioManager.PlaySound(SoundType.Touch);
            helpPanels[lastHelpIndex].SetActive(false);
            nextButton.interactable = false;
            nextAction();
        });

        radicalText.text = charInfo.text;
        for (int i = 0; i < charInfo.bonusJSON[0].Count; i++)
        {
            AnswerInfo info = new AnswerInfo();
            info.word = charInfo.bonusJSON[0][i].str;
            info.text = info.word.Replace(charInfo.text, "");
            info.answer = true;

            answerList.Add(info);
            answerTotal++;

            // Preset result: all correct words but the last go to rightCharList, and the last goes
            // to wrongCharList. With a single correct word, it is counted wrong.
            if (i < charInfo.bonusJSON[0].Count - 1)
            {
                CharInfo item = new CharInfo();
                item.text = charInfo.text;
                item.word = info.word;
                gameMain.rightCharList.Add(item);
            }
            else
            {
                CharInfo item = new CharInfo();
                item.text = charInfo.text;
                item.word = info.word;
                gameMain.wrongCharList.Add(item);
            }
        }

        for (int i = 0; i < charInfo.bonusJSON[1].Count; i++)
        {
            AnswerInfo info = new AnswerInfo();
            info.text = charInfo.bonusJSON[1][i].str;
            info.answer = false;

            answerList.Add(info);
        }

        {
            // Pads with blank entries up to eight slots. With more than eight entries, nothing is
            // added and only the first eight are shown.
            int count = 8 - answerList.Count;
            for (int i = 0; i < count; i++)
            {
                answerList.Add(new AnswerInfo());
            }
        }

        answerList = answerList.OrderBy(n => Guid.NewGuid()).ToList();
        // If shuffling left slot 0 without a correct word, slot 0 is swapped with the first
        // correct entry in slots 1 to 7, when one exists.
        if (!answerList[0].answer)
        {
            for (int i = 1; i < 8; i++)
            {
                if (answerList[i].answer)
                {
                    AnswerInfo temp = answerList[0];
                    answerList[0] = answerList[i];
                    answerList[i] = temp;
                    break;
                }
            }
        }

        for (int i = 0; i < 8; i++)
        {
            AnswerInfo info = answerList[i];
            if (info.text == null || info.text == "")
            {
                answerAnims[i].transform.parent.gameObject.SetActive(false);
            }
            else
            {
                answerAnims[i].transform.Find("Text").GetComponent<Text>().text = info.text;
                answerAnims[i].transform.parent.gameObject.SetActive(true);
            }
        }

        if (gameMain)
        {
            gameMain.totalMoney = 80;
        }

        // Shows panel index, enables the button, records the panel for hiding on the next press,
        // and stores what that press does next.
        UnityAction<int, UnityAction> nextHelp = (index, action) =>
        {
            nextButton.interactable = true;
            helpPanels[index].SetActive(true);
            nextAction = action;
            lastHelpIndex = index;
        };
        // Each stage waits 0.8 s after a press before showing the next panel. After panel 3, the
        // exit button hides and GameOver runs, and panel 4 appears 2 s later.
        nextHelp(0, () => {
            actionManager.StartDelayProcess(0.8f, () => {
                nextHelp(1, () => {
                    actionManager.StartDelayProcess(0.8f, () => {
                        nextHelp(2, () => {
                            actionManager.StartDelayProcess(0.8f, () => {
                                nextHelp(3, () => {
                                    transform.Find("Button_Exit").gameObject.SetActive(false);
                                    GameOver();

                                    actionManager.StartDelayProcess(2, () => {
                                        nextHelp(4, () =>
                                        {
                                            nextButton.gameObject.SetActive(false);

                                            actionManager.StartDelayProcess(1, () =>
                                            {
                                                // The result panel's help button is looked up by its
                                                // full scene path at this point, rather than through
                                                // a serialized field.
                                                GameObject.Find("Canvas_Game/Panel/Panel_Result_Bee/Panel/Button_Help").GetComponent<Animation>().Play("flashing");
                                            });
                                        });
                                    });
                                });
                            });
                        });
                    });
                });
            });
        });
    }

    // Update is called once per frame
    void Update()
    {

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
        public bool answer;

        /// <summary>
        /// text is not initialised, so padding entries keep null text, which Start treats as blank
        /// and hides.
        /// </summary>
        public AnswerInfo()
        {

        }
    }
}
