using System;
using System.Collections.Generic;

public delegate void ChannelHandler(JSONObject json, EventArgs e = null);

public class Channel {
	private Dictionary<string, ChannelHandler> _channel = new Dictionary<string, ChannelHandler>();

	/// <summary>
	/// One handler per channel; registering the same channel again replaces the earlier handler.
	/// </summary>
	public void Register(string channel, ChannelHandler handler) {
		if(_channel.ContainsKey(channel)) {
			_channel.Remove(channel);
		}
		_channel.Add(channel, handler);
	}

	public void UnRegister(string channel) {
		_channel.Remove(channel);
	}

	public bool IsRegister(string channel) {
		return _channel.ContainsKey(channel);
	}

	/// <summary>
	/// Messages for unregistered channels are dropped; handlers run later on the main thread
	/// through Loom.
	/// </summary>
	public void OnMessage(string channel, JSONObject json) {
        if(_channel.ContainsKey(channel)) {
			Loom.QueueOnMainThread(() => {
				_channel[channel](json);
			});
		}
	}
}
