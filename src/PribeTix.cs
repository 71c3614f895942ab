/*
 * Tray-resident application context that serves a local WebSocket endpoint and drives a download
 * interface for each connected client. Each connection gets a JsonReceiver whose frames reach
 * Process_OnFrameReceived, which dispatches on the command and replies through the same receiver
 * with STATE frames as the work progresses. Hardware access goes through the DwlInterfaceManager
 * singleton, which ProcessSetInterface configures and the other commands use. The m_canceled event
 * is shared by all commands: it is reset at the start of each, set by STOP_INTERFACE and polled by
 * the waiting loops. Automatic download is paused when a client connects and resumed when it
 * disconnects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using System.Reflection;
using AutoDownload;
using Priteren.Common;
using static Priteren.Common.Structs;
using WebSocket;
using WebSocket.Json;

using Priteren.Communication;
using Priteren.Downloadi;

using AppDebugNamespace;

namespace PribeTix
{
	class PribeTix : ApplicationContext, IListener
	{
		public static NotifyIcon m_trayIcon;

		private MenuSystray m_menuSystray;

		private WebSocketServer m_listener;
		private Dictionary<WebSocketComm, JsonReceiver> m_jsonReceivers;

		/// <summary>
		/// Polled by ProcessReadIdentifier and TryGuardusHandshake; a set state makes them return
		/// without a result.
		/// </summary>
		private System.Threading.ManualResetEvent m_canceled;

		// Tray balloons are shown from the UI thread
		private System.Threading.SynchronizationContext m_uiContext;

		private int m_tcpPort = 2001;
		/// <summary>
		/// Passed as the timeout to TPHandshake and TPReadGuardusId.
		/// </summary>
		private int m_localTimeout = 5000;

		/// <summary>
		/// Chosen per interface type by ProcessSetInterface, rotated by TryGuardusHandshake after
		/// failed attempts and handed to the communication server on START_DOWNLOAD, so the mode
		/// that last succeeded carries over.
		/// </summary>
		private _HandshakeMode m_handshakeMode = _HandshakeMode.EN_HANDSHAKE_RF_SEM;

		private AutoDownload.AutoDownload m_autoDownload;


		public int TcpPort
		{
			get { return m_tcpPort; }
			set { m_tcpPort = value; }
		}

		// Constr.

		public PribeTix(Icon icon, IPAddress localaddr, decimal port)
		{
			this.m_canceled = new System.Threading.ManualResetEvent(false);

			this.m_jsonReceivers = new Dictionary<WebSocketComm, JsonReceiver>();

			// Initialize System Tray.
			this.m_menuSystray = new MenuSystray();
			this.m_menuSystray.OnExit += ProcessMenuOnExit;

			// Inicializa servidor ...
			this.m_listener = new WebSocketServer(localaddr, port);

			// Inicializa auto-download ...
			m_autoDownload = new AutoDownload.AutoDownload(this);

			m_trayIcon = new NotifyIcon()
			{
				Icon = icon,
				ContextMenu = this.m_menuSystray,
				Visible = true
			};
			// Created on the constructing thread, which is the thread that later runs the message
			// loop, so posted work runs there.
			m_uiContext = new WindowsFormsSynchronizationContext();
			// Under Mono a tray icon still shown when the loop ends keeps the process from exiting
			Application.ApplicationExit += delegate { m_trayIcon.Visible = false; };

			// On a failed start the settings dialog is shown so the port or other options can be
			// changed, then the app is shut down and the exception aborts construction; accepting
			// the dialog restarts the process.
			if (!Start())
			{
				this.m_menuSystray.OnSettingsClicked(/* sender */ this, EventArgs.Empty);
				ProcessMenuOnExit(/* sender */ this, EventArgs.Empty);
				throw new Exception("Erro Iniciando servidor");
			}
		}

		// Processa os botoes do menu
		protected void ProcessMenuOnExit(object sender, EventArgs args)
		{
			m_trayIcon.Visible = false;
			// Server, auto-download and interface are closed before Application.Exit ends the
			// message loop.
			Stop();
			Application.Exit();
		}

		public bool Start()
		{
			bool rtOk;

			try
			{
				// Auto-download starts only when enabled in settings; an exception from it or from
				// the listener is reported in a five-second error balloon, and Start returns
				// false.
				if (Properties.Settings.Default.AutomaticDownload)
				{
					m_autoDownload.Start();
				}

				m_listener.Start();
				// Subscribed only after the listener has started, so a failed start leaves no
				// handler attached.
				m_listener.OnClientConnected += OnClientConnected;
				rtOk = true;
			}
			catch (Exception exc)
			{
				rtOk = false;
				m_trayIcon.ShowBalloonTip(5000 /* ms */, null, exc.Message, ToolTipIcon.Error);
			}
			return rtOk;
		}

		public void Stop()
		{
			m_listener.Stop();
			m_autoDownload.Stop();
			DwlInterfaceManager.Instance.DwlClose();
		}

		private void OnClientConnected(object sender, EventArgs e)
		{
			// Auto-download is held off while a client is connected and resumed in
			// WebSocketComm_OnDisconnected.
			m_autoDownload.Pause();

			WebSocketServer.OnClientConnectedArgs cc = (WebSocketServer.OnClientConnectedArgs)e;

			JsFrame jFrame;
			jFrame = new JsFrame();
			jFrame.cmd = (int)JSON_COMMAND.CONNECTED;
			jFrame.st = (int)STATE.IDLE;

			JsonReceiver jsonReceiver;

			jsonReceiver = new JsonReceiver(cc.WebSocketComm);
			jsonReceiver.OnFrameReceived += this.Process_OnFrameReceived;
			cc.WebSocketComm.OnDisconnected += this.WebSocketComm_OnDisconnected;

			// Dictionary.Add throws if the same connection is already registered; this entry is
			// what WebSocketComm_OnDisconnected uses to detach the receiver.
			m_jsonReceivers.Add(cc.WebSocketComm, jsonReceiver);
			// The first frame a client gets is CONNECTED with state IDLE.
			jsonReceiver.SendJson(jFrame);
		}

		/// <summary>
		/// Returns null when the search or any later step throws, which ProcessSetInterface treats
		/// as no interface.
		/// </summary>
		private JsDownloadInterface SearchForInterface()
		{
			JsDownloadInterface iface = null;

			try
			{
				_InterfaceId id = DwlInterfaceManager.Instance.SearchForDwlInterface();
				string strCommPort = DwlInterfaceManager.Instance.DwlInterface.GetCommPort();
				int commPort;
				// Strips the prefix before parsing, so "COM3" gives 3; a name that still fails to
				// parse leaves commPort at 0.
				int.TryParse(strCommPort.Replace("COM", "").Replace("USB", ""), out commPort);
				iface = new JsDownloadInterface();
				// Only the low byte of the hardware id is kept, and that byte is what
				// ProcessSetInterface switches on.
				iface.type = id.HardwareId.Value & 0xff;
				iface.port = commPort;
				iface.irSupport = DwlInterfaceManager.Instance.DwlInterface.IrSupport;
			}
			catch (Exception)
			{
			}
			return iface;
		}

		private void ProcessSetInterface(JsonReceiver jsonReceiver, JsFrame jFrame)
		{
			AppDebug.getInstance().Log(this, "ProcessSelectInterface");

			// Every handler first echoes the request unchanged, then sends its own progress
			// frames.
			jsonReceiver.SendJson(jFrame);

			jFrame.st = (int)STATE.START_COMMUNICATION;

			// Any open interface is closed before a new implementation is installed.
			DwlInterfaceManager.Instance.DwlClose();

			if (jFrame.iface == null)
			{
				// Search for interface...
				jFrame.iface = SearchForInterface();
			}
			// A missing interface maps to -1 and is handled like an unknown type. Example: type 4
			// with port 3 installs a serial interface on "COM3".
			switch (jFrame.iface != null ? jFrame.iface.type : -1)
			{
				case 4:
					m_handshakeMode = _HandshakeMode.EN_HANDSHAKE_RF_SEM;
					string commName = String.Format("COM{0}", jFrame.iface.port);
					DwlInterfaceManager.Instance.DwlInterface = new CDownloadiSerial(commName);
					AppDebug.getInstance().Log(this, "Download-i Serial em " + commName);
					break;

				case 15:
				case 161:
					m_handshakeMode = _HandshakeMode.EN_HANDSHAKE_USBCABLE;
					DwlInterfaceManager.Instance.DwlInterface = new CDownloadiUSBv2007(0);
					AppDebug.getInstance().Log(this, "Download-i USB IR");
					break;

				case 5:
				case 160:
					m_handshakeMode = _HandshakeMode.EN_HANDSHAKE_RF_SEM;
					DwlInterfaceManager.Instance.DwlInterface = new CDownloadiUSBv2007(0);
					AppDebug.getInstance().Log(this, "Download-i USB");
					break;

				case 166:
					m_handshakeMode = _HandshakeMode.EN_HANDSHAKE_USBCABLE;
					DwlInterfaceManager.Instance.DwlInterface = new CDownloadHID();
					AppDebug.getInstance().Log(this, "USB Cable PnP 1-wire");
					break;

				case 167:
					m_handshakeMode = _HandshakeMode.EN_HANDSHAKE_RF_SEM;
					DwlInterfaceManager.Instance.DwlInterface = new CDownloadHID();
					AppDebug.getInstance().Log(this, "USB Cable PnP IR");
					break;

				case 12:
					m_handshakeMode = _HandshakeMode.EN_HANDSHAKE_USBCABLE;
					DwlInterfaceManager.Instance.DwlInterface = new CUSBCable();
					AppDebug.getInstance().Log(this, "USB Cable IR");
					break;

				case 13:
					m_handshakeMode = _HandshakeMode.EN_HANDSHAKE_RF_SEM;
					DwlInterfaceManager.Instance.DwlInterface = new CUSBCable();
					AppDebug.getInstance().Log(this, "USB Cable 1 Wire");
					break;

				case 16:
					m_handshakeMode = _HandshakeMode.EN_HANDSHAKE_RF_SEM;
					DwlInterfaceManager.Instance.DwlInterface = new CDownloadDS9490R();
					AppDebug.getInstance().Log(this, "USB Dallas Cable 1 Wire");
					break;

				case -1:
				default:
					DwlInterfaceManager.Instance.DwlClose();
					AppDebug.getInstance().Log(this, "Invalid interface");
					break;
			}

			// The open result decides the reported state; on success the IR support flag is
			// refreshed from the opened interface.
			if (!DwlInterfaceManager.Instance.DwlOpen()) 
			{
				jFrame.st = (int)STATE.COULD_NOT_START_COMMUNICATION_INTERFACE;
			}
			else if (jFrame.iface != null)
			{
				jFrame.iface.irSupport = DwlInterfaceManager.Instance.DwlInterface.IrSupport;
			}
			// The reply is always a STATE frame carrying the interface details.
			jFrame.cmd = (int)JSON_COMMAND.STATE;
			jsonReceiver.SendJson(jFrame);
		}

		private void ProcessReadIdentifier(JsonReceiver jsonReceiver, JsFrame jFrame)
		{
			_IdentifierCode identifierCode;
			identifierCode = new _IdentifierCode();

			jsonReceiver.SendJson(jFrame);

			try
			{
				jFrame.cmd = (int)JSON_COMMAND.STATE;

				jFrame.st = (int)STATE.WAITING_READ_IDENTIFIER;

				// Each pass waits up to 50 ms for cancellation, checks that the interface is still
				// open, reports WAITING_READ_IDENTIFIER and polls TBFirst, so the client sees a
				// steady stream of waiting frames until an identifier arrives.
				for (; ; )
				{
					// Cancellation returns without sending a final frame.
					if (m_canceled.WaitOne(50))
					{
						// Cancelada pelo website
						return;
					}
					if (!DwlInterfaceManager.Instance.DwlInterface.IsOpen())
					{
						// A closed interface is turned into an exception so the catch below
						// reports OUT_NODEVICE.
						throw new Exception();
					}
					jsonReceiver.SendJson(jFrame);
					if (DwlInterfaceManager.Instance.DwlInterface.TBFirst(ref identifierCode, 50))
					{
						break;
					}
				}

				jFrame.st = (int)STATE.IDENTIFIER_READ;
				jFrame.identifier = new JsIdentifier(identifierCode.ToString());
				jsonReceiver.SendJson(jFrame);
			}
			catch (Exception)
			{
				jFrame.st = (int)STATE.OUT_NODEVICE;
				jsonReceiver.SendJson(jFrame);
			}
		}

		private void ProcessReaderInfo(JsonReceiver jsonReceiver, JsFrame jFrame)
		{
			_GuardusId guardusId;
			guardusId = new _GuardusId();

			jsonReceiver.SendJson(jFrame);

			jFrame.cmd = (int)JSON_COMMAND.STATE;

			try
			{
				// A failed ID read after a successful handshake goes round again with a fresh
				// handshake; a false handshake result, which only cancellation produces, leaves
				// the loop without a reply.
				for (; ; )
				{
					if (TryGuardusHandshake(jsonReceiver))
					{
						// Send reader info...
						if (DwlInterfaceManager.Instance.DwlInterface.GetGuardusAppProtocol().TPReadGuardusId(ref guardusId, m_localTimeout))
						{
							jFrame.st = (int)STATE.READER_INFO;
							jFrame.reader = new JsReader((int)guardusId.Model
																	, guardusId.SerialNumber.ToString()
																	, guardusId.ApplicationFirmwareVersion.ToString()
																	);
							jFrame.cmd = (int)JSON_COMMAND.STATE;
							jsonReceiver.SendJson(jFrame);
							break;
						}
						else
						{
							continue;
						}
					}
					break;
				}
			}
			catch (Exception)
			{
				// TryGuardusHandshake throws when the interface is closed, and that ends here as
				// OUT_NODEVICE.
				jFrame.st = (int)STATE.OUT_NODEVICE;
				jsonReceiver.SendJson(jFrame);
			}
		}

		private void ProcessStartDownload(JsonReceiver jsonReceiver, JsFrame jFrame)
		{
			jsonReceiver.SendJson(jFrame);

			try
			{
				// Inicializa o SELa para receber pacotes gx_protocol
				if (!TryGuardusHandshake(jsonReceiver))
				{
					// A failure here or from ConnectToPelnevikComm ends the command with no
					// further frame from this method.
					throw new Exception();
				}

				// The server is given the handshake mode that has just succeeded.
				var gc = new PelnevikCommCommunicationServer();
				gc.HandshakeMode = m_handshakeMode;
				if (!gc.ConnectToPelnevikComm(jsonReceiver, jFrame))
				{
					throw new Exception();
				}
			}
			catch (Exception)
			{
			}
		}

		private void ProcessStopInterface(JsonReceiver jsonReceiver, JsFrame jFrame)
		{
			jsonReceiver.SendJson(jFrame);
			// Setting the event stops any read or handshake loop waiting on it;
			// Process_OnFrameReceived resets it at the start of the next command.
			m_canceled.Set();
			DwlInterfaceManager.Instance.DwlClose();

			jFrame.cmd = (int)JSON_COMMAND.STATE;
			jFrame.st = (int)STATE.FINALIZED_COMMUNICATION;
			jsonReceiver.SendJson(jFrame);
		}

		private void ProcessGetVersion(JsonReceiver jsonReceiver, JsFrame jFrame)
		{
			// The version comes from the assembly's file version attribute and is returned in the
			// echoed frame with its command unchanged.
			AssemblyFileVersionAttribute fileVersion = (AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute), false);
			jFrame.version = fileVersion.Version;
			jsonReceiver.SendJson(jFrame);
		}

		// Json Request
		private void Process_OnFrameReceived(object sender, EventArgs e)
		{
			JsonReceiver jsonReceiver = (JsonReceiver)sender;
			JsFrame jFrame = ((JsonReceiver.JsonReceiverArg)e).JsFrame;

			// Debug ...
			Console.WriteLine(jFrame.ToString());
			AppDebug.getInstance().Log(this, String.Format("\r\nRcv: {0}", jFrame.ToString()));

			// Process Command...
			m_canceled.Reset();

			switch ((JSON_COMMAND)jFrame.cmd)
			{
				case JSON_COMMAND.SET_INTERFACE:
					ProcessSetInterface(jsonReceiver, jFrame);
					break;

				case JSON_COMMAND.START_READ_IDENTIFIER:
					ProcessReadIdentifier(jsonReceiver, jFrame);
					break;

				case JSON_COMMAND.START_READER_INFO:
					ProcessReaderInfo(jsonReceiver, jFrame);
					break;

				case JSON_COMMAND.START_DOWNLOAD:
					ProcessStartDownload(jsonReceiver, jFrame);
					break;

				case JSON_COMMAND.STOP_INTERFACE:
					ProcessStopInterface(jsonReceiver, jFrame);
					break;

				case JSON_COMMAND.GET_SW_VERSION:
					ProcessGetVersion(jsonReceiver, jFrame);
					break;

				default:
					// An unknown command is echoed back with state -1.
					jFrame.st = -1;
					jsonReceiver.SendJson(jFrame);
					break;
			}
		}

		void WebSocketComm_OnDisconnected(object sender, EventArgs e)
		{
			WebSocketComm wsC = (WebSocketComm)sender;

			// Handlers are detached before the entry is removed, because the receiver is found
			// through the dictionary.
			wsC.OnDisconnected -= this.WebSocketComm_OnDisconnected;
			m_jsonReceivers[wsC].OnFrameReceived -= this.Process_OnFrameReceived;
			m_jsonReceivers.Remove(wsC);
			wsC.Close();
			// The interface is closed on every disconnect, so a later client starts with no open
			// interface.
			DwlInterfaceManager.Instance.DwlClose();

			m_autoDownload.Resume();
		}

		// Faz a interface direcionar "informação de estado" (JsFrame.St) 
		// para absorver pacotes escutados na serial
		public bool TryGuardusHandshake(JsonReceiver jsonReceiver)
		{
			bool handshake = false;
			JsFrame jFrame;

			jFrame = new JsFrame((int)JSON_COMMAND.STATE, (int)STATE.TRYING_HANDSHAKE);

			while (!handshake)
			{
				// Each attempt is preceded by a wait of up to 1000 ms for cancellation, which is
				// the only way this method returns false.
				if (m_canceled.WaitOne(1000))
				{
					// Cancelada pelo website
					break;
				}

				if (!DwlInterfaceManager.Instance.DwlInterface.IsOpen())
				{
					jFrame.st = (int)STATE.OUT_NODEVICE;
					jsonReceiver.SendJson(jFrame);
					// A closed interface is reported to the client as OUT_NODEVICE and then thrown
					// to the caller.
					throw new Exception();
				}
				jsonReceiver.SendJson(jFrame);
				if (DwlInterfaceManager.Instance.DwlInterface.TPHandshake(m_handshakeMode, m_localTimeout))
				{
					jFrame.st = (int)STATE.HANDSHAKE_CONFIRMED;
					jsonReceiver.SendJson(jFrame);
					handshake = true;
				}
				else
				{
					// After a failed attempt the mode rotates from RF_SEM to USBCABLE to
					// BLUETOOTHRF_RF_SEM and back, so the loop keeps trying every mode until one
					// answers or the client cancels.
					if (m_handshakeMode == _HandshakeMode.EN_HANDSHAKE_RF_SEM)
					{
						m_handshakeMode = _HandshakeMode.EN_HANDSHAKE_USBCABLE;
					}
					else if (m_handshakeMode == _HandshakeMode.EN_HANDSHAKE_USBCABLE)
					{
						m_handshakeMode = _HandshakeMode.EN_BLUETOOTHRF_RF_SEM;

					}
					else
					{
						m_handshakeMode = _HandshakeMode.EN_HANDSHAKE_RF_SEM;

					}
				}
			}
			return handshake;
		}

        void IListener.CallbackMessage(string message)
        {
			// Null or empty messages are ignored; Post returns at once, and the balloon is shown
			// later on the UI thread.
			if ((message != null) && (message.Length > 0))
			{
				m_uiContext.Post(delegate
				{
					m_trayIcon.BalloonTipText = message;
					m_trayIcon.ShowBalloonTip(1);
				}, null);
			}
        }
    }
}
