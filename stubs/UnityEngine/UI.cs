// Stand-in for Unity's UI, events, event system, scene manager and sprite atlas. No drawing:
// the player reads the tree and clicks buttons by path.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	public class UnityEvent
	{
		List<UnityAction> listeners = new List<UnityAction>();
		public void AddListener(UnityAction call) { listeners.Add(call); }
		public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
	}

	public class UnityEvent<T0>
	{
		List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
		public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
		public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in listeners.ToArray()) a(arg0); }
	}
}

namespace UnityEngine.EventSystems
{
	public class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake() { }
	}

	// One per scene, made when first asked for; a disabled one lets no click through.
	public class EventSystem : UIBehaviour
	{
		static EventSystem instance;
		public GameObject currentSelectedGameObject;

		/// <summary>
		/// Creates an EventSystem object on first use here, while Unity's EventSystem.current gives
		/// null until an EventSystem exists in the scene.
		/// </summary>
		public static EventSystem current {
			get {
				if (!instance)
					instance = new GameObject("EventSystem").AddComponent<EventSystem>();
				return instance;
			}
		}

		public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
	}

	public class PointerEventData
	{
		public GameObject pointerDrag;
		public PointerEventData(EventSystem eventSystem) { }
	}

	public interface IEventSystemHandler { }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
	using UnityEngine.EventSystems;

	public class Graphic : UIBehaviour { public Color color = Color.white; }

	public class Text : Graphic
	{
		public string text = "";
		public Font font;
	}

	public class Image : Graphic
	{
		public Sprite sprite;
		public bool preserveAspect;
		/// <summary>
		/// Does nothing here, while Unity resizes the image's RectTransform to the sprite's pixel
		/// size.
		/// </summary>
		public void SetNativeSize() { }
		public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) { return true; }
	}

	public class Button : UIBehaviour
	{
		public class ButtonClickedEvent : UnityEvent { }
		public ButtonClickedEvent onClick = new ButtonClickedEvent();
		public bool interactable = true;
	}

	public class GraphicRaycaster : UIBehaviour { }
}

namespace UnityEngine.U2D
{
	public class SpriteAtlas : Object
	{
		/// <summary>
		/// Gives a new sprite of the asked name for any name at all, while Unity returns null for a
		/// name the atlas does not hold.
		/// </summary>
		public Sprite GetSprite(string name) { return new Sprite { name = name }; }
	}
}

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single, Additive }

	// Loads happen at the start of the next frame. The scene table (name -> builder) is the
	// player's: it makes the roots that the scene file would hold.
	public static class SceneManager
	{
		public static Dictionary<string, Action> sceneTable = new Dictionary<string, Action>();
		internal static string building, activeScene = "";
		static List<Action> pending = new List<Action>();

		public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
		{
			pending.Add(() => {
				Engine.Print("scene: " + sceneName + (mode == LoadSceneMode.Additive ? " (additive)" : ""));
				if (mode == LoadSceneMode.Single) {
					foreach (GameObject root in Engine.roots.Where(r => !r.kept).ToList())
						Object.DestroyImmediate(root);
					activeScene = sceneName;
				}
				building = sceneName;
				try {
					sceneTable[sceneName]();
				} finally {
					building = null;
				}
			});
		}

		public static void UnloadSceneAsync(string sceneName)
		{
			pending.Add(() => {
				Engine.Print("scene unloaded: " + sceneName);
				foreach (GameObject root in Engine.roots.Where(r => r.scene == sceneName && !r.kept).ToList())
					Object.DestroyImmediate(root);
			});
		}

		internal static void RunPending()
		{
			List<Action> run = pending;
			pending = new List<Action>();
			foreach (Action a in run)
				a();
		}

		internal static void Reset() { pending.Clear(); activeScene = ""; }
	}
}
