using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WebSocket.Json;

namespace WebSocket
{
	/// <summary>
	/// Uma conexao WebSocket com o website: envia frames de texto e entrega cada mensagem de
	/// texto recebida ao seu JsonReceiver
	/// </summary>
	public class WebSocketComm
	{
		private TcpClient m_client;
		private NetworkStream m_stream;
		private object m_sendLock = new object();

		public event EventHandler OnDisconnected;

		internal JsonReceiver JsonReceiver { get; set; }

		internal WebSocketComm(TcpClient client)
		{
			m_client = client;
			m_stream = client.GetStream();
		}

		public void Send(string text)
		{
			SendFrame(Opcode.TextFrame, Encoding.UTF8.GetBytes(text));
		}

		public void Close()
		{
			m_client.Close();
		}

		private void SendFrame(Opcode opcode, byte[] payload)
		{
			// Lengths of 126 and up follow in 2 or 8 bytes, big-endian
			int extended = payload.Length < 126 ? 0 : payload.Length <= 0xFFFF ? 2 : 8;
			byte[] header = new byte[2 + extended];
			header[0] = (byte)(0x80 | (byte)opcode);
			header[1] = (byte)(extended == 0 ? payload.Length : extended == 2 ? 126 : 127);
			for (int i = 0; i < extended; i++)
			{
				header[header.Length - 1 - i] = (byte)((long)payload.Length >> (8 * i));
			}
			try
			{
				// Frames de varios comandos podem sair ao mesmo tempo
				lock (m_sendLock)
				{
					m_stream.Write(header, 0, header.Length);
					m_stream.Write(payload, 0, payload.Length);
				}
			}
			catch (Exception)
			{
				// A conexao caiu: Run percebe e dispara OnDisconnected
			}
		}

		private byte[] ReadExactly(long count)
		{
			byte[] buffer = new byte[count];
			int offset = 0;
			while (offset < count)
			{
				int read = m_stream.Read(buffer, offset, buffer.Length - offset);
				if (read == 0)
				{
					throw new EndOfStreamException();
				}
				offset += read;
			}
			return buffer;
		}

		// Le os frames do cliente ate o fechamento ou a queda da conexao
		internal void Run()
		{
			MemoryStream message = new MemoryStream();
			Opcode messageOpcode = Opcode.TextFrame;
			try
			{
				for (; ; )
				{
					byte[] head = ReadExactly(2);
					bool fin = (head[0] & 0x80) != 0;
					Opcode opcode = (Opcode)(head[0] & 0x0F);
					long length = head[1] & 0x7F;
					if (length >= 126)
					{
						byte[] extended = ReadExactly(length == 126 ? 2 : 8);
						length = 0;
						foreach (byte b in extended)
						{
							length = (length << 8) | b;
						}
					}
					byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(4) : null;
					byte[] payload = ReadExactly(length);
					for (int i = 0; mask != null && i < payload.Length; i++)
					{
						payload[i] ^= mask[i % 4];
					}

					if (opcode == Opcode.ConnectionClose)
					{
						SendFrame(Opcode.ConnectionClose, payload);
						break;
					}
					else if (opcode == Opcode.Ping)
					{
						SendFrame(Opcode.Pong, payload);
					}
					else if (opcode <= Opcode.BinaryFrame)
					{
						if (opcode != Opcode.ContinuationFrame)
						{
							message.SetLength(0);
							messageOpcode = opcode;
						}
						message.Write(payload, 0, payload.Length);
						if (fin && messageOpcode == Opcode.TextFrame)
						{
							Dispatch(Encoding.UTF8.GetString(message.ToArray()));
						}
					}
				}
			}
			catch (Exception)
			{
				// Conexao perdida
			}
			if (OnDisconnected != null)
			{
				OnDisconnected(this, EventArgs.Empty);
			}
		}

		// Cada mensagem e tratada na sua propria thread, para que um STOP_INTERFACE seja lido
		// enquanto um comando anterior ainda espera
		private void Dispatch(string text)
		{
			JsonReceiver jsonReceiver = JsonReceiver;
			if (jsonReceiver != null)
			{
				new Thread(() => jsonReceiver.Receive(text)) { IsBackground = true }.Start();
			}
		}
	}
}
