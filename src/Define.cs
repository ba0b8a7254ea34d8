using System;
using UnityEngine;

/// <summary>
/// Server address and download folders.
/// </summary>
public class Define {
	public enum HOST_NAME { Taiwan }

	/// <summary>
	/// Base URL of the server API, ending in "/".
	/// </summary>
	public static string URL = HostURL(HOST_NAME.Taiwan, false);

	public static string DOWNLOAD_PATH {
		get { return Application.persistentDataPath + "/download/"; }
	}

	public static string SOUND_PATH {
		get { return DOWNLOAD_PATH + "sound/"; }
	}

	public static void InitURL(HOST_NAME host, bool ipv6Only) {
		URL = HostURL(host, ipv6Only);
	}

	/// <summary>
	/// The address of each host is a setting, GAME_SERVER_&lt;HOST&gt; (host:port) in the
	/// environment; it defaults to this machine, over IPv6 when the network has nothing else.
	/// </summary>
	private static string HostURL(HOST_NAME host, bool ipv6Only) {
		string address = Environment.GetEnvironmentVariable("GAME_SERVER_" + host.ToString().ToUpper());
		return "http://" + (address ?? (ipv6Only ? "[::1]:5080" : "127.0.0.1:5080")) + "/";
	}
}
