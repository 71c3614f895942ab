// Stand-in for the website: connects to ws://127.0.0.1:PORT/, sends each line of standard input
// as a text message and prints every message that comes back.
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Peers
{
	static class Website
	{
		public static void Run(int port)
		{
			ClientWebSocket socket = new ClientWebSocket();
			socket.ConnectAsync(new Uri(String.Format("ws://127.0.0.1:{0}/", port)), CancellationToken.None).Wait();
			Task printer = Task.Run(() => Print(socket));
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (line.Trim().Length > 0)
				{
					socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(line)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
				}
			}
			socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
			printer.Wait(1000);
		}

		private static async Task Print(ClientWebSocket socket)
		{
			byte[] buffer = new byte[65536];
			while (socket.State == WebSocketState.Open)
			{
				int count = 0;
				WebSocketReceiveResult result;
				do
				{
					result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
					count += result.Count;
				}
				while (!result.EndOfMessage);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					break;
				}
				Console.WriteLine(Encoding.UTF8.GetString(buffer, 0, count));
			}
		}
	}
}
