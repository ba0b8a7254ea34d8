using UnityEngine;

/// <summary>
/// One character in a question; wrong ones carry errType, and bonusJSON stays null unless listed
/// under bonus.
/// </summary>
public class CharInfo
{
	public string text;
	public string pinyin;
	public string word;
	public string wordPinyin;
	public bool isRight;
	public int errType;
	public JSONObject bonusJSON;
}
