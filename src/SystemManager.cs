using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// The synced game data: questions, word pinyin, game data files and system values.
/// </summary>
public class SystemManager : Singleton<SystemManager> {
	/// <summary>
	/// The question groups as the server sends them, and the tree that MainPanel builds from them:
	/// allQuesions[group][level][semester][lesson].
	/// </summary>
	public JSONObject quesions = new JSONObject(JSONObject.Type.ARRAY);
	public JSONObject allQuesions = new JSONObject(JSONObject.Type.OBJECT);

	/// <summary>
	/// Pinyin of single characters and of words; the pinyin also names their sounds.
	/// </summary>
	public Dictionary<string, CharInfo> charDict = new Dictionary<string, CharInfo>();
	public Dictionary<string, CharInfo> wordDict = new Dictionary<string, CharInfo>();

	/// <summary>
	/// Game data key to the URL of its downloaded file.
	/// </summary>
	public Dictionary<string, string> gameDataDict = new Dictionary<string, string>();

	private Dictionary<string, string> values = new Dictionary<string, string>();

	/// <summary>
	/// words is one object of text to pinyin, e.g. {"山":"shan1","山水":"shan1shui3"}: a single
	/// character goes to charDict, a longer text to wordDict.
	/// </summary>
	public void SetWords(JSONObject words) {
		charDict.Clear();
		wordDict.Clear();
		foreach (string text in words.keys) {
			CharInfo info = new CharInfo();
			info.text = text;
			info.pinyin = words[text].str;
			(text.Length == 1 ? charDict : wordDict)[text] = info;
		}
	}

	/// <summary>
	/// The words used before the first sync: none.
	/// </summary>
	public static string GetDefaultWordData() {
		return "{}";
	}

	public void SetValue(string key, string value) {
		values[key] = value;
	}

	public string GetValue(string key) {
		return values.ContainsKey(key) ? values[key] : "";
	}

	public int GetInt(string key, int defaultValue) {
		int value;
		return int.TryParse(GetValue(key), out value) ? value : defaultValue;
	}

	public float GetFloat(string key, float defaultValue) {
		float value;
		return float.TryParse(GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
	}
}
