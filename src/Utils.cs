using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class Utils : MonoBehaviour {
	/// <summary>
	/// Starts a fresh back-key stack, fades out, then loads the scene; without a Fading it loads at
	/// once.
	/// </summary>
	public void FadeScene(string scene, Fading fading) {
		ActionManager actionManager = Singleton<ActionManager>.Instance;
		actionManager.Clear();
		actionManager.SetBegin(null);
		if (fading) {
			fading.FadeOut(() => SceneManager.LoadScene(scene, LoadSceneMode.Single));
		} else {
			SceneManager.LoadScene(scene, LoadSceneMode.Single);
		}
	}

	/// <summary>
	/// Gives the image of a downloaded file as a sprite, downloading it first when it is not on disk.
	/// </summary>
	public void LoadImage(string url, UnityAction<Sprite> callback) {
		string path = Define.DOWNLOAD_PATH + Path.GetFileName(url);
		if (!File.Exists(path)) {
			DownloadAndSaveImage(url, "", (error) => {
				if (String.IsNullOrEmpty(error)) {
					LoadImage(url, callback);
				}
			});
			return;
		}
		Texture2D texture = new Texture2D(2, 2);
		texture.name = Path.GetFileNameWithoutExtension(path);
		if (texture.LoadImage(File.ReadAllBytes(path))) {
			callback(Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)));
		}
	}

	/// <summary>
	/// Saves the file at url under DOWNLOAD_PATH/folder with its own file name, then calls back on the
	/// main thread with null, or the error.
	/// </summary>
	public void DownloadAndSaveImage(string url, string folder, UnityAction<string> callback) {
		string dir = Define.DOWNLOAD_PATH + (folder == "" ? "" : folder + "/");
		new Thread(() => {
			string error = null;
			try {
				Directory.CreateDirectory(dir);
				using (WebClient client = new WebClient()) {
					client.Proxy = null;
					client.DownloadFile(url, dir + Path.GetFileName(url));
				}
			} catch (Exception e) {
				error = e.Message;
			}
			Loom.QueueOnMainThread(() => callback(error));
		}) { IsBackground = true }.Start();
	}

	/// <summary>
	/// True when no network interface has an IPv4 address.
	/// </summary>
	public static bool IsIPv6Only() {
		return !NetworkInterface.GetAllNetworkInterfaces()
			.SelectMany(n => n.GetIPProperties().UnicastAddresses)
			.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
	}
}
