using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// A plain panel made at run time that shows a text while something loads.
/// </summary>
public static class LoadingPanel {
	private static GameObject panel;

	public static void Show(string detail) {
		if (!panel) {
			panel = new GameObject("LoadingPanel");
		}
		panel.SetActive(true);
		SetDetail(detail);
	}

	public static void SetDetail(string detail) {
		if (panel) {
			panel.transform.Find("Text").GetComponent<Text>().text = detail;
		}
	}

	public static void Close() {
		if (panel) {
			panel.SetActive(false);
		}
	}
}

/// <summary>
/// A plain panel made at run time for each message, the newest on top, with OK and, when asked,
/// Cancel. Either button closes it before its action runs.
/// </summary>
public static class MessagePanel {
	public static void ShowMessage(string msg, UnityAction ok = null) {
		Show(msg, ok, null, false);
	}

	public static void ShowOkCancel(string msg, UnityAction ok, UnityAction cancel = null) {
		Show(msg, ok, cancel, true);
	}

	private static void Show(string msg, UnityAction ok, UnityAction cancel, bool hasCancel) {
		GameObject panel = new GameObject("MessagePanel");
		panel.transform.Find("Text").GetComponent<Text>().text = msg;
		panel.transform.Find("Button_OK").GetComponent<Button>().onClick.AddListener(() => {
			Object.Destroy(panel);
			if (ok != null) {
				ok();
			}
		});
		Button cancelButton = panel.transform.Find("Button_Cancel").GetComponent<Button>();
		cancelButton.gameObject.SetActive(hasCancel);
		cancelButton.onClick.AddListener(() => {
			Object.Destroy(panel);
			if (cancel != null) {
				cancel();
			}
		});
	}
}
