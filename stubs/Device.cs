// Stand-in for the maker's download-interface drivers (Priteren.Downloadi, Priteren.Communication,
// Priteren.Protocol.Hardware.GuardusGx) and for the hardware behind them. What is plugged in is
// read on every call from the key=value file named by the PRIBETIX_DEVICE environment variable
// (see device.txt); without that file nothing is plugged. The Guardus echoes what it is sent.
using System;
using System.Collections.Generic;
using System.IO;
using Priteren.Protocol.Hardware.GuardusGx;
using static Priteren.Common.Structs;

namespace Priteren.Downloadi
{
	public enum _HandshakeMode
	{
		_BOTH,
		EN_HANDSHAKE_RF_SEM,
		EN_HANDSHAKE_USBCABLE,
		EN_BLUETOOTHRF_RF_SEM,
	}
}

namespace Priteren.Communication
{
	/// <summary>
	/// One kind of download interface; it opens only when the file's interface id is one of its
	/// hardware ids.
	/// </summary>
	public abstract class CDownloadInterface
	{
		private readonly int[] m_hardwareIds;
		private readonly Queue<byte> m_received = new Queue<byte>();
		private bool m_open;

		protected CDownloadInterface(params int[] hardwareIds)
		{
			m_hardwareIds = hardwareIds;
		}

		private static Dictionary<string, string> ReadDeviceFile()
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			string path = Environment.GetEnvironmentVariable("PRIBETIX_DEVICE");
			if (path != null && File.Exists(path))
			{
				foreach (string line in File.ReadAllLines(path))
				{
					int eq = line.IndexOf('=');
					if (eq > 0 && !line.StartsWith("#"))
					{
						values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
					}
				}
			}
			return values;
		}

		/// <summary>The file's values when this kind of interface is plugged, else null.</summary>
		private Dictionary<string, string> Plugged()
		{
			Dictionary<string, string> device = ReadDeviceFile();
			string hardwareId;
			if (!device.TryGetValue("interface", out hardwareId)
				|| Array.IndexOf(m_hardwareIds, Convert.ToInt32(hardwareId, 16) & 0xFF) < 0
				|| !Answers(device))
			{
				return null;
			}
			return device;
		}

		protected virtual bool Answers(Dictionary<string, string> device)
		{
			return true;
		}

		protected static string Value(Dictionary<string, string> device, string key)
		{
			string value;
			return device != null && device.TryGetValue(key, out value) ? value : null;
		}

		/// <summary>The file's values while this interface is open and plugged, else null.</summary>
		private Dictionary<string, string> Opened()
		{
			return m_open ? Plugged() : null;
		}

		/// <summary>The file's values while this interface is open and a Guardus is on it.</summary>
		internal Dictionary<string, string> Guardus()
		{
			Dictionary<string, string> device = Opened();
			return Value(device, "serialNumber") != null ? device : null;
		}

		public bool Open()
		{
			m_open = Plugged() != null;
			return m_open;
		}

		public void Close()
		{
			m_open = false;
			Purge();
		}

		public bool IsOpen()
		{
			return Opened() != null;
		}

		public bool IrSupport
		{
			get { return Value(ReadDeviceFile(), "irSupport") == "true"; }
		}

		public virtual string GetCommPort()
		{
			return "USB" + Value(ReadDeviceFile(), "port");
		}

		public bool GetInterfaceId(ref _InterfaceId id, int timeout)
		{
			string hardwareId = Value(Opened(), "interface");
			if (hardwareId == null)
			{
				return false;
			}
			id.HardwareId = Convert.ToUInt16(hardwareId, 16);
			return true;
		}

		public bool TPHandshake(Priteren.Downloadi._HandshakeMode mode, int timeout)
		{
			return Guardus() != null;
		}

		public bool TBFirst(ref _IdentifierCode identifierCode, int timeout)
		{
			string code = Value(Opened(), "identifier");
			if (code == null)
			{
				return false;
			}
			identifierCode.Code = Convert.ToUInt64(code, 16);
			return true;
		}

		public IGuardusAppProtocol GetGuardusAppProtocol()
		{
			return new CGxProtocol(this);
		}

		public void Purge()
		{
			lock (m_received)
			{
				m_received.Clear();
			}
		}

		public void SetBytesToReceive(int count)
		{
		}

		public void SetTimeout(int timeout)
		{
		}

		public void Send(byte[] data, int offset, int count)
		{
			if (Guardus() == null)
			{
				return;
			}
			lock (m_received)
			{
				for (int i = 0; i < count; i++)
				{
					m_received.Enqueue(data[offset + i]);
				}
			}
		}

		public int Receive(byte[] buffer, int offset, int count)
		{
			int read = 0;
			while (read < count && ReceiveByte(ref buffer[offset + read]))
			{
				read++;
			}
			return read;
		}

		public bool ReceiveByte(ref byte data)
		{
			lock (m_received)
			{
				if (m_received.Count == 0)
				{
					return false;
				}
				data = m_received.Dequeue();
				return true;
			}
		}
	}

	public class CDownloadiSerial : CDownloadInterface
	{
		private readonly string m_comName;

		public CDownloadiSerial(string comName)
			: base(4)
		{
			m_comName = comName;
		}

		protected override bool Answers(Dictionary<string, string> device)
		{
			return m_comName == "COM" + Value(device, "port");
		}

		public override string GetCommPort()
		{
			return m_comName;
		}
	}

	public class CDownloadiUSBv2007 : CDownloadInterface
	{
		public CDownloadiUSBv2007(int index)
			: base(5, 15, 160, 161)
		{
		}
	}

	public class CDownloadHID : CDownloadInterface
	{
		public CDownloadHID()
			: base(166, 167)
		{
		}
	}

	public class CUSBCable : CDownloadInterface
	{
		public CUSBCable()
			: base(12, 13)
		{
		}
	}

	public class CDownloadDS9490R : CDownloadInterface
	{
		public CDownloadDS9490R()
			: base(16)
		{
		}
	}
}

namespace Priteren.Protocol.Hardware.GuardusGx
{
	public interface IGuardusAppProtocol
	{
		bool TPQuery(int timeout);
		bool TPReadGuardusId(ref _GuardusId guardusId, int timeout);
	}

	public class CGxProtocol : IGuardusAppProtocol
	{
		private readonly Priteren.Communication.CDownloadInterface m_interface;

		public CGxProtocol(Priteren.Communication.CDownloadInterface dwlInterface)
		{
			m_interface = dwlInterface;
		}

		public bool TPQuery(int timeout)
		{
			return m_interface.Guardus() != null;
		}

		public bool TPReadGuardusId(ref _GuardusId guardusId, int timeout)
		{
			Dictionary<string, string> guardus = m_interface.Guardus();
			if (guardus == null)
			{
				return false;
			}
			guardusId.SerialNumber.SerialNumber = ulong.Parse(guardus["serialNumber"]);
			guardusId.Model = int.Parse(guardus["model"]);
			guardusId.ApplicationFirmwareVersion = guardus["firmwareVersion"];
			return true;
		}
	}
}
