/*
 * Tests of smaller parts used by the game screens: the websocket services and their relayed
 * channels, retries, the channel dispatcher, drag-and-drop tiles and boxes, the collider-shaped
 * image, avatar loading and the console notifier. Services and Channel deliver messages through
 * Loom on the main thread, so those tests enable Loom and step frames or wait with Until before
 * checking results. The relay listens on the port after the game server's, which Harness reserves
 * as a pair.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class PartsTests {
	static string RelayUrl() {
		return "ws://127.0.0.1:" + (int.Parse(Environment.GetEnvironmentVariable("GAME_SERVER_TAIWAN").Split(':')[1]) + 1) + "/";
	}

	static void Ok() {
		Harness.Click("MessagePanel/Button_OK");
	}

	[Fact]
	public void Services_dispatch_the_relayed_messages_to_their_handlers() {
		Harness.Fresh();
		// Main stays empty here: no start-up sync runs behind the test.
		UnityEngine.SceneManagement.SceneManager.sceneTable["Main"] = () => { };
		// Loom must be enabled so the messages handed to the main thread run during frame steps.
		Singleton<Loom>.Instance.enabled = true;
		Services services = Services.Instance;
		services.Init(RelayUrl());
		// Sent before Connect, so it never reaches the relay, which the server log confirms later.
		services.Send("{\"channel\":\"S2C_Message\",\"msg\":\"too early\"}");
		services.Connect();
		Harness.Until(() => services.IsConnect());
		string got = null;
		services.Channel.Register("Own", (json, e) => got = json["msg"].str);
		services.Send("{\"channel\":\"Own\",\"msg\":\"ping\"}");
		services.Send("{\"channel\":\"S2C_Message\",\"msg\":\"hello\"}");
		// An S2C_Message shows its text in a message panel.
		Harness.Until(() => Harness.Count("MessagePanel") == 1);
		Assert.Equal("hello", Harness.Text("MessagePanel/Text"));
		Assert.Equal("ping", got);
		Assert.DoesNotContain(Harness.ServerLog, l => l.Contains("too early"));
		// A message sent as raw UTF-8 bytes is routed like a text message.
		services.WebSocket.Send(System.Text.Encoding.UTF8.GetBytes("{\"channel\":\"Own\",\"msg\":\"bytes\"}"));
		Harness.Until(() => got == "bytes");
		Ok();

		int errors = 0;
		// Two errors in a row run the error callback once, and the test waits for the return to
		// scene Main.
		services.SetErrorCallback(() => errors++);
		services.Send("{\"channel\":\"S2C_Error\",\"msg\":\"e1\"}");
		Harness.Until(() => Harness.Count("MessagePanel") == 1);
		Ok();
		services.Send("{\"channel\":\"S2C_Error\",\"msg\":\"e2\"}");
		Harness.Until(() => Harness.Count("MessagePanel") == 1);
		Ok();
		Assert.Equal(1, errors);
		Harness.Frames(0.1f);
		Assert.Contains("scene: Main", Harness.Output);

		// A kick message clears the saved token after its panel is confirmed.
		services.Send("{\"channel\":\"S2C_Kick\",\"msg\":\"kicked\"}");
		Harness.Until(() => Harness.Count("MessagePanel") == 1);
		Ok();
		Assert.Equal("", PlayerPrefs.GetString("access_token"));

		// A second Init drops the first socket, whose late close leaves the new one alone.
		services.Init(RelayUrl());
		services.Connect();
		Harness.Until(() => services.IsConnect());
		// The sleep gives the first socket's close time to arrive before the state is checked.
		System.Threading.Thread.Sleep(500);
		Harness.Frames(0.1f);
		Assert.True(services.IsConnect());
		Assert.Equal(0, Harness.Count("MessagePanel") + Harness.Count("LoadingPanel"));
		services.Disconnect();
	}

	[Fact]
	public void Services_retry_up_to_the_limit_then_tell_and_Disconnect_ends_the_retries() {
		Harness.Fresh();
		Singleton<Loom>.Instance.enabled = true;
		Services services = Services.Instance;
		int closes = 0;
		services.ReconnectLimit = 2;
		services.ReconnectWaitMS = 100;
		// Port 1 refuses connections, so each attempt fails and the retries run.
		services.Init("ws://127.0.0.1:1/");
		services.WebSocket.Log.Output = (d, p) => { };
		services.WebSocket.OnClose += (s, e) => closes++;
		DateTime start = DateTime.Now;
		services.Connect();
		Harness.Until(() => Harness.Count("MessagePanel") == 1);
		// Two retries 100 ms apart take at least 200 ms before the disconnect message shows.
		Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(200));
		Assert.Equal("與伺服器的連線中斷", Harness.Text("MessagePanel/Text"));
		Ok();

		services.ReconnectWaitMS = 500;
		services.Init("ws://127.0.0.1:1/");
		services.WebSocket.Log.Output = (d, p) => { };
		services.Connect();
		Harness.Frames(0.2f);
		System.Threading.Thread.Sleep(100);
		// Disconnect during the 500 ms retry wait ends the retries, so no message appears and the
		// socket is dropped.
		services.Disconnect();
		System.Threading.Thread.Sleep(700);
		Harness.Frames(0.2f);
		Assert.Equal(0, Harness.Count("MessagePanel"));
		Assert.Null(services.WebSocket);
	}

	[Fact]
	public void Channel_replaces_a_handler_and_drops_a_message_for_an_unknown_channel() {
		Harness.Fresh();
		Singleton<Loom>.Instance.enabled = true;
		Channel channel = new Channel();
		string got = "";
		channel.Register("a", (json, e) => got += "1");
		// A second Register for the same channel replaces the first handler.
		channel.Register("a", (json, e) => got += "2");
		channel.OnMessage("a", new JSONObject());
		// A message for a channel with no handler is dropped without an error.
		channel.OnMessage("b", new JSONObject());
		// Handlers run on the main thread, so a frame step is needed before got changes.
		Harness.Frames(0.1f);
		Assert.Equal("2", got);
		// A channel unregistered before the main thread runs its message drops it.
		channel.OnMessage("a", new JSONObject());
		channel.UnRegister("a");
		Harness.Frames(0.1f);
		Assert.Equal("2", got);
		Assert.DoesNotContain(Harness.Output, l => l.Contains("exception"));
	}

	[Fact]
	public void A_tile_dropped_on_a_box_sits_there_else_goes_home_and_a_disabled_drag_cancels() {
		Harness.Fresh();
		Box box = new GameObject("Box").AddComponent<Box>();
		box.transform.position = new Vector3(200, 100);
		int got = -1;
		box.onEndDrag.AddListener(i => got = i);
		Drag tile = new GameObject("Tile").AddComponent<Drag>();
		tile.objIndex = 3;
		PointerEventData data = new PointerEventData(EventSystem.current);
		tile.OnBeginDrag(data);
		Input.mousePosition = new Vector3(190, 95);
		tile.OnDrag(data);
		// Entering the box makes it the drop target, so ending the drag snaps the tile to the
		// box's x of 200 and reports index 3.
		box.OnPointerEnter(data);
		tile.OnEndDrag(data);
		Assert.Equal(3, got);
		Assert.Equal(200, tile.transform.position.x);
		Assert.Same(box, tile.currentBox);

		// After Restore the tile is dragged again but leaves the box before the drop, so it goes
		// back to x 0.
		tile.Restore(true);
		tile.OnBeginDrag(data);
		tile.OnDrag(data);
		box.OnPointerExit(data);
		tile.OnEndDrag(data);
		Assert.Equal(0, tile.transform.position.x);

		// With dragging disabled, OnBeginDrag clears pointerDrag, which cancels the drag.
		tile.dragEnabled = false;
		data.pointerDrag = tile.gameObject;
		tile.OnBeginDrag(data);
		Assert.Null(data.pointerDrag);
	}

	[Fact]
	public void A_collider_image_hits_only_inside_its_collider() {
		Harness.Fresh();
		GameObject go = new GameObject("Shape");
		go.transform.position = new Vector3(50, 50);
		// A 20 × 10 box centred at (50, 50) covers x 40 to 60 and y 45 to 55: (59, 54) is inside,
		// while y 56 is outside.
		go.AddComponent<BoxCollider2D>().size = new Vector2(20, 10);
		ColliderImage image = go.AddComponent<ColliderImage>();
		Assert.True(image.IsRaycastLocationValid(new Vector2(59, 54), null));
		Assert.False(image.IsRaycastLocationValid(new Vector2(55, 56), null));
	}

	[Fact]
	public void Avatar_load_writes_the_default_suit_shows_linked_sprites_and_hides_unknown_names() {
		Harness.Fresh();
		Avatar2D avatar = Avatar2D.Instance;
		avatar.Init();
		JSONObject user = new JSONObject("{\"sex\":1}");
		GameObject root = avatar.Load(null, user);
		// For a user without an avatar, the default suit for sex 1 is written back into the user's
		// JSON.
		Assert.Equal("face_a_color_2", user["avatar"][0].str);
		Assert.Equal("pants_1", root.transform.Find("Image_8").GetComponent<Image>().sprite.name);
		Assert.Equal("body_color_2", root.transform.Find("Image_11").GetComponent<Image>().sprite.name);
		Assert.Equal("hair_1_1", root.transform.Find("Image_12").GetComponent<Image>().sprite.name);
		Assert.False(root.transform.Find("Image_9").gameObject.activeSelf);
		// Unknown names hide their image, and the body colour follows the face colour number.
		root = avatar.Load(root, new JSONObject("{\"avatar\":[\"face_b_color_3\",\"nope\",\"\",\"\",\"\",\"hair_5\"]}"));
		Assert.False(root.transform.Find("Image_2").gameObject.activeSelf);
		Assert.False(root.transform.Find("Image_12").gameObject.activeSelf);
		Assert.Equal("body_color_3", root.transform.Find("Image_11").GetComponent<Image>().sprite.name);
		Assert.Null(avatar.GetItem(5, "nope"));
		// An item's shop name leads to its shop sprite.
		Assert.Equal("shop_hair_3", avatar.GetShopSprite(avatar.GetItem(5, "hair_3_2").shopName).name);
	}

	[Fact]
	public void The_notifier_shows_its_queue_drains_it_on_Close_and_ignores_later_messages() {
		System.IO.TextWriter console = Console.Out;
		System.IO.StringWriter shown = new System.IO.StringWriter();
		// Console output is captured, since the notifier prints each message as Summary: Body.
		Console.SetOut(shown);
		Notifier notifier = new Notifier();
		for (int i = 0; i < 3; i++) {
			notifier.Notify(new NotificationMessage { Summary = "s", Body = "b" + i });
		}
		// Close shows all three queued messages in order and leaves the queue empty.
		notifier.Close();
		Console.SetOut(console);
		Assert.Equal(0, notifier.Count);
		Assert.Equal("s: b0\ns: b1\ns: b2\n", shown.ToString().Replace("\r", ""));
		// A message after Close is not queued.
		notifier.Notify(new NotificationMessage { Summary = "s", Body = "late" });
		Assert.Equal(0, notifier.Count);
	}
}
