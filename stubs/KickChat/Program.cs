// A stand-in for Kick's chat server, for runs and tests here: it takes the bridge's WebSocket, prints the chatroom
// that the bridge subscribed to, and sends each line typed on its input, "<sender id> <text>", as a chat message
// of that chatroom.
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

public class Program
{
	static WebSocket? socket;
	static int chatroomID;
	static async Task Main(string[] args)
	{
		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:5001/");
		listener.Start();
		Console.WriteLine("Kick chat stand-in on ws://127.0.0.1:5001/");
		_ = Task.Run(async () =>
		{
			while (true)
			{
				var context = await listener.GetContextAsync();
				var webSocket = (await context.AcceptWebSocketAsync(null)).WebSocket;
				byte[] buffer = new byte[1024];
				var result = await webSocket.ReceiveAsync(buffer, CancellationToken.None);
				chatroomID = JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement.GetProperty("ChatroomId").GetInt32();
				socket = webSocket;
				Console.WriteLine($"Subscribed to chatroom {chatroomID}");
			}
		});
		while (Console.ReadLine() is string line)
		{
			string[] parts = line.Split(' ', 2);
			if (socket == null || parts.Length < 2 || !int.TryParse(parts[0], out int senderID))
				continue;
			var message = new { ChatroomId = chatroomID, Sender = new { Id = senderID }, Content = parts[1] };
			await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
		}
	}
}
