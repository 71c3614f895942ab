// Stand-in for the maker's common library (Priteren.Common): the device structs and CRC-8.
namespace Priteren.Common
{
	public static class Structs
	{
		public struct _InterfaceId
		{
			public ushort? HardwareId;
		}

		public struct _SerialNumber
		{
			public ulong SerialNumber;

			public override string ToString()
			{
				return SerialNumber.ToString();
			}

			/// <summary>'F' gives the full ten-digit form.</summary>
			public string ToString(char format)
			{
				return format == 'F' ? SerialNumber.ToString("D10") : ToString();
			}
		}

		public struct _GuardusId
		{
			public int Model;
			public _SerialNumber SerialNumber;
			public string ApplicationFirmwareVersion;
		}

		public struct _IdentifierCode
		{
			public ulong Code;

			public override string ToString()
			{
				return Code.ToString("X16");
			}
		}
	}
}

namespace Priteren.Common.CRC
{
	/// <summary>CRC-8 of the 1-Wire family (polynomial x^8 + x^5 + x^4 + 1, reflected).</summary>
	public static class CCRC8
	{
		public const byte ResetValue = 0;

		public static byte Calc(byte crc, byte[] data, uint length)
		{
			for (uint i = 0; i < length; i++)
			{
				crc ^= data[i];
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (byte)((crc & 1) != 0 ? (crc >> 1) ^ 0x8C : crc >> 1);
				}
			}
			return crc;
		}
	}
}
