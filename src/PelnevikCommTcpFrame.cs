using System;
using System.Text;
using Priteren.Common.CRC;

namespace PribeTix
{
	/// <summary>
	/// A server command frame. Param 2 carries ReplySize, LocalTimeout, DataLen and Data; every
	/// other Param has only a command code and the CRC.
	/// </summary>
	class PelnevikCommTcpFrame
	{
		// Attributes
		private byte m_commandCode;
		private byte m_param;
		private byte m_replySize;
		private short m_localTimeout;
		private byte m_dataLen;
		private byte[] m_data;
		private byte m_crc;

		// Properties
		public byte CommandCode
		{
			get { return m_commandCode; }
			set { m_commandCode = value; }
		}
		public byte Param
		{
			get { return m_param; }
			set { m_param = value; }
		}
		public byte ReplySize
		{
			get { return m_replySize; }
			set { m_replySize = value; }
		}
		public short LocalTimeout
		{
			get { return m_localTimeout; }
			set { m_localTimeout = value; }
		}
		public byte DataLen
		{
			get { return m_dataLen; }
			set { m_dataLen = value; }
		}
		public byte[] Data
		{
			get { return m_data; }
			set { m_data = value; }
		}
		public byte Crc
		{
			get { return m_crc; }
			set { m_crc = value; }
		}

		/// <summary>
		/// Calcula el crc de los campos del tipo miembro
		/// </summary>
		/// <returns></returns>
		public byte ProcessCrc()
		{
			byte[] frameBuffer = (byte[])this;
			// Covers every serialized byte except the trailing CRC, then inverts the result. If
			// serialization fails, the byte[] cast yields null and this line throws.
			return (byte)(~CCRC8.Calc(CCRC8.ResetValue, frameBuffer, (uint)(frameBuffer.Length - sizeof(byte))));
		}

        /// <summary>
        /// Calcula el crc de los campos del tipo miembro y compara con el actual
        /// </summary>
        /// <returns></returns>
        public bool CheckCrc()
        {
            return (ProcessCrc() == Crc);
        }

		/// <summary>
		/// Sobreescribe el método estándar para la clase
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				sb.AppendFormat("Cmd. Code: 0x{0}\r\n", CommandCode.ToString("X2"));
				sb.AppendFormat("Param    : 0x{0}\r\n", Param.ToString("X2"));
				sb.AppendFormat("Rpl Size : 0x{0}\r\n", ReplySize.ToString("X2"));
				sb.AppendFormat("Timeout  : 0x{0} ({1}ms)\r\n", m_localTimeout.ToString("X4"), m_localTimeout);
				sb.AppendFormat("DataLen  : 0x{0}\r\n", DataLen.ToString("X2"));
				if (DataLen > 0)
				{
					sb.AppendFormat("DataLen  : ");
					for (int i = 0; i < DataLen; i++)
					{
						sb.AppendFormat("{0}.", Data[i].ToString("X2"));
					}
					sb.AppendFormat("\r\n");
				}
				sb.AppendFormat("CRC      : 0x{0}\r\n", m_crc.ToString("X2"));
			}
			catch (Exception ex)
			{
			}
			return (sb.ToString());
		}

		/// <summary>
		/// Reinicia los miembros de la clase
		/// </summary>
		public void Reset()
		{
			m_commandCode = 0;
			m_param = 0;
			m_replySize = 0;
			m_localTimeout = 0;
			m_dataLen = 0;
			m_data = null;
			m_crc = 0;
		}

		/// <summary>
		/// Convierte la trama tcp en un array de bytes que es la versión para enviar a través del tcp directamente.
		/// </summary>
		/// <param name="frame"></param>
		/// <returns></returns>
		public static explicit operator byte[](PelnevikCommTcpFrame frame)
		{
			byte[] bytes = null;
			try
			{
				int idx = 0;
				// Layout is 3 bytes (cmd, param, crc), or 7 + DataLen bytes when Param is 2; for
				// example, 4 data bytes give 11 bytes in total.
				if (frame.Param != 2)
				{
					bytes = new byte[3];
				}
				else
				{
					bytes = new byte[7 + frame.DataLen];
				}
				bytes[idx++] = frame.CommandCode;
				bytes[idx++] = frame.Param;
				if (frame.Param == 2)
				{
					bytes[idx++] = frame.ReplySize;                    
                    // The timeout is written little-endian, low byte first; for example, 1000
                    // (0x03E8) becomes E8 03.
                    bytes[idx++] = (byte)(frame.LocalTimeout & 0x00FF);
                    bytes[idx++] = (byte)((frame.LocalTimeout & 0xFF00) >> 8);
					bytes[idx++] = frame.DataLen;
					Array.Copy(frame.Data, 0, bytes, idx, frame.DataLen);
					idx += frame.DataLen;
				}
				bytes[idx++] = frame.Crc;
			}
			catch (Exception ex)
			{
				// Any failure, such as Data being shorter than DataLen, makes the conversion
				// return null instead of throwing.
				bytes = null;
			}
			return (bytes);
		}
	}
}
