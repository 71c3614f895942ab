// Stand-in for the maker's C0/C1 framing library: 0xC0 opens a frame, 0xC1 closes it, and a
// payload byte 0xC0, 0xC1 or 0x7D goes as 0x7D followed by the byte XOR 0x20.
using System.Collections.Generic;
using System.Text;

namespace Priteren.Protocol.C0C1Protocol
{
	public class CInfraredBuffer
	{
		private const byte BOF = 0xC0;
		private const byte EOF = 0xC1;
		private const byte CE = 0x7D;

		private readonly List<byte> m_buffer = new List<byte>();

		public byte[] DataBuffer
		{
			get { return m_buffer.ToArray(); }
		}

		public int DataLen
		{
			get { return m_buffer.Count; }
		}

		public CInfraredBuffer()
		{
			Reset();
		}

		public void Reset()
		{
			m_buffer.Clear();
			m_buffer.Add(BOF);
		}

		public void AddData(byte data)
		{
			if (data == BOF || data == EOF || data == CE)
			{
				m_buffer.Add(CE);
				data ^= 0x20;
			}
			m_buffer.Add(data);
		}

		/// <summary>Low byte first.</summary>
		public void AddData(ushort data)
		{
			AddData((byte)data);
			AddData((byte)(data >> 8));
		}

		public void AddData(uint data)
		{
			AddData((ushort)data);
			AddData((ushort)(data >> 16));
		}

		public void AddData(string data)
		{
			foreach (byte b in Encoding.ASCII.GetBytes(data))
			{
				AddData(b);
			}
		}

		public void Close()
		{
			m_buffer.Add(EOF);
		}

		/// <summary>Leaves the payload of the frame in data, or null when the frame is malformed.</summary>
		public void Decode(ref byte[] data, int length)
		{
			List<byte> payload = new List<byte>();
			bool valid = length >= 2 && data[0] == BOF && data[length - 1] == EOF;
			for (int i = 1; valid && i < length - 1; i++)
			{
				byte b = data[i];
				if (b == CE && i + 1 < length - 1)
				{
					b = (byte)(data[++i] ^ 0x20);
				}
				else if (b == BOF || b == EOF || b == CE)
				{
					valid = false;
				}
				payload.Add(b);
			}
			data = valid ? payload.ToArray() : null;
		}
	}
}
