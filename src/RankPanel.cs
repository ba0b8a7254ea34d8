/*
 * Shows the rank scene. Start wires a back action and requests "rank" data. On reply it fills up
 * to ten rows and reveals them one by one. It then compares the player's money with the last row
 * shown. The back action fades the panel and unloads the scene.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class RankPanel : MonoBehaviour {

	[SerializeField]
	public GameObject rankPrefab;
	[SerializeField]
	public Animation foxAnim;
	// Use this for initialization
	void Start () {
		AudioManager audioMgr = Singleton<AudioManager>.Instance;
		UserInfo userInfo = Singleton<UserInfo>.Instance;
		ActionManager actionMgr = Singleton<ActionManager>.Instance;
		Restful restful = Singleton<Restful>.Instance;

		// Raycasts are blocked first so the fading panel takes no clicks; the scene unloads only
		// in the fade-out animation's callback.
		UnityAction exitAction = actionMgr.Create(() => {
			audioMgr.PlaySound((int)AudioEnum.PlaySound.ButtonClick);

			actionMgr.StopAllAnimation();
			actionMgr.StopAllProcess();

			GetComponent<CanvasGroup>().blocksRaycasts = false;
			transform.Find("Image_Bg").GetComponent<Animation>().Play("mask_bg_zoomout_2");
			actionMgr.PlayAnimation(GetComponent<Animation>(), "dialog_fadeout", () => {
				SceneManager.UnloadSceneAsync("Rank");
			});
			foxAnim.Play("rank_hide_fox");
		});
		transform.Find("Button_Back").GetComponent<Button>().onClick.AddListener(exitAction);
		actionMgr.Push(exitAction);

		Transform content = transform.Find("Scroll View/Viewport/Content");

		LoadingPanel.Show("");
		JSONObject req = new JSONObject(JSONObject.Type.OBJECT);

		// 向伺服器要資料
		restful.RequestAsync("rank", req, (json) => {
			LoadingPanel.Close();

			if (json.HasField("errcode") && (int)json["errcode"].n > 0) {
				// Closing the error message runs the back action, leaving the scene.
				MessagePanel.ShowMessage(json["msg"].str, ()=> exitAction.Invoke());
			} else {

				// Money of the last row filled; it stays 0 when ranks is missing or empty.
				int lastMoney = 0;
				if (json.HasField("ranks") && json["ranks"].IsArray) {
					int i = 0;
					foreach (JSONObject val in json["ranks"].list) {
						i++;
						// 建立排行榜時會用到這
						Text rankObj = transform.Find("Panel/Panel/Text_" + i).GetComponent<Text>();
						rankObj.text = val["account"].str;
						rankObj.transform.Find("Text").GetComponent<Text>().text = val["money"].n.ToString("#,0");
						// Rows appear 0.15 s apart from 0.45 s: row 1 at (1+2)*0.15, row 10 at 1.8
						// s. rankObj is declared per pass, so each delayed call shows its own row.
						actionMgr.StartDelayProcess((i + 2) * 0.15f, () => {
							rankObj.gameObject.SetActive(true);
						});
						lastMoney = (int)val["money"].n;
						if(i == 10) {
							break;
						}
					}
				}
				for(int j = 0; j < 3; j++) {
					GameObject rankObj = transform.Find("Panel/Image_" + (j + 1)).gameObject;

					actionMgr.StartDelayProcess((j + 3) * 0.15f, () => {
						rankObj.SetActive(true);
					});
				}

				if(lastMoney > userInfo.money) {
					transform.Find("Panel/Text_Mine").GetComponent<Text>().text = "還差" + (lastMoney - userInfo.money) + "進前十名\n請繼續努力喔";
				} else {
					transform.Find("Panel/Text_Mine").GetComponent<Text>().text = "真厲害~ 你是大富翁~";
				}
				transform.Find("Text_Money").GetComponent<Text>().text = userInfo.money.ToString("#,0");
			}



		});

	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
