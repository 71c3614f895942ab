/*
 * Accepts TCP connections and turns each into a WebSocket. An accept thread hands every client to
 * its own background thread, which answers the HTTP upgrade, raises OnClientConnected with a
 * WebSocketComm for the connection and then runs that comm on the same thread. Nothing is accepted
 * before Start. Stop closes the listener, which makes the blocked accept throw and ends the loop.
 * A client whose handshake fails is closed and never reported.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace WebSocket
{
	/// <summary>
	/// Servidor WebSocket (RFC 6455) que recebe as conexoes do website
	/// </summary>
	public class WebSocketServer
	{
		private const string WEBSOCKET_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

		private TcpListener m_listener;

		/// <summary>
		/// Raised on the connection's own thread before Run starts; the EventArgs is an
		/// OnClientConnectedArgs, so subscribers cast it to reach the WebSocketComm.
		/// </summary>
		public event EventHandler OnClientConnected;

		public class OnClientConnectedArgs : EventArgs
		{
			public WebSocketComm WebSocketComm { get; private set; }

			public OnClientConnectedArgs(WebSocketComm webSocketComm)
			{
				WebSocketComm = webSocketComm;
			}
		}

		public WebSocketServer(IPAddress localaddr, decimal port)
		{
			// The decimal port is cast to int, and TcpListener throws for a value outside 0 to
			// 65535.
			m_listener = new TcpListener(localaddr, (int)port);
		}

		public void Start()
		{
			m_listener.Start();
			new Thread(AcceptClients) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			m_listener.Stop();
		}

		private void AcceptClients()
		{
			try
			{
				for (; ; )
				{
					TcpClient client = m_listener.AcceptTcpClient();
					// client is declared inside the loop, so each lambda keeps its own connection.
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (Exception)
			{
				// Stop fecha o listener
			}
		}

		// Responde ao pedido de upgrade HTTP e passa a conexao aos assinantes de OnClientConnected
		private void Serve(TcpClient client)
		{
			WebSocketComm webSocketComm;
			try
			{
				NetworkStream stream = client.GetStream();
				string key = ReadHandshakeKey(stream);
				if (key == null)
				{
					throw new Exception("Sec-WebSocket-Key ausente");
				}
				string accept;
				using (SHA1 sha1 = SHA1.Create())
				{
					// The accept value is Base64(SHA-1(key + GUID)), and the client refuses the
					// upgrade unless it gets exactly this.
					accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + WEBSOCKET_GUID)));
				}
				byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
				stream.Write(response, 0, response.Length);
				webSocketComm = new WebSocketComm(client);
			}
			catch (Exception)
			{
				client.Close();
				return;
			}
			if (OnClientConnected != null)
			{
				OnClientConnected(this, new OnClientConnectedArgs(webSocketComm));
			}
			webSocketComm.Run();
		}

		// Le o cabecalho HTTP byte a byte, ate a linha vazia, e devolve o Sec-WebSocket-Key
		private static string ReadHandshakeKey(NetworkStream stream)
		{
			StringBuilder header = new StringBuilder();
			// Bytes are read one at a time so nothing after the blank line is consumed, leaving
			// the first WebSocket frame in the stream for WebSocketComm.
			while (!header.ToString().EndsWith("\r\n\r\n"))
			{
				int data = stream.ReadByte();
				if (data < 0)
				{
					return null;
				}
				header.Append((char)data);
			}
			foreach (string line in header.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				int colon = line.IndexOf(':');
				// Header names match case-insensitively, so "sec-websocket-key:  abc==" gives
				// "abc==". Lines with no colon, such as the request line, are skipped.
				if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
				{
					return line.Substring(colon + 1).Trim();
				}
			}
			return null;
		}
	}
}
