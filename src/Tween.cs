using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Moves the object from one point towards another, closing speed times the gap each second, and
/// completes once it is within completeDistance of the end.
/// </summary>
public class Tween : MonoBehaviour {
	public float completeDistance = 1f;
	private float speed;
	private Vector3 to;
	private UnityAction onComplete;
	private bool playing;

	public void Play(float speed, Vector3 from, Vector3 to, UnityAction onComplete) {
		this.speed = speed;
		this.to = to;
		this.onComplete = onComplete;
		transform.position = from;
		playing = true;
	}

	public void Stop() {
		playing = false;
	}

	void Update() {
		if (!playing) {
			return;
		}
		transform.position = Vector3.Lerp(transform.position, to, speed * Time.deltaTime);
		if (Vector3.Distance(transform.position, to) <= completeDistance) {
			transform.position = to;
			playing = false;
			if (onComplete != null) {
				onComplete();
			}
		}
	}
}
