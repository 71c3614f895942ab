/*
 * Byte-by-byte state machine that rebuilds incoming frames from a socket stream, with one call to
 * Process per received buffer. Bytes before a recognised start byte are discarded. A 0x5a byte
 * begins a framed command that is filled into Frame, while 0xc0 begins a raw run collected in
 * GxBuffer up to and including 0xc1. Once a completed state is reached, Process consumes nothing
 * more until Reset, so the caller reads the result, calls Reset and feeds the Unprocessed tail
 * again.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace PribeTix
{
	internal class PelnevikCommReceiverAsyncObject : EventArgs
	{
		/// <summary>
		/// All completed states are at least ST_Dli_COMPLETED, which is what stops the loop in
		/// Process; ST_GX_PROTOCOL is below it, so collection continues.
		/// </summary>
		public const int ST_COMPLETED = 65535;
		public const int ST_GX_COMPLETED = 65534;
		public const int ST_Dli_COMPLETED = 65533;
		public const int ST_GX_PROTOCOL = 128;

		private Socket m_socket;
		private PelnevikCommTcpFrame m_pelnevikCommTcpFrame;
		private List<byte> m_gxProtocolBuffer;

		private int m_step;
		private int m_dataIndex;
		private int m_unprocessed;

		public byte[] GxBuffer
		{
			get { return m_gxProtocolBuffer.ToArray(); }
		}

		/// <summary>
		/// Bytes of the last buffer left after the frame that Process completed.
		/// </summary>
		public int Unprocessed
		{
			get { return m_unprocessed; }
		}

		public Socket Socket
		{
			get { return m_socket; }
		}

		public PelnevikCommTcpFrame Frame
		{
			get { return m_pelnevikCommTcpFrame; }
		}

		public PelnevikCommReceiverAsyncObject(Socket socket)
		{
			this.m_socket = socket;
			this.m_pelnevikCommTcpFrame = new PelnevikCommTcpFrame();
			this.m_gxProtocolBuffer = new List<byte>();
		}

		/// <summary>
		/// Does not clear the GxBuffer contents; that buffer is cleared only when the next 0xc0
		/// start byte arrives.
		/// </summary>
		public void Reset()
		{
			m_step = 0;
			m_pelnevikCommTcpFrame.Reset();
		}

		/// <summary>
		/// Returns the current step, so any value below ST_Dli_COMPLETED means the frame is still
		/// incomplete. Example: 5A 02 10 88 13 01 AA CC yields ReplySize 0x10, LocalTimeout 0x88
		/// plus 0x1300 = 0x1388, one data byte AA, Crc CC and ST_COMPLETED after eight bytes.
		/// </summary>
		public int Process(byte[] buffer, int offset, int length)
		{
			// Stops at a completed frame, leaving the bytes after it for the next call.
			while (length > 0 && m_step < ST_Dli_COMPLETED)
			{
				byte data = buffer[offset++];
				length--;

				switch (m_step)
				{
					case 0:
						if (0x5a == data)
						{
							m_pelnevikCommTcpFrame.CommandCode = data;
							m_step++;
						}
						else if (0xc0 == data)
						{
							m_gxProtocolBuffer.Clear();
							m_gxProtocolBuffer.Add(0xc0);
							m_step = ST_GX_PROTOCOL;
						}
						break;

					case 1:
						m_pelnevikCommTcpFrame.Param = data;
						if (data == 0x02)
						{
							m_step++;
						}
						else
						{
							// Any other Param skips reply size, timeout, length and data, so such
							// a frame is just start byte, Param and CRC, ending in
							// ST_Dli_COMPLETED.
							m_step = 7;
						}
						break;

					case 2:
						m_pelnevikCommTcpFrame.ReplySize = data;
						m_step++;
						break;

					case 3:
						m_pelnevikCommTcpFrame.LocalTimeout = data;
						m_step++;
						break;

					case 4:
						m_pelnevikCommTcpFrame.LocalTimeout += (short)(data << 8);
						m_step++;
						break;

					case 5:
						m_pelnevikCommTcpFrame.DataLen = data;
						m_pelnevikCommTcpFrame.Data = new byte[m_pelnevikCommTcpFrame.DataLen];
						m_dataIndex = 0;
						m_step++;
						if (data == 0)
						{	// No data: the next byte is the CRC
							m_step++;
						}
						break;

					case 6: // Data
						m_pelnevikCommTcpFrame.Data[m_dataIndex++] = data;
						if (m_dataIndex >= m_pelnevikCommTcpFrame.DataLen)
						{
							m_step++;
						}
						break;

					case 7: // CRC
						m_pelnevikCommTcpFrame.Crc = data;
						if (m_pelnevikCommTcpFrame.Param == 2)
						{
							m_step = ST_COMPLETED;
						}
						else // param = 7
						{
							m_step = ST_Dli_COMPLETED;
						}
						break;

					case ST_GX_PROTOCOL: // 128
						m_gxProtocolBuffer.Add(data);
						if (data == 0xc1)
						{
							m_step = ST_GX_COMPLETED;
						}
						break;

					default:
						break;
				}

			}
			// Zero unless a completed state stopped the loop, including one already reached in an
			// earlier call; bytes consumed equal length minus this value.
			m_unprocessed = length;
			return m_step;
		}
	}
}
