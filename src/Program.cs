using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using KickLib.Client;
using KickLib.Client.Interfaces;
using KickLib.Client.Models.Args;

public class Program
{
	static TcpClient? client;
	static NetworkStream? stream;
	static Thread? _tcpListenerThread;
	static CancellationTokenSource? _cts;
	public static string BridgeAppName => "SIPKickNET8Bridge";
	public static string AppInformation => "Streamer Integration Plus (Kick Integration Bridge) v1.0 | Made by Telvevik";
	static async Task Main(string[] args)
	{
		try
		{
			// Every other process named BridgeAppName is ended before connecting. The current
			// process is left out by its id.
			Process[] bridges = GetRunningBridgesExceptItself();
			foreach (var bridge in bridges)
			{
				bridge.Kill();
			}
			AppDomain.CurrentDomain.ProcessExit += (s, e) => CleanupBeforeExit();

			client = new TcpClient();
			client.Connect("127.0.0.1", 5000);
			_cts = new CancellationTokenSource();
			// The thread cancels _cts when its loop ends, which ends the infinite delay in Main.
			_tcpListenerThread = new Thread(() => ListenThread(_cts.Token))
			{
				IsBackground = true,
				Priority = ThreadPriority.AboveNormal
			};
			_tcpListenerThread.Start();
			// The listener thread is a background thread and would not keep the process alive, so
			// Main waits here until the thread ends and cancels the token.
			await Task.Delay(-1, _cts.Token);
		}
		catch (OperationCanceledException)
		{
		}
		catch (SocketException exception)
		{
			// Connect throws this when nothing listens on port 5000. The console then waits for a
			// key before exiting.
			WriteLineBetter("BALDI.exe with StreamerIntegrationPlus was not detected.\nThe app will now close...");
			WriteLineBetter($"\n{exception}", ConsoleColor.White);
			Console.ReadKey();
		}
	}

	/// <summary>
	/// Prints with the background set to color and the text set to the old background, then
	/// restores both. With a black background and Red, this gives black text on red.
	/// </summary>
	static void WriteLineBetter(object obj, ConsoleColor color = ConsoleColor.Red)
	{
		ConsoleColor defBack = Console.BackgroundColor;
		ConsoleColor defFore = Console.ForegroundColor;
		Console.BackgroundColor = color;
		Console.ForegroundColor = defBack;
		Console.WriteLine(obj);
		Console.BackgroundColor = defBack;
		Console.ForegroundColor = defFore;
	}
	static Process[] GetRunningBridgesExceptItself()
	{
		int currentPid = Process.GetCurrentProcess().Id;
		return Process.GetProcessesByName(BridgeAppName).Where(p => p.Id != currentPid).ToArray();
	}
	static void CleanupBeforeExit()
	{
		client?.Close();
	}
	static void ListenThread(CancellationToken ct)
	{
		byte[] buffer = new byte[4096];
		stream = client?.GetStream();
		// "0" is the first thing sent, once the stream is set and before any reading.
		SendMessageAsync("0");
		WriteLineBetter(AppInformation, ConsoleColor.DarkCyan);
		while (!ct.IsCancellationRequested)
		{
			try
			{
				// The 1000-microsecond poll is also true when the peer has closed, so Read then
				// returns 0 and the loop ends.
				if (stream.DataAvailable || client.Client.Poll(1000, SelectMode.SelectRead))
				{
					int bytesRead = stream.Read(buffer, 0, buffer.Length);
					if (bytesRead == 0)
					{
						WriteLineBetter("Connection closed by remote host", ConsoleColor.Red);
						break;
					}
					
					var data = Encoding.UTF8.GetString(buffer, 0, bytesRead);
					// Runs processing off this thread, so a Kick connection does not hold up the
					// next read.
					ThreadPool.QueueUserWorkItem(async _ =>
					{
						try
						{
							await ProcessMessage(data);
						}
						catch (Exception ex)
						{
							WriteLineBetter($"Process error: {ex}", ConsoleColor.Red);
						}
					});
				}
			}
			catch (IOException ex) when (IsConnectionClosedException(ex))
			{
				WriteLineBetter("Connection was closed. Most likely due to BALDI.exe being closed!", ConsoleColor.Red);
				CleanupBeforeExit();
				break;
			}
			catch (Exception threadException)
			{
				WriteLineBetter($"TCP Thread Error: {threadException}", ConsoleColor.Red);
				// Other errors are logged, and the loop retries after one second.
				Thread.Sleep(1000);
			}
		}
		_cts?.Cancel();
	}
	static bool IsConnectionClosedException(IOException ex)
	{
		if (ex.InnerException is SocketException socketEx)
		{
			// Only these three socket errors count as a closed connection.
			return socketEx.SocketErrorCode == SocketError.ConnectionReset ||
				   socketEx.SocketErrorCode == SocketError.ConnectionAborted ||
				   socketEx.SocketErrorCode == SocketError.Shutdown;
		}
		return false;
	}
	static async Task ConnectToKickChatroom(int chatroomID)
	{
		IKickClient kickClient = new KickClient();
		kickClient.OnMessage += async (sender, e) =>
		{
			// Sender 42 sending "hi" is forwarded as "^42>hi".
			await SendMessageAsync($"^{e.Data.Sender.Id}>{e.Data.Content}");
		};
		await kickClient.ListenToChatRoomAsync(chatroomID);
		await kickClient.ConnectAsync();
		WriteLineBetter("Connected to Kick!", ConsoleColor.Green);
	}
	static async Task ProcessMessage(string message)
	{
		try
		{
			switch (message)
			{
				case string s when s.StartsWith("ID"):
					// "ID12345" gives chatroom 12345. Non-numeric text throws, and the catch below
					// logs it. Messages without "ID" are ignored.
					int chatroomID = int.Parse(s.Substring(2));
					await ConnectToKickChatroom(chatroomID);
					break;
			}
		}
		catch (Exception ex)
		{
			WriteLineBetter("Error processing message: " + ex.Message, ConsoleColor.Red);
		}
	}
	static async Task SendMessageAsync(string message)
	{
		await SendMessageAsync(Encoding.UTF8.GetBytes(message));
	}
	static async Task SendMessageAsync(byte[] bytes)
	{
		// Writes are skipped until the listener has set the stream, and while it cannot write.
		if (stream != null && stream.CanWrite)
			await stream.WriteAsync(bytes, 0, bytes.Length);
	}
}
