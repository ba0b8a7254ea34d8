using UnityEngine;

namespace Language {
	/// <summary>
	/// The strings of one language, read from Resources/Language/&lt;name&gt;.json; a key without a
	/// string gives the key itself.
	/// </summary>
	public class LanguageInfo {
		public string Name;
		private JSONObject strings;

		public LanguageInfo(string name) {
			Name = name;
			TextAsset asset = Resources.Load<TextAsset>("Language/" + name);
			strings = new JSONObject(asset != null ? asset.text : "{}");
		}

		public string GetString(string key) {
			return strings.HasField(key) ? strings[key].str : key;
		}
	}

	public class LanguageService {
		private static LanguageService instance;

		public static LanguageService Instance {
			get {
				if (instance == null) {
					instance = new LanguageService();
				}
				return instance;
			}
		}

		public LanguageInfo Language = new LanguageInfo("Chinese");

		public string GetStringByKey(string key) {
			return Language.GetString(key);
		}
	}
}
