using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The back-key stack, animations with end callbacks, and delayed processes.
/// </summary>
public class ActionManager : Singleton<ActionManager> {
	private class AnimationEnd {
		public Animation anim;
		public float time;
		public UnityAction callback;
	}

	private class Process {
		public float time;
		public UnityAction action;
	}

	private List<UnityAction> stack = new List<UnityAction>();
	private UnityAction beginAction;
	private List<AnimationEnd> animations = new List<AnimationEnd>();
	private List<Process> processes = new List<Process>();

	/// <summary>
	/// Escape runs the top entry of the stack, or the begin action when the stack is empty.
	/// </summary>
	void Update() {
		if (Input.GetKeyDown(KeyCode.Escape)) {
			if (stack.Count > 0) {
				stack[stack.Count - 1]();
			} else if (beginAction != null) {
				beginAction();
			}
		}
		// An entry that an earlier callback removed is skipped.
		foreach (AnimationEnd end in animations.Where(a => Time.time >= a.time).ToList()) {
			if (animations.Remove(end) && end.anim) {
				end.anim.Stop();
				if (end.callback != null) {
					end.callback();
				}
			}
		}
		foreach (Process process in processes.Where(p => Time.time >= p.time).ToList()) {
			if (processes.Remove(process)) {
				process.action();
			}
		}
	}

	public void SetBegin(UnityAction action) {
		beginAction = action;
	}

	public void Push(UnityAction action) {
		stack.Add(action);
	}

	/// <summary>
	/// Wraps the action so that, when it runs, it removes one entry of itself (the topmost) from the
	/// stack.
	/// </summary>
	public UnityAction Create(UnityAction action) {
		UnityAction wrapper = null;
		wrapper = () => {
			int index = stack.LastIndexOf(wrapper);
			if (index >= 0) {
				stack.RemoveAt(index);
			}
			action();
		};
		return wrapper;
	}

	public void Clear() {
		stack.Clear();
	}

	/// <summary>
	/// Plays the clip at the given speed; the callback runs when it ends, after length / speed
	/// seconds. A new clip on the same Animation replaces the pending callback.
	/// </summary>
	public void PlayAnimation(Animation anim, string clip, UnityAction callback = null, float speed = 1f) {
		animations.RemoveAll(a => a.anim == anim);
		anim[clip].speed = speed;
		anim.Play(clip);
		animations.Add(new AnimationEnd { anim = anim, time = Time.time + anim[clip].length / speed, callback = callback });
	}

	public void DelayPlayAnimation(float delay, Animation anim, string clip, UnityAction callback = null) {
		StartDelayProcess(delay, () => PlayAnimation(anim, clip, callback));
	}

	/// <summary>
	/// Stops the animation, rewinds the clip when asked, and drops its pending callback.
	/// </summary>
	public void StopAnimation(Animation anim, bool rewind, string clip) {
		animations.RemoveAll(a => a.anim == anim);
		anim.Stop();
		if (rewind) {
			anim.Rewind(clip);
		}
	}

	public void StartDelayProcess(float delay, UnityAction action) {
		processes.Add(new Process { time = Time.time + delay, action = action });
	}

	public void StopAllAnimation() {
		foreach (AnimationEnd end in animations.Where(a => a.anim)) {
			end.anim.Stop();
		}
		animations.Clear();
	}

	public void StopAllProcess() {
		processes.Clear();
	}

	public void StopAllTween() {
		foreach (Tween tween in FindObjectsOfType<Tween>()) {
			tween.Stop();
		}
	}
}
