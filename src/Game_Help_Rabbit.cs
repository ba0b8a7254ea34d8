/*
 * Builds one guided help round for a radical-matching game from the current question JSON. Start
 * reads right characters, wrong characters with error types, optional example words and bonus data
 * into CharInfo lists. It then fills a shuffled question list and hands the lists to gameMain.
 * Pronunciations are preloaded one at a time through a callback chain. The help panels advance
 * only on Next presses and timed delays: one question is shown through CreateQuestion, the rabbit
 * drops, and GameOver is called.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Game_Help_Rabbit : GameBase
{
	[SerializeField] private Animation rabbitRightAnim;
	[SerializeField] private Animation rabbitWrongAnim;
	[SerializeField] private Text rabbitRightMoney;
	[SerializeField] private Text radicalText;
	[SerializeField] private Image[] answerImages = new Image[6];
	[SerializeField] private Text[] answerTexts = new Text[6];
	[SerializeField] private Animation[] rabbitAnims = new Animation[6];
	[SerializeField] private Animation[] rabbitEarAnims = new Animation[6];
	[SerializeField] private Button nextButton;
	[SerializeField] private Text helpText;
	[SerializeField] private GameObject[] helpPanels;

	private List<CharInfo> rightCharList = new List<CharInfo>();
	private List<CharInfo> wrongCharList = new List<CharInfo>();
	private List<string>[] wordLists = new List<string>[] {new List<string>(), new List<string>()};
	private int currentQuestionIndex = 0;
	private JSONObject questionJSON;
	private List<CharInfo> questionList = new List<CharInfo>();
	private string radical;
	private int answerIndex = 0;
	/// <summary>
	/// Action the Next button runs; nextHelp replaces it at each help step.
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

		transform.Find("Button_Exit").GetComponent<Button>().onClick.AddListener(exitAction);

		// The Next listener and nextHelp share this local, so a press hides whichever panel
		// nextHelp opened last.
		int lastHelpIndex = 0;

		nextButton.onClick.AddListener(() =>
		{
			audioManager.PlaySound(SoundType.Touch);
			helpPanels[lastHelpIndex].SetActive(false);
			// Disabling the button before running the stored step stops a repeated press from
			// running that step twice; nextHelp enables it again.
			nextButton.interactable = false;
			nextAction();
		});

		questionJSON = UserInfo.Instance.GetQuestion();

		radical = questionJSON["radical"].str;

		for (int i = 0; i < questionJSON["right"].list.Count; i++)
		{
			CharInfo charInfo = new CharInfo();
			charInfo.text = questionJSON["right"].list[i].str;
			charInfo.isRight = true;
			if(systemManager.charDict.ContainsKey(charInfo.text))
			{
				charInfo.pinyin = systemManager.charDict[charInfo.text].pinyin;
			}
			rightCharList.Add(charInfo);
		}

		// Wrong characters come from the keys of an object whose values are numeric error types,
		// unlike the plain list used for right characters.
		for (int i = 0; i < questionJSON["wrong"].keys.Count; i++)
		{
			CharInfo charInfo = new CharInfo();
			charInfo.text = questionJSON["wrong"].keys[i];
			charInfo.isRight = false;
			charInfo.errType = (int)questionJSON["wrong"][charInfo.text].n;
			if(systemManager.charDict.ContainsKey(charInfo.text))
			{
				charInfo.pinyin = systemManager.charDict[charInfo.text].pinyin;
			}
			wrongCharList.Add(charInfo);
		}

		if (questionJSON.HasField("word"))
		{
			// Entry 0 of "word" maps right characters to words and entry 1 maps wrong characters;
			// keys that match no character are ignored, and only the first match is updated.
			for (int i = 0; i < questionJSON["word"][0].keys.Count; i++)
			{
				string charKey = questionJSON["word"][0].keys[i];
				string wordValue = questionJSON["word"][0][charKey].str;
				int findIndex = rightCharList.FindIndex((x) => { return x.text == charKey; });
				if (findIndex != -1)
				{
					rightCharList[findIndex].word = wordValue;

					if (systemManager.wordDict.ContainsKey(wordValue))
					{
						rightCharList[findIndex].wordPinyin = systemManager.wordDict[wordValue].pinyin;
					}
				}
			}

			for (int i = 0; i < questionJSON["word"][1].keys.Count; i++)
			{
				string charKey = questionJSON["word"][1].keys[i];
				string wordValue = questionJSON["word"][1][charKey].str;
				int findIndex = wrongCharList.FindIndex((x) => { return x.text == charKey; });

				if (findIndex != -1)
				{
					wrongCharList[findIndex].word = wordValue;

					if(systemManager.wordDict.ContainsKey(wordValue))
					{
						wrongCharList[findIndex].wordPinyin = systemManager.wordDict[wordValue].pinyin;
					}
				}
			}
		}

		if (questionJSON.HasField("bonus"))
		{
			// Bonus data attaches only to right characters; keys that match no right character are
			// dropped.
			for (int i = 0; i < questionJSON["bonus"].keys.Count; i++)
			{
				string charKey = questionJSON["bonus"].keys[i];
				int findIndex = rightCharList.FindIndex((x) => { return x.text == charKey; });

				if (findIndex != -1)
				{
					rightCharList[findIndex].bonusJSON = questionJSON["bonus"][charKey];
				}
			}
		}

		// These are read from config with defaults of 10 and 6, so by default the round holds 6
		// right entries and 4 wrong ones.
		int questionMax = SystemManager.Instance.GetInt("question_max", 10);
		int questionRightMax = SystemManager.Instance.GetInt("question_right", 6);

		for (int i = 0; i < questionRightMax; i++)
		{
			// The modulo repeats characters when the list is shorter than needed, e.g. 4 right
			// characters give indices 0,1,2,3,0,1; the list must not be empty here.
			questionList.Add(rightCharList[i % rightCharList.Count]);
		}

		for (int i = 0; i < questionMax - questionRightMax; i++)
		{
			questionList.Add(wrongCharList[i % wrongCharList.Count]);
		}

		// Sorting by fresh GUIDs puts the entries in a random order on each run.
		questionList = questionList.OrderBy(n => System.Guid.NewGuid()).ToList();

		// A radical starting with "!" names a gameDataDict entry whose value is loaded as an
		// image; any other radical is shown as text.
		if(radical.IndexOf("!") == 0)
		{
			Image img = radicalText.transform.parent.Find("Image").GetComponent<Image>();
			string id = radical.Replace("!", "");
			if(systemManager.gameDataDict.ContainsKey(id))
			{
				string gameDataValue = systemManager.gameDataDict[id];

				utils.LoadImage(gameDataValue, (sprite) =>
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

		if (gameMain)
		{
			gameMain.radical = radical;

			for (int i = 0; i < questionList.Count; i++)
			{
				// The direct reference test bypasses any equality operator JSONObject may define;
				// a bonus character repeated by the modulo is added once per occurrence.
				if (!ReferenceEquals(questionList[i].bonusJSON, null))
				{
					gameMain.bonusCharList.Add(questionList[i]);
				}
			}

			gameMain.totalMoney = 100;
			gameMain.rightCharList = rightCharList;
			gameMain.wrongCharList = wrongCharList;
		}

		Queue<UnityAction> actionQ = new Queue<UnityAction>();
		
		for (int i = 0; i < questionList.Count; i++)
		{
			// Entries with no pinyin get no preload step.
			string pinyin = questionList[i].pinyin;
			if (pinyin != null && pinyin != "")
			{
				actionQ.Enqueue(delegate ()
				{
					audioManager.PreloadSound(pinyin, (result) =>
					{
						if (!result)
						{
							// When the first preload reports failure, the sound is loaded from the
							// Sounds/Game/Char path under the same pinyin name.
							audioManager.PreloadResourceSound("Sounds/Game/Char/" + pinyin, pinyin);
						}
						// Each preload dequeues and runs the next one only when its callback
						// fires, so sounds load one after another. The chain starts after the loop
						// and ends with an empty last entry.
						actionQ.Dequeue()();
					});
				});
			}
		}

		actionQ.Enqueue(delegate () { });
		// Starts the chain; if no entry had pinyin, this only runs the empty entry.
		actionQ.Dequeue()();

		// Opens a help panel, enables Next, stores the step its press will run and records the
		// panel so that press can hide it.
		UnityAction<int, UnityAction> nextHelp = (index, action) =>
		{
			nextButton.interactable = true;
			helpPanels[index].SetActive(true);
			nextAction = action;
			lastHelpIndex = index;
		};

		// Steps run in order from panel 0 to panel 4, each begun by a Next press, with delays of 1
		// or 2 before some panels open.
		nextHelp(0, () =>
		{
			radicalText.transform.parent.gameObject.SetActive(true);

			actionManager.StartDelayProcess(1, delegate ()
			{
				nextHelp(1, delegate ()
				{
					CreateQuestion();

					actionManager.StartDelayProcess(2, delegate ()
					{
						nextHelp(2, delegate ()
						{
							// Hides the exit button before the result is shown, then drops the
							// rabbit in slot 0.
							transform.Find("Button_Exit").gameObject.SetActive(false);
							actionManager.PlayAnimation(rabbitEarAnims[0], "rabbit_jump_ear");
							actionManager.PlayAnimation(rabbitAnims[0], "rabbit_down_2");

							//result
							GameOver();

							actionManager.StartDelayProcess(2, delegate ()
							{
								nextHelp(3, () => 
								{
									nextHelp(4, () =>
									{
										// The last step hides Next, then makes the Help button on
										// the result panel flash after a delay.
										nextButton.gameObject.SetActive(false);
										actionManager.StartDelayProcess(1, () =>
										{
											GameObject.Find("Canvas_Game/Panel/Panel_Result/Panel/Button_Help").GetComponent<Animation>().Play("flashing");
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

	/// <summary>
	/// Shows questionList[currentQuestionIndex] in the first answer slot only, since answerIndex is
	/// reset to 0, and plays that character's pronunciation.
	/// </summary>
	protected override void CreateQuestion()
	{
		base.CreateQuestion();

		reaction = "";
		answerIndex = 0;

		CharInfo charInfo = questionList[currentQuestionIndex];

		answerTexts[answerIndex].text = charInfo.text;

		answerImages[answerIndex].transform.parent.gameObject.SetActive(true);

		actionManager.StopAnimation(answerImages[answerIndex].GetComponent<Animation>(), true, "answer_fadeout");

		question = charInfo.text;

		actionManager.StopAnimation(rabbitAnims[answerIndex], true, "rabbit_up_2");

		UnityAction jumpAction = null;

		// The jump action passes itself as the follow-up, so each jump chains another. It is
		// declared as null first so the lambda can refer to itself.
		jumpAction = () =>
		{
			actionManager.PlayAnimation(rabbitEarAnims[answerIndex], "rabbit_jump_ear");
			actionManager.PlayAnimation(rabbitAnims[answerIndex], "rabbit_jump_2", jumpAction);
		};

		rabbitAnims[answerIndex].gameObject.SetActive(true);
		actionManager.PlayAnimation(rabbitEarAnims[answerIndex], "rabbit_up_ear");
		actionManager.PlayAnimation(rabbitAnims[answerIndex], "rabbit_up_2", jumpAction);

		audioManager.PlaySound(charInfo.pinyin);
	}

	/// <summary>
	/// Stopping all processes cancels help steps still waiting on a delay. Preloaded sounds are
	/// cleared and the component is disabled.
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

	public override void GameOver()
	{
		// Without a gameMain the call does nothing.
		if (gameMain)
		{
			gameMain.GameOver();
		}
	}
}
