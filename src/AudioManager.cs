using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

public class AudioEnum {
	/// <summary>
	/// UI sounds by index.
	/// </summary>
	public enum PlaySound { ButtonClick, Success, Fail, GameOver }
}

public enum SoundType { Touch = AudioEnum.PlaySound.ButtonClick }

/// <summary>
/// Background music, UI sounds by index, and named sounds: downloaded files registered with
/// AddSoundURL, or clips from Resources.
/// </summary>
public class AudioManager : Singleton<AudioManager> {
	private class Playing {
		public AudioSource source;
		public UnityAction callback;
		public bool named;
	}

	private static readonly string[] uiSounds = { "Sounds/UI/button_click", "Sounds/UI/success", "Sounds/UI/fail", "Sounds/UI/game_over" };
	private static readonly string[] musics = { "Sounds/Music/main" };

	private Dictionary<string, string> soundFiles = new Dictionary<string, string>();
	private Dictionary<string, AudioClip> preloaded = new Dictionary<string, AudioClip>();
	private List<Playing> playing = new List<Playing>();
	private AudioSource music;
	private float musicVol = 1f;

	void Awake() {
		music = gameObject.AddComponent<AudioSource>();
		music.loop = true;
	}

	void Update() {
		foreach (Playing p in playing.Where(p => !p.source.isPlaying).ToList()) {
			Stop(p);
			if (p.callback != null) {
				p.callback();
			}
		}
	}

	/// <summary>
	/// restart false leaves the same music playing on.
	/// </summary>
	public void PlayMusic(int index, bool restart) {
		AudioClip clip = Resources.Load<AudioClip>(musics[index]);
		if (!restart && music.isPlaying && music.clip.name == clip.name) {
			return;
		}
		music.clip = clip;
		music.volume = musicVol;
		// Music stays off while pp_music is 0.
		if (PlayerPrefs.GetInt("pp_music", 1) > 0) {
			music.Play();
		}
	}

	public void SetMusicVol(float vol) {
		musicVol = vol;
		music.volume = vol;
	}

	public void SetMusicEnable(bool enable) {
		if (!enable) {
			music.Stop();
		} else if (music.clip != null && !music.isPlaying) {
			music.Play();
		}
	}

	public void StopAllMusic() {
		music.Stop();
	}

	/// <summary>
	/// Registers the downloaded file (under Define.SOUND_PATH) that holds the sound of this name.
	/// </summary>
	public void AddSoundURL(string name, string fileName) {
		soundFiles[name] = fileName;
	}

	/// <summary>
	/// Calls back true when the downloaded file of this name is on disk and loaded, else false. The
	/// audio device stand-in decodes nothing: a loaded clip lasts 1 second.
	/// </summary>
	public void PreloadSound(string name, UnityAction<bool> callback) {
		bool found = soundFiles.ContainsKey(name) && File.Exists(Define.SOUND_PATH + soundFiles[name]);
		if (found) {
			preloaded[name] = AudioClip.Create(name, 44100, 1, 44100, false);
		}
		callback(found);
	}

	public void PreloadResourceSound(string path, string name) {
		preloaded[name] = Resources.Load<AudioClip>(path);
	}

	public void ClearPreloadSound() {
		preloaded.Clear();
	}

	/// <summary>
	/// Plays a preloaded sound by name, or else the clip at that Resources path; the callback runs
	/// when it ends, at once when there is no name. A named sound cuts the named sounds still playing
	/// unless stopOthers is false.
	/// </summary>
	public void PlaySound(string name, UnityAction callback = null, bool stopOthers = true) {
		if (string.IsNullOrEmpty(name)) {
			if (callback != null) {
				callback();
			}
			return;
		}
		if (stopOthers) {
			foreach (Playing p in playing.Where(p => p.named).ToList()) {
				Stop(p);
			}
		}
		Play(preloaded.ContainsKey(name) ? preloaded[name] : Resources.Load<AudioClip>(name), callback, true);
	}

	/// <summary>
	/// Plays a UI sound. A musicVolume of zero or more is the music's volume while the sound plays;
	/// below zero leaves the music as it is.
	/// </summary>
	public void PlaySound(int index, float musicVolume = -1f) {
		UnityAction restore = null;
		if (musicVolume >= 0) {
			music.volume = musicVolume;
			restore = () => music.volume = musicVol;
		}
		Play(Resources.Load<AudioClip>(uiSounds[index]), restore, false);
	}

	public void PlaySound(SoundType type) {
		PlaySound((int)type);
	}

	public void StopAllSound() {
		foreach (Playing p in playing.ToList()) {
			Stop(p);
		}
	}

	private void Play(AudioClip clip, UnityAction callback, bool named) {
		AudioSource source = gameObject.AddComponent<AudioSource>();
		source.clip = clip;
		source.Play();
		playing.Add(new Playing { source = source, callback = callback, named = named });
	}

	private void Stop(Playing p) {
		playing.Remove(p);
		p.source.Stop();
		Destroy(p.source);
	}
}
