// A stand-in for the game's mod, for runs and tests here: it listens on 127.0.0.1:5000 as the game does, prints
// all that the bridge sends, and sends each line typed on its input, such as ID7, to the bridge.
using System.Net;
using System.Net.Sockets;
using System.Text;

public class Program
{
	static async Task Main(string[] args)
	{
		var listener = new TcpListener(IPAddress.Loopback, 5000);
		listener.Start();
		Console.WriteLine("Game stand-in on 127.0.0.1:5000");
		var stream = (await listener.AcceptTcpClientAsync()).GetStream();
		_ = Task.Run(async () =>
		{
			byte[] buffer = new byte[4096];
			int bytesRead;
			while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
				Console.WriteLine(Encoding.UTF8.GetString(buffer, 0, bytesRead));
		});
		while (Console.ReadLine() is string line)
			await stream.WriteAsync(Encoding.UTF8.GetBytes(line));
	}
}
