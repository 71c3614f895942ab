// Stand-in for the application server: listens on 127.0.0.1:PORT, greets each session with the
// "CONNECT R1Server" line, sends the frames of a text file (one frame of hex bytes a line) one at
// a time, prints each reply in hex, and ends the session with a DLI close frame (param 3).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Priteren.Common.CRC;

namespace Peers
{
	static class AppServer
	{
		public static void Run(int port, string framesFile)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("listening on 127.0.0.1:{0}", port);
			for (; ; )
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					Console.WriteLine("session from {0}", client.Client.RemoteEndPoint);
					Serve(client.GetStream(), framesFile);
				}
			}
		}

		private static void Serve(NetworkStream stream, string framesFile)
		{
			byte[] greeting = Encoding.ASCII.GetBytes("AppServer CONNECT R1Server\r\n");
			stream.Write(greeting, 0, greeting.Length);
			foreach (string line in File.ReadAllLines(framesFile))
			{
				string hex = line.Split('#')[0].Trim();
				if (hex.Length == 0)
				{
					continue;
				}
				byte[] frame = hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
				Console.WriteLine("sent  : {0}", BitConverter.ToString(frame).Replace('-', ' '));
				stream.Write(frame, 0, frame.Length);
				byte[] reply = ReadReply(stream);
				Console.WriteLine("reply : {0}", reply.Length == 0 ? "(none)" : BitConverter.ToString(reply).Replace('-', ' '));
			}
			byte[] close = new byte[] { 0x5A, 0x03, 0 };
			close[2] = (byte)~CCRC8.Calc(CCRC8.ResetValue, close, 2);
			stream.Write(close, 0, close.Length);
			Console.WriteLine("sent  : {0} (close)", BitConverter.ToString(close).Replace('-', ' '));
		}

		// Waits up to 3 s for a reply, then takes what follows within 300 ms
		private static byte[] ReadReply(NetworkStream stream)
		{
			List<byte> reply = new List<byte>();
			byte[] buffer = new byte[1024];
			stream.ReadTimeout = 3000;
			try
			{
				for (; ; )
				{
					int read = stream.Read(buffer, 0, buffer.Length);
					if (read == 0)
					{
						break;
					}
					reply.AddRange(buffer.Take(read));
					stream.ReadTimeout = 300;
				}
			}
			catch (IOException)
			{
			}
			return reply.ToArray();
		}
	}
}
