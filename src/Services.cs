using System;
using UnityEngine;
using UnityEngine.Events;
using WebSocketSharp;
using Language;

public class Services : Singleton<Services> {
	private WebSocket _webSocket;
	private Channel _channel;
	private UnityAction _errorCallback = null;

	// reconnect
	private int _reconnectLimit = 3;
	private int _reconnectCount = 0;
	private int _reconnectWaitMS = 0;
	private object _monitor = new object();

	public WebSocket WebSocket {
		get { return _webSocket; }
	}

	public Channel Channel {
		get { return _channel; }
	}

	public int ReconnectLimit {
		get { return _reconnectLimit; }
		set { _reconnectLimit = value; }
	}

	public int ReconnectWaitMS {
		get { return _reconnectWaitMS; }
		set { _reconnectWaitMS = value; }
	}

	// Awake is called when the script instance is being loaded
	void Awake () {
		// Built-in handlers for server notices, errors and kicks are registered once, when the
		// channel is first created.
		if(_channel == null) {
			_channel = new Channel();
			if(_channel != null) {
				_channel.Register("S2C_Message", (json, e) => {
					MessagePanel.ShowMessage(json["msg"].str);
				});

				_channel.Register("S2C_Error", (json, e) => {
					LoadingPanel.Close();
					MessagePanel.ShowMessage(json["msg"].str, () => {
						// A callback from SetErrorCallback is used for one error and then cleared;
						// without one, the error returns to the Main scene.
						if(_errorCallback != null) {
							_errorCallback();
							_errorCallback = null;
						} else {
							GameObject canvas = GameObject.Find("Canvas");
							Fading fading = null;
							if(canvas != null) {
								fading = canvas.GetComponent<Fading>();
							}
							
							Singleton<Utils>.Instance.FadeScene("Main", fading);
						}
					});
				});

				_channel.Register("S2C_Kick", (json, e) => {
					LoadingPanel.Close();
					MessagePanel.ShowMessage(json["msg"].str, () => {
						// A kick clears the user data before returning to the Main scene.
						Singleton<UserInfo>.Instance.Clear();

						GameObject canvas = GameObject.Find("Canvas");
						Fading fading = null;
						if(canvas != null) {
							fading = canvas.GetComponent<Fading>();
						}
						
						Singleton<Utils>.Instance.FadeScene("Main", fading);
					});
				});
			}
		}
	}

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}

	public void OnDestroy() {
		Release();
	}

	public void Release() {
		Disconnect();
	}

	/// <summary>
	/// Only one socket is kept, so a previous socket is closed and dropped before a new one is
	/// made.
	/// </summary>
	public void Init(string url) {
		if(_webSocket != null) {
			Release();
		}

		_webSocket = new WebSocket(url);
		if(_webSocket != null) {
			_webSocket.EmitOnPing = true;

			_webSocket.OnOpen += (sender, e) => {
				// A successful open resets the retry count, so each new disconnect gets the full
				// ReconnectLimit.
				_reconnectCount = 0;
				// Runs on the socket's thread, so the scene is changed on the main thread.
				Loom.QueueOnMainThread(() => {
					if(Game.self != null) {
						GameObject canvas = GameObject.Find("Canvas");
						Fading fading = null;
						if(canvas != null) {
							fading = canvas.GetComponent<Fading>();
						}
						
						Singleton<Utils>.Instance.FadeScene("Game", fading);
					}
				});
			};

			_webSocket.OnMessage += (sender, e) => {
				if(!e.IsPing) {
					if(e.IsText) {
						JSONObject json = new JSONObject(e.Data);
						_channel.OnMessage(json["channel"].str, json);
					} else if(e.IsBinary) {
						// A binary frame carries the same JSON message as UTF-8 bytes.
						JSONObject json = new JSONObject(System.Text.Encoding.UTF8.GetString(e.RawData));

						_channel.OnMessage(json["channel"].str, json);
					}
				}
			};

			_webSocket.OnClose += (sender, e) => {
				// Runs on the socket's thread. A limit of zero turns reconnecting off, and a socket
				// that Disconnect has cleared or a later Init has replaced is not retried.
				if(_webSocket == sender && _reconnectLimit > 0) {
					if(_reconnectCount < _reconnectLimit) {
						if(_reconnectWaitMS > 0) {
							lock(_monitor) {
								// Disconnect pulses the monitor to end this wait early; another
								// socket afterwards means Disconnect or Init was called, so no
								// retry is made.
								System.Threading.Monitor.Wait(_monitor, TimeSpan.FromMilliseconds(_reconnectWaitMS));
							}
							if(_webSocket != sender) {
								return;
							}
						}

						// With a limit of 3, three closes in a row each retry; the fourth resets
						// the count and shows the disconnect message.
						_reconnectCount++;

						Loom.QueueOnMainThread(() => {
							LoadingPanel.Show(LanguageService.Instance.GetStringByKey("reconnecting"));
						});

						Connect();
						return;
					}

					_reconnectCount = 0;
				}

				// When Disconnect has already cleared the socket, or Init has replaced it, only the
				// loading panel is closed.
				Loom.QueueOnMainThread(() => {
					LoadingPanel.Close();
					if(_webSocket == sender) {
						MessagePanel.ShowMessage(LanguageService.Instance.GetStringByKey("disconnect"), () => {
							GameObject canvas = GameObject.Find("Canvas");
							Fading fading = null;
							if(canvas != null) {
								fading = canvas.GetComponent<Fading>();
							}
							Singleton<Utils>.Instance.FadeScene("Main", fading);
						});

						_webSocket.CloseAsync(CloseStatusCode.Away);
						_webSocket = null;
					}
				});
			};

			_webSocket.OnError += (sender, e) => {
			};
		}
	}

	public void Connect() {
		if(_webSocket != null) {
			_webSocket.ConnectAsync();
		}
	}

	public void Disconnect() {
		if(_webSocket != null) {
			if(_webSocket.ReadyState == WebSocketState.Open || _webSocket.ReadyState == WebSocketState.Connecting) {
				_webSocket.CloseAsync(CloseStatusCode.Away);
			}
			// The field is cleared before Pulse so a waiting OnClose sees null and does not
			// reconnect.
			_webSocket = null;

			lock(_monitor) {
				System.Threading.Monitor.Pulse(_monitor);
			}
		}
	}

	public void Send(string data) {
		// Sends are dropped unless the socket is open.
		if(_webSocket != null && _webSocket.ReadyState == WebSocketState.Open) {
			_webSocket.Send(data);
		}
	}

	public void Send(JSONObject json) {
		Send(json.Print());
	}

	public bool IsConnect() {
		return (_webSocket != null && _webSocket.ReadyState == WebSocketState.Open);
	}

	public void SetErrorCallback(UnityAction callback) {
		_errorCallback = callback;
	}

}
