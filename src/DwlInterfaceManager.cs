using System;
using System.Collections.Generic;
using Priteren.Communication;
using Priteren.Downloadi;
using static Priteren.Common.Structs;

namespace PribeTix
{
	/// <summary>
	/// Holds the one download interface that the website commands and AutoDownload share.
	/// </summary>
	class DwlInterfaceManager
	{
		private const int MAX_COMM_PORT = 16;

		private static readonly DwlInterfaceManager s_instance = new DwlInterfaceManager();

		public static DwlInterfaceManager Instance
		{
			get { return s_instance; }
		}

		public CDownloadInterface DwlInterface { get; set; }

		public bool DwlOpen()
		{
			CDownloadInterface dwl = DwlInterface;
			return dwl != null && dwl.Open();
		}

		public void DwlClose()
		{
			CDownloadInterface dwl = DwlInterface;
			DwlInterface = null;
			if (dwl != null)
			{
				dwl.Close();
			}
		}

		public bool DwlIsOpen()
		{
			CDownloadInterface dwl = DwlInterface;
			return dwl != null && dwl.IsOpen();
		}

		/// <summary>
		/// Tries each kind of interface; the first one that answers its id becomes DwlInterface,
		/// closed. HardwareId is 0xFF when none answers.
		/// </summary>
		public _InterfaceId SearchForDwlInterface()
		{
			_InterfaceId id = new _InterfaceId();
			List<CDownloadInterface> candidates = new List<CDownloadInterface>() { new CDownloadiUSBv2007(0), new CDownloadHID(), new CUSBCable(), new CDownloadDS9490R() };
			for (int port = 1; port <= MAX_COMM_PORT; port++)
			{
				candidates.Add(new CDownloadiSerial(String.Format("COM{0}", port)));
			}
			foreach (CDownloadInterface dwl in candidates)
			{
				if (dwl.Open())
				{
					bool found = dwl.GetInterfaceId(ref id, 250);
					dwl.Close();
					if (found)
					{
						DwlInterface = dwl;
						return id;
					}
				}
			}
			DwlInterface = null;
			id.HardwareId = 0xFF;
			return id;
		}

		public bool DwlTryHandshake()
		{
			CDownloadInterface dwl = DwlInterface;
			return dwl != null && dwl.TPHandshake(_HandshakeMode._BOTH, 1000);
		}
	}
}
