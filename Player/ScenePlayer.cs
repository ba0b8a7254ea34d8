/*
 * Builds each scene by name when it loads, then runs frames in real time while it reads typed
 * commands. A background thread reads standard input into a queue that both threads lock. The main
 * loop steps the engine by the real seconds elapsed since its last pass and runs at most one
 * command per pass, and only once any earlier wait has passed. Click finds objects the same way
 * Show does, through Resolve, and refuses in the cases where a real pointer could not press the
 * button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The start. It does Unity's part and no more: the scene table, frames in real time, and typed
/// commands from standard input (click PATH, back, pause, resume, wait SECONDS, show [PATH], quit).
/// </summary>
public static class ScenePlayer {
	public static void RegisterScenes() {
		SceneManager.sceneTable["Main"] = () => new GameObject("Canvas").AddComponent<MainPanel>();
		// Game goes on the Panel child of the new Canvas_Game, so that child must exist as soon as
		// the object is made.
		SceneManager.sceneTable["Game"] = () => new GameObject("Canvas_Game").transform.Find("Panel").gameObject.AddComponent<Game>();
		SceneManager.sceneTable["Game_Rabbit"] = () => new GameObject("Game_Rabbit").AddComponent<Game_Rabbit>();
		SceneManager.sceneTable["Game_Help_Rabbit"] = () => new GameObject("Game_Help_Rabbit").AddComponent<Game_Help_Rabbit>();
		SceneManager.sceneTable["Game_Help_Bee"] = () => new GameObject("Game_Help_Bee").AddComponent<Game_Help_Bee>();
		SceneManager.sceneTable["Game_Bee"] = () => {
			Game_Bee bee = new GameObject("Game_Bee").AddComponent<Game_Bee>();
			// Each flying answer carries a Tween in the scene.
			for (int i = 0; i < 8; i++) {
				// Answers use indexes 0 to 7, and each one nests an object of the same name:
				// answerAnims_3/answerAnims_3, for example.
				bee.transform.Find("answerAnims_" + i + "/answerAnims_" + i).gameObject.AddComponent<Tween>();
			}
		};
		SceneManager.sceneTable["Rank"] = () => new GameObject("Rank").AddComponent<RankPanel>();
		SceneManager.sceneTable["Launch"] = () => { };
	}

	/// <summary>
	/// Runs one command; gives the seconds to wait, or -1 to end.
	/// </summary>
	public static float Execute(string line) {
		// The line splits into at most two parts, so the argument keeps its inner spaces. For
		// example, "click A/B C" gives the command "click" and the argument "A/B C".
		string[] words = line.Trim().Split(new[] { ' ' }, 2);
		string arg = words.Length > 1 ? words[1].Trim() : "";
		switch (words[0]) {
			case "":
				return 0;
			case "click":
				Engine.Print(Click(arg));
				return 0;
			case "back":
				Input.Press(KeyCode.Escape);
				return 0;
			case "pause":
				Engine.Pause(true);
				return 0;
			case "resume":
				Engine.Pause(false);
				return 0;
			case "wait":
				// The invariant culture makes "0.5" parse the same way under any locale.
				return float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture);
			case "show":
				Engine.Print(Show(arg).TrimEnd());
				return 0;
			case "quit":
				return -1;
			default:
				Engine.Print("unknown command: " + words[0]);
				return 0;
		}
	}

	/// <summary>
	/// Finds an object by path, making nothing. A segment name#2 picks the second of that name;
	/// roots count from the top, the newest first.
	/// </summary>
	public static GameObject Resolve(string path) {
		// Roots are reversed so the newest comes first. For example, "MessagePanel#2/Button_OK"
		// picks the OK button of the second newest MessagePanel.
		IEnumerable<Transform> level = Engine.Roots.Reverse().Select(r => r.transform);
		Transform found = null;
		foreach (string segment in path.Split('/')) {
			string[] parts = segment.Split('#');
			int nth = parts.Length > 1 ? int.Parse(parts[1]) : 1;
			found = level.Where(t => t.name == parts[0]).Skip(nth - 1).FirstOrDefault();
			if (found == null) {
				return null;
			}
			// The next segment is matched only against the direct children of this match.
			level = found.Cast<Transform>();
		}
		return found.gameObject;
	}

	public static string Click(string path) {
		GameObject go = Resolve(path);
		if (go == null) {
			return "not found: " + path;
		}
		Button button;
		if (!go.activeInHierarchy || !go.TryGetComponent(out button) || !button.interactable || !EventSystem.current.enabled) {
			return "refused: " + path;
		}
		// The walk starts at the button itself, and any CanvasGroup on it or an ancestor with
		// blocksRaycasts off refuses the click.
		for (Transform t = go.transform; t != null; t = t.parent) {
			CanvasGroup group;
			if (t.gameObject.TryGetComponent(out group) && !group.blocksRaycasts) {
				return "refused: " + path;
			}
		}
		try {
			button.onClick.Invoke();
		} catch (Exception e) {
			return "clicked: " + path + "\nexception: " + e;
		}
		return "clicked: " + path;
	}

	/// <summary>
	/// The active tree under path (all roots when empty), with each Text and Button state.
	/// </summary>
	public static string Show(string path) {
		StringBuilder sb = new StringBuilder();
		GameObject go = path == "" ? null : Resolve(path);
		if (path == "") {
			// With an empty path, roots are listed oldest first, in Engine order, and inactive
			// roots are left out.
			foreach (GameObject root in Engine.Roots.Where(r => r.activeSelf)) {
				Show(root.transform, 0, sb);
			}
		} else if (go != null && go.activeInHierarchy) {
			Show(go.transform, 0, sb);
		} else {
			sb.Append("not shown: " + path);
		}
		return sb.ToString();
	}

	private static void Show(Transform t, int depth, StringBuilder sb) {
		sb.Append(new string(' ', depth * 2)).Append(t.name);
		Text text;
		Button button;
		if (t.gameObject.TryGetComponent(out text)) {
			// Newlines are escaped so each object stays on one output line.
			sb.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
		}
		if (t.gameObject.TryGetComponent(out button)) {
			sb.Append(button.interactable ? " [button]" : " [button, off]");
		}
		sb.AppendLine();
		foreach (Transform child in t) {
			// An inactive child is left out together with its whole subtree.
			if (child.gameObject.activeSelf) {
				Show(child, depth + 1, sb);
			}
		}
	}

	public static void Main() {
		Console.OutputEncoding = new UTF8Encoding(false);
		Queue<string> lines = new Queue<string>();
		bool inputEnded = false;
		new Thread(() => {
			string line;
			while ((line = Console.ReadLine()) != null) {
				lock (lines) {
					lines.Enqueue(line);
				}
			}
			// This is set only after standard input ends, and the loop stops once that has
			// happened and the queue is empty.
			inputEnded = true;
		}) { IsBackground = true }.Start();

		RegisterScenes();
		SceneManager.LoadScene("Main");
		Stopwatch clock = Stopwatch.StartNew();
		double last = 0, waitUntil = 0;
		while (!Engine.QuitRequested) {
			double now = clock.Elapsed.TotalSeconds;
			// The frame time is the real time since the last pass, roughly 15 ms plus the time the
			// work took.
			Engine.Step((float)(now - last));
			last = now;
			// While a wait is pending, frames keep running but no command is read.
			if (now >= waitUntil) {
				string line = null;
				lock (lines) {
					if (lines.Count > 0) {
						line = lines.Dequeue();
					}
				}
				if (line != null) {
					float wait = Execute(line);
					if (wait < 0) {
						break;
					}
					// "wait 2" holds commands for two seconds, and other commands return 0, so the
					// next one runs on the next pass.
					waitUntil = now + wait;
				} else if (inputEnded) {
					break;
				}
			}
			Thread.Sleep(15);
		}
		Environment.Exit(0);
	}
}
