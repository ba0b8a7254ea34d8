using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Runs actions queued from other threads on the main thread, in Update.
/// </summary>
public class Loom : Singleton<Loom> {
	private static List<UnityAction> actions = new List<UnityAction>();

	public static void QueueOnMainThread(UnityAction action) {
		lock (actions) {
			actions.Add(action);
		}
	}

	void Update() {
		UnityAction[] run;
		lock (actions) {
			run = actions.ToArray();
			actions.Clear();
		}
		foreach (UnityAction action in run) {
			action();
		}
	}
}
