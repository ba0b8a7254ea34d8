using UnityEngine;

/// <summary>
/// One instance per type: Instance finds it in the scene or makes a GameObject for it, and keeps
/// that object across scene loads.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour {
	private static T instance;

	public static T Instance {
		get {
			if (!instance) {
				instance = FindObjectOfType<T>();
				if (!instance) {
					instance = new GameObject(typeof(T).Name).AddComponent<T>();
				}
				DontDestroyOnLoad(instance.gameObject);
			}
			return instance;
		}
	}
}
