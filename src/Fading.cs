using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The screen fade before a scene change: FadeOut runs its action once the fade has ended.
/// </summary>
public class Fading : MonoBehaviour {
	public float fadeTime = 0.5f;
	private float endTime;
	private UnityAction onFaded;

	public void FadeOut(UnityAction action) {
		endTime = Time.time + fadeTime;
		onFaded = action;
	}

	void Update() {
		if (onFaded != null && Time.time >= endTime) {
			UnityAction action = onFaded;
			onFaded = null;
			action();
		}
	}
}
