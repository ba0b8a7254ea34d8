/*
 * Drives the drag, collider image, avatar, notifier and services parts outside any scene, the way
 * their callers would, and prints one line for each result. Main runs the five checks in a fixed
 * order and then ends the process. The services check needs a relay at the given address. Until
 * advances time by calling Engine.Step, so timers, delayed actions and queued network callbacks
 * only run inside its loop. A message panel, found by name, is how each check sees what the
 * services showed.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Uses each part that no scene carries as its callers would, running frames with the engine
/// stand-in's step, and prints what each part did. The server stand-in's relay must be running.
/// </summary>
public static class Example {
	static void Say(string line) {
		Console.WriteLine(line);
	}

	// Runs frames until the condition holds, for at most some seconds of real time.
	static bool Until(Func<bool> condition, float seconds = 5) {
		DateTime end = DateTime.Now.AddSeconds(seconds);
		while (!condition() && DateTime.Now < end) {
			Engine.Step(0.02f);
			Thread.Sleep(20);
		}
		return condition();
	}

	static string TopMessage() {
		// Returns null when no MessagePanel exists, and callers treat that as "no message shown".
		GameObject panel = GameObject.Find("MessagePanel");
		return panel ? panel.transform.Find("Text").GetComponent<Text>().text : null;
	}

	static void CloseTopMessage() {
		GameObject.Find("MessagePanel").transform.Find("Button_OK").GetComponent<Button>().onClick.Invoke();
	}

	public static void RunServices(string relayUrl) {
		// Main is registered as an empty scene, so any load of Main during this run builds no
		// objects.
		SceneManager.sceneTable["Main"] = () => { };
		// Loom must be enabled so that its Update runs the actions other threads queue during the
		// frames that Until steps.
		Singleton<Loom>.Instance.enabled = true;
		Services services = Services.Instance;
		services.Init(relayUrl);
		services.Connect();
		Say("services: connected " + Until(() => services.IsConnect()));
		services.Channel.Register("Example_Echo", (json, e) => Say("services: own channel handler got " + json["msg"].str));
		services.Send("{\"channel\":\"Example_Echo\",\"msg\":\"ping\"}");
		services.Send("{\"channel\":\"S2C_Message\",\"msg\":\"hello from the relay\"}");
		Until(() => TopMessage() != null);
		Say("services: S2C_Message shows \"" + TopMessage() + "\"");
		CloseTopMessage();

		int errors = 0;
		// Both errors go through the same callback, and each message is closed so that the next
		// wait looks for a new panel.
		services.SetErrorCallback(() => errors++);
		for (int i = 0; i < 2; i++) {
			services.Send("{\"channel\":\"S2C_Error\",\"msg\":\"error " + i + "\"}");
			Until(() => TopMessage() != null);
			CloseTopMessage();
		}
		Say("services: S2C_Error ran the error callback " + errors + " time(s), then went to Main");

		// The token is set before the kick, so the printed value shows whether the kick cleared
		// it.
		PlayerPrefs.SetString("access_token", "token-alice");
		services.Send("{\"channel\":\"S2C_Kick\",\"msg\":\"kicked\"}");
		Until(() => TopMessage() == "kicked");
		CloseTopMessage();
		Say("services: S2C_Kick cleared the session (access_token \"" + PlayerPrefs.GetString("access_token") + "\")");
		services.Disconnect();

		// No server at this address: each close retries after the wait, up to the limit.
		int closes = 0;
		// Port 1 on this machine refuses connections, so every connect closes, and each close
		// below is counted.
		services.ReconnectLimit = 2;
		services.ReconnectWaitMS = 200;
		services.Init("ws://127.0.0.1:1/");
		// Silences the socket's log so failed connects print nothing.
		services.WebSocket.Log.Output = (data, path) => { };
		services.WebSocket.OnClose += (sender, e) => closes++;
		services.Connect();
		Until(() => TopMessage() != null, 10);
		// Runs 0.3 seconds more, so a close that arrives after the message is still counted.
		Until(() => false, 0.3f);
		// The first close is the initial connect, and only later closes are reconnects: for
		// example, three closes print 2 attempts.
		Say("services: " + (closes - 1) + " reconnect attempts, then \"" + TopMessage() + "\"");
		CloseTopMessage();

		int waited = 0;
		services.ReconnectWaitMS = 1000;
		services.Init("ws://127.0.0.1:1/");
		services.WebSocket.Log.Output = (data, path) => { };
		services.WebSocket.OnClose += (sender, e) => waited++;
		services.Connect();
		// A one second wait leaves time to disconnect after the first close and before the next
		// retry starts.
		Until(() => waited > 0);
		services.Disconnect();
		Until(() => TopMessage() != null, 2);
		Say("services: Disconnect during the wait ends the retries, no message: " + (TopMessage() == null));
	}

	public static void RunDrag() {
		// The box sits at (200, 100) and the tile starts at (10, 10). The mouse is then moved to
		// (190, 95), near the box, before the pointer enters it.
		Box box = new GameObject("Box").AddComponent<Box>();
		box.transform.position = new Vector3(200, 100);
		box.onEndDrag.AddListener((index) => Say("drag: the box got tile " + index));
		Drag tile = new GameObject("Tile").AddComponent<Drag>();
		tile.objIndex = 3;
		tile.transform.position = new Vector3(10, 10);
		PointerEventData data = new PointerEventData(EventSystem.current);

		tile.OnBeginDrag(data);
		Input.mousePosition = new Vector3(190, 95);
		tile.OnDrag(data);
		box.OnPointerEnter(data);
		tile.OnEndDrag(data);
		Say("drag: dropped on the box, the tile sits at " + tile.transform.position + ", its box is " + tile.currentBox.name);

		// The tile is reset before the second drag. The pointer leaves the box, so the drop finds
		// no box under it.
		tile.Restore(true);
		tile.transform.position = new Vector3(10, 10);
		tile.OnBeginDrag(data);
		tile.OnDrag(data);
		box.OnPointerExit(data);
		tile.OnEndDrag(data);
		Say("drag: dropped on nothing, the tile goes home to " + tile.transform.position);

		tile.dragEnabled = false;
		// pointerDrag is set first, so a cancelled drag shows up as null afterwards.
		data.pointerDrag = tile.gameObject;
		tile.OnBeginDrag(data);
		Say("drag: disabled, the drag is cancelled: " + (data.pointerDrag == null));
	}

	public static void RunColliderImage() {
		GameObject go = new GameObject("Shape");
		go.transform.position = new Vector3(50, 50);
		// With no offset, a 20 by 10 box at (50, 50) spans x from 40 to 60 and y from 45 to 55. So
		// (55, 52) lies inside it and (55, 60) lies above it.
		go.AddComponent<BoxCollider2D>().size = new Vector2(20, 10);
		ColliderImage image = go.AddComponent<ColliderImage>();
		Say("collider image: (55, 52) hits " + image.IsRaycastLocationValid(new Vector2(55, 52), null)
			+ ", (55, 60) hits " + image.IsRaycastLocationValid(new Vector2(55, 60), null));
	}

	public static void RunAvatar() {
		Avatar2D avatar = Avatar2D.Instance;
		avatar.Init();
		JSONObject user = new JSONObject("{\"sex\":1}");
		GameObject root = avatar.Load(null, user);
		// The user is printed after Load, so the output shows what Load left in it.
		Say("avatar: default suit " + user.Print());
		// Lists slots Image_1 to Image_12, giving each active slot's sprite name or "hidden".
		Say("avatar: " + string.Join(", ", Enumerable.Range(1, 12).Select(i => root.transform.Find("Image_" + i))
			.Select(t => t.name + "=" + (t.gameObject.activeSelf ? t.GetComponent<Image>().sprite.name : "hidden"))));
		root = avatar.Load(null, new JSONObject("{\"avatar\":[\"face_b_color_3\",\"no_such_eyebrow\"]}"));
		Say("avatar: an unknown name hides its slot: Image_2 active " + root.transform.Find("Image_2").gameObject.activeSelf);
		Say("avatar: hair_3_2 costs " + avatar.GetItem(5, "hair_3_2").money + " in the shop as " + avatar.GetShopSprite(avatar.GetItem(5, "hair_3_2").shopName).name);
	}

	public static void RunNotifier() {
		Notifier notifier = new Notifier();
		for (int i = 0; i < 3; i++) {
			notifier.Notify(new NotificationMessage { Summary = "lesson", Body = "message " + i });
		}
		Say("notifier: queued, count " + notifier.Count);
		notifier.Close();
		Say("notifier: closed, count " + notifier.Count);
		// This message is sent after Close, and the count printed next shows whether it was
		// queued.
		notifier.Notify(new NotificationMessage { Summary = "lesson", Body = "late" });
		Say("notifier: after Close a message is ignored, count " + notifier.Count);
	}

	public static void Main(string[] args) {
		// UTF-8 without a byte order mark keeps stray bytes out of the first line of output.
		Console.OutputEncoding = new System.Text.UTF8Encoding(false);
		RunServices(args.Length > 0 ? args[0] : "ws://127.0.0.1:5081/");
		RunDrag();
		RunColliderImage();
		RunAvatar();
		RunNotifier();
		// Exit ends the process whatever other threads are still running.
		Environment.Exit(0);
	}
}
