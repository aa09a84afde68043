// Replaces KickLib, which no registry here serves, with only what the bridge calls: a client that takes Kick
// chat over a WebSocket from the chat server at KICK_CHAT_URL, by default the stand-in in stubs/KickChat.
using System.Net.WebSockets;
using System.Text.Json;
using KickLib.Client.Interfaces;
using KickLib.Client.Models.Args;

namespace KickLib.Client.Interfaces
{
	public interface IKickClient
	{
		event EventHandler<ChatMessageEventArgs> OnMessage;
		Task ListenToChatRoomAsync(int chatroomID);
		Task ConnectAsync();
	}
}

namespace KickLib.Client.Models.Args
{
	public class ChatMessageEventArgs : EventArgs
	{
		public ChatMessage Data { get; set; } = new();
	}
	public class ChatMessage
	{
		public ChatSender Sender { get; set; } = new();
		public string Content { get; set; } = "";
	}
	public class ChatSender
	{
		public int Id { get; set; }
	}
}

namespace KickLib.Client
{
	public class KickClient : IKickClient
	{
		readonly ClientWebSocket _socket = new();
		readonly List<int> _chatrooms = new();
		public event EventHandler<ChatMessageEventArgs>? OnMessage;
		public Task ListenToChatRoomAsync(int chatroomID)
		{
			_chatrooms.Add(chatroomID);
			return Task.CompletedTask;
		}
		public async Task ConnectAsync()
		{
			string url = Environment.GetEnvironmentVariable("KICK_CHAT_URL") ?? "ws://127.0.0.1:5001/";
			await _socket.ConnectAsync(new Uri(url), CancellationToken.None);
			foreach (int chatroomID in _chatrooms)
			{
				byte[] subscription = JsonSerializer.SerializeToUtf8Bytes(new { ChatroomId = chatroomID });
				await _socket.SendAsync(subscription, WebSocketMessageType.Text, true, CancellationToken.None);
			}
			_ = Task.Run(ReceiveLoop);
		}
		async Task ReceiveLoop()
		{
			byte[] buffer = new byte[65536];
			while (_socket.State == WebSocketState.Open)
			{
				// A message may come in several frames, so they are joined until its end.
				int count = 0;
				WebSocketReceiveResult result;
				do
				{
					result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
					count += result.Count;
				}
				while (!result.EndOfMessage);
				if (result.MessageType == WebSocketMessageType.Close)
					break;
				var message = JsonSerializer.Deserialize<ChatMessage>(buffer.AsSpan(0, count))!;
				OnMessage?.Invoke(this, new ChatMessageEventArgs { Data = message });
			}
		}
	}
}
