using System;
using System.Collections.Generic;

public delegate void ChannelHandler(JSONObject json, EventArgs e = null);

public class Channel {
	private Dictionary<string, ChannelHandler> _channel = new Dictionary<string, ChannelHandler>();

	/// <summary>
	/// One handler per channel; registering the same channel again replaces the earlier handler.
	/// </summary>
	public void Register(string channel, ChannelHandler handler) {
		lock(_channel) {
			if(_channel.ContainsKey(channel)) {
				_channel.Remove(channel);
			}
			_channel.Add(channel, handler);
		}
	}

	public void UnRegister(string channel) {
		lock(_channel) {
			_channel.Remove(channel);
		}
	}

	public bool IsRegister(string channel) {
		lock(_channel) {
			return _channel.ContainsKey(channel);
		}
	}

	/// <summary>
	/// Messages for unregistered channels are dropped, also when the channel is unregistered
	/// before its handler runs; handlers run later on the main thread through Loom. Sockets call
	/// this from their own threads, so the dictionary is locked.
	/// </summary>
	public void OnMessage(string channel, JSONObject json) {
        if(IsRegister(channel)) {
			Loom.QueueOnMainThread(() => {
				ChannelHandler handler;
				lock(_channel) {
					_channel.TryGetValue(channel, out handler);
				}
				if(handler != null) {
					handler(json);
				}
			});
		}
	}
}
