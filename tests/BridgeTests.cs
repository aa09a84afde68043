/*
 * Each test plays the game's side on port 5000, starts apps as child processes, and checks text
 * that reaches the game connection or a process's standard output. Start and AcceptBridge each
 * return a StringBuilder that a background task keeps filling. WaitFor polls that builder until
 * the expected text appears. Dispose kills every started process and stops the listener.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Each test runs the built bridge as a process and listens on 127.0.0.1:5000 as the game.
public class BridgeTests : IDisposable
{
	readonly TcpListener game = new(IPAddress.Loopback, 5000);
	readonly List<Process> processes = new();

	[Fact]
	public void RelaysChatMessagesToTheGame()
	{
		game.Start();
		var (chat, chatOutput) = Start("KickChat");
		WaitFor(chatOutput, "ws://127.0.0.1:5001/");
		Start(Program.BridgeAppName);
		var (connection, received) = AcceptBridge();
		WaitFor(received, "0");
		connection.GetStream().Write("ID7"u8);
		WaitFor(chatOutput, "Subscribed to chatroom 7");
		chat.StandardInput.WriteLine("42 hello");
		chat.StandardInput.WriteLine("7 hi there");
		WaitFor(received, "^42>hello");
		WaitFor(received, "^7>hi there");
	}
	[Fact]
	public void SendsZeroAndBannerAndReplacesAnOlderBridge()
	{
		game.Start();
		var (first, output) = Start(Program.BridgeAppName);
		WaitFor(AcceptBridge().Item2, "0");
		WaitFor(output, Program.AppInformation);
		Start(Program.BridgeAppName);
		// Starting a second bridge must make the first one exit within 30 seconds.
		Assert.True(first.WaitForExit(30000), "The older bridge still runs");
		WaitFor(AcceptBridge().Item2, "0");
	}

	[Fact]
	public void SaysWhenNoGameListens()
	{
		// game.Start is not called here, so nothing listens on port 5000.
		WaitFor(Start(Program.BridgeAppName).Item2, "was not detected");
	}

	[Fact]
	public void KeepsRunningAfterAChatroomIdThatIsNoNumber()
	{
		game.Start();
		var (bridge, output) = Start(Program.BridgeAppName);
		AcceptBridge().Item1.GetStream().Write("IDabc"u8);
		WaitFor(output, "Error processing message");
		Assert.False(bridge.HasExited);
	}

	[Fact]
	public void SaysWhenTheGameClosesTheConnection()
	{
		game.Start();
		var (bridge, output) = Start(Program.BridgeAppName);
		var (connection, received) = AcceptBridge();
		WaitFor(received, "0");
		connection.Close();
		WaitFor(output, "Connection closed by remote host");
		Assert.True(bridge.WaitForExit(30000) && bridge.ExitCode == 0, "The bridge did not exit");
	}

	(Process, StringBuilder) Start(string name)
	{
		// The app is looked for one folder up from the test output, in a folder named after it
		// that holds an executable of the same name.
		var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "..", name, name))
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true
		};
		var process = Process.Start(info)!;
		processes.Add(process);
		return (process, Collect(process.StandardOutput.BaseStream));
	}
	(TcpClient, StringBuilder) AcceptBridge()
	{
		var accept = game.AcceptTcpClientAsync();
		Assert.True(accept.Wait(30000), "The bridge did not connect");
		return (accept.Result, Collect(accept.Result.GetStream()));
	}
	static StringBuilder Collect(Stream stream)
	{
		var text = new StringBuilder();
		// The task reads until the stream ends, locking on the builder that Read also locks.
		Task.Run(() =>
		{
			byte[] buffer = new byte[4096];
			for (int count; (count = stream.Read(buffer)) > 0;)
				lock (text) text.Append(Encoding.UTF8.GetString(buffer, 0, count));
		});
		return text;
	}
	static string Read(StringBuilder text)
	{
		lock (text) return text.ToString();
	}
	static void WaitFor(StringBuilder text, string expected)
	{
		// Polls every 100 ms for up to 300 tries, about 30 seconds, then fails showing the text
		// seen so far.
		for (int tries = 0; !Read(text).Contains(expected); tries++)
		{
			Assert.True(tries < 300, $"No \"{expected}\" in: {Read(text)}");
			Thread.Sleep(100);
		}
	}
	public void Dispose()
	{
		foreach (var process in processes)
			process.Kill(true);
		game.Stop();
	}
}
