// Stand-in for the Unity engine's value types, assets, time, input, settings and services.
// Art and sound are blank: a clip lasts its samples over its frequency, a blank clip 1 second.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
	/// <summary>
	/// PlayerPrefs writes the file on every Set; Unity writes prefs only on Save or at quit.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute { public RequireComponent(Type type) { } }

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDelta)
		{
			Vector2 d = new Vector2(target.x - current.x, target.y - current.y);
			float len = (float)Math.Sqrt(d.x * d.x + d.y * d.y);
			if (len <= maxDelta || len == 0)
				return target;
			return new Vector2(current.x + d.x / len * maxDelta, current.y + d.y / len * maxDelta);
		}
		public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
		public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0); }
		public override string ToString() { return "(" + x + ", " + y + ")"; }
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
		public static Vector3 one { get { return new Vector3(1, 1, 1); } }
		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
		{
			t = Math.Max(0, Math.Min(1, t));
			return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
		}
		public static float Distance(Vector3 a, Vector3 b)
		{
			Vector3 d = a - b;
			return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
		}
		public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static Color white { get { return new Color(1, 1, 1); } }
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public static class Time
	{
		public static float time { get { return Engine.time; } }
		public static float deltaTime { get { return Engine.deltaTime; } }
		public static float realtimeSinceStartup { get { return Engine.realtime; } }
	}

	public static class Random
	{
		static System.Random rand = new System.Random();
		public static int Range(int min, int max) { return rand.Next(min, max); }
	}

	public enum KeyCode { Escape }

	public static class Input
	{
		static HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
		public static Vector3 mousePosition;

		// The key counts as pressed for the whole next frame.
		public static void Press(KeyCode key) { pressed.Add(key); }
		public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

		internal static void BeginFrame()
		{
			down = pressed;
			pressed = new HashSet<KeyCode>();
		}
	}

	public static class Application
	{
		public static string version = "1.0.0";

		// Settings and downloads live here; GAME_DATA_DIR moves it.
		public static string persistentDataPath {
			get {
				return Environment.GetEnvironmentVariable("GAME_DATA_DIR")
					?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "hanzi-game");
			}
		}

		public static void Quit() { Engine.Print("quit"); Engine.QuitRequested = true; }
		public static void OpenURL(string url) { Engine.Print("open url: " + url); }
	}

	public static class SystemInfo
	{
		public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
	}

	// All prefs in one JSON file under persistentDataPath, written on each change.
	public static class PlayerPrefs
	{
		class Store
		{
			public Dictionary<string, int> i = new Dictionary<string, int>();
			public Dictionary<string, float> f = new Dictionary<string, float>();
			public Dictionary<string, string> s = new Dictionary<string, string>();
		}

		static Store store;
		static string loadedPath;

		static string FilePath { get { return Path.Combine(Application.persistentDataPath, "prefs.json"); } }

		static Store Data {
			get {
				if (store == null || loadedPath != FilePath) {
					loadedPath = FilePath;
					store = File.Exists(loadedPath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(loadedPath)) : new Store();
				}
				return store;
			}
		}

		/// <summary>
		/// This is the on-every-change write; a Set to an unwritable path throws here, not later.
		/// </summary>
		static void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
			File.WriteAllText(FilePath, JsonConvert.SerializeObject(store, Formatting.Indented));
		}

		static T Get<T>(Dictionary<string, T> d, string key, T defaultValue) { T v; return d.TryGetValue(key, out v) ? v : defaultValue; }

		static void Set<T>(Dictionary<string, T> d, string key, T value)
		{
			Data.i.Remove(key);
			Data.f.Remove(key);
			Data.s.Remove(key);
			d[key] = value;
			Save();
		}

		public static int GetInt(string key, int defaultValue = 0) { return Get(Data.i, key, defaultValue); }
		public static float GetFloat(string key, float defaultValue = 0) { return Get(Data.f, key, defaultValue); }
		public static string GetString(string key, string defaultValue = "") { return Get(Data.s, key, defaultValue); }
		public static void SetInt(string key, int value) { Set(Data.i, key, value); }
		public static void SetFloat(string key, float value) { Set(Data.f, key, value); }
		public static void SetString(string key, string value) { Set(Data.s, key, value); }
	}

	// A TextAsset is read from the Resources folder beside the program; other assets are blank.
	public static class Resources
	{
		/// <summary>
		/// Unity gives null for a missing asset of any type; this stub returns a blank asset of
		/// every type but TextAsset.
		/// </summary>
		public static T Load<T>(string path) where T : Object
		{
			string name = Path.GetFileName(path);
			if (typeof(T) == typeof(TextAsset)) {
				string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", path + ".json");
				return File.Exists(file) ? new TextAsset { name = name, text = File.ReadAllText(file) } as T : null;
			}
			if (typeof(T) == typeof(GameObject))
				return new GameObject(name, true) as T;
			T asset = (T)Activator.CreateInstance(typeof(T));
			asset.name = name;
			return asset;
		}

		public static void UnloadUnusedAssets() { }
	}

	public class TextAsset : Object { public string text = ""; }
	public class Font : Object { }
	public class Camera : Behaviour { }

	public class Texture2D : Object
	{
		public int width, height;
		public Texture2D(int width, int height) { this.width = width; this.height = height; }
		/// <summary>
		/// Decodes nothing: any non-empty data counts as loaded and width and height stay as built,
		/// unlike Unity, which reads the image's size.
		/// </summary>
		public bool LoadImage(byte[] data) { return data.Length > 0; }
	}

	public class Sprite : Object
	{
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { name = texture.name }; }
	}

	public class AudioClip : Object
	{
		public float length = 1;
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			return new AudioClip { name = name, length = (float)lengthSamples / frequency };
		}
	}

	// Plays nothing: prints the clip's name, and counts as playing for the clip's length.
	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1;
		public bool loop;
		float endTime = -1;

		public bool isPlaying { get { return endTime >= 0 && (loop || Time.time < endTime); } }

		public void Play()
		{
			endTime = Time.time + clip.length;
			Engine.Print((loop ? "music: " : "sound: ") + clip.name);
		}

		public void Stop() { endTime = -1; }
	}

	public class AnimationState { public float length = 1, speed = 1, time; }

	public class Animation : Behaviour
	{
		Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
		public string playing;

		public AnimationState this[string clip] {
			get {
				if (!states.ContainsKey(clip))
					states[clip] = new AnimationState();
				return states[clip];
			}
		}

		/// <summary>
		/// Always true and always makes the state, where Unity returns false for a clip the
		/// component lacks.
		/// </summary>
		public bool Play(string clip) { playing = clip; this[clip].time = 0; return true; }
		public void Stop() { playing = null; }
		public void Rewind(string clip) { this[clip].time = 0; }
	}

	public class Canvas : Behaviour { public int sortingOrder; public bool overrideSorting; }
	public class CanvasGroup : Behaviour { public bool blocksRaycasts = true; }

	public abstract class Collider2D : Behaviour { public abstract bool OverlapPoint(Vector2 point); }

	public class BoxCollider2D : Collider2D
	{
		public Vector2 size = new Vector2(1, 1), offset;
		public override bool OverlapPoint(Vector2 point)
		{
			Vector3 c = transform.position + (Vector3)offset;
			return Math.Abs(point.x - c.x) <= size.x / 2 && Math.Abs(point.y - c.y) <= size.y / 2;
		}
	}
}
