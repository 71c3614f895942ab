using System;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using WebSocket.Json;

namespace PribeTix
{
	/// <summary>
	/// Bridges one TCP session with the application server and the download interface: server
	/// commands arrive through PelnevikCommReceiver and are relayed to the device, and the replies go
	/// back on the same socket.
	/// </summary>
	class PelnevikCommCommunicationServer
	{
		// Atributos de la clase
		private TcpClient m_pelnevikComm;
		private PelnevikCommReceiver m_pelnevikCommReceiver;
		/// <summary>
		/// Handshake mode passed to TPHandshake when a Guardus command gets no reply; it stays
		/// _BOTH unless a caller sets HandshakeMode.
		/// </summary>
		private Priteren.Downloadi._HandshakeMode m_handshakeMode = Priteren.Downloadi._HandshakeMode._BOTH;

		// Propiedades de la clase
		public PelnevikCommReceiver PelnevikCommReceiver
		{
			get { return m_pelnevikCommReceiver; }
		}
		public Priteren.Downloadi._HandshakeMode HandshakeMode
		{
			get { return m_handshakeMode; }
			set { m_handshakeMode = value; }
		}

		/// <summary>
		/// Deshace la conexión establecida con la pelnevik
		/// </summary>
		public void DisconnectFromPelnevikComm()
		{
			// Safe to call more than once; the field is cleared even when it was already null.
			if (m_pelnevikComm != null)
			{
				m_pelnevikComm.Close();
			}
			m_pelnevikComm = null;
		}

        /// <summary>
        /// Solicita al webserver la conexón a la appserver de pelnevik mediante el socket tcp <serverAddress, tcpPort> a la vez que 
        /// crea el socket tcp a la pelnevik
        /// </summary>
        /// <param name="jsonReceiver"></param>
        /// <param name="jFrame"></param>
        /// <returns></returns>
        public bool ConnectToPelnevikComm(WebSocket.Json.JsonReceiver jsonReceiver, WebSocket.Json.JsFrame jFrame)
        {
            return ConnectToPelnevikComm(jsonReceiver, jFrame.server.address, jFrame.server.port);
        }

        /// <summary>
		/// Solicita al webserver la conexón a la appserver de pelnevik mediante el socket tcp <serverAddress, tcpPort> a la vez que 
		/// crea el socket tcp a la pelnevik
		/// </summary>
		/// <param name="jsonReceiver"></param>
		/// <param name="serverAddress">dirección del appserver donde se aloja la aplicación pelnevik</param>
		/// <param name="tcpPort">puerto tcp donde escucha la aplicación pelnevik</param>
        public bool ConnectToPelnevikComm(WebSocket.Json.JsonReceiver jsonReceiver, string serverAddress, int tcpPort)
        {
            bool result;
            // The connection-request state goes out before the connect attempt, and the same frame
            // is sent again later carrying the final state.
            WebSocket.Json.JsFrame jFrame = new WebSocket.Json.JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.CONNECTING_SERVER);
            jsonReceiver.SendJson(jFrame);
                try
                {
                    m_pelnevikComm = new TcpClient(serverAddress, tcpPort);
                    NetworkStream stream = m_pelnevikComm.GetStream();
                    // The server greets first with one text line, read a byte at a time so that a
                    // frame sent right after it stays for the receiver. If the stream closes first,
                    // the line is cut short and fails the check below.
                    string connectMsg = "";
                    for (int c = stream.ReadByte(); c >= 0 && c != '\n'; c = stream.ReadByte())
                    {
                        connectMsg += (char)c;
                    }
                    if (!connectMsg.TrimEnd('\r').EndsWith("CONNECT R1Server"))
                    {
                        m_pelnevikComm.Close();
                        // Runs after Close, so reading RemoteEndPoint may throw on its own; either
                        // way the catch below reports COULD_NOT_CONNECT_SERVER.
                        throw new Exception(string.Format("Invalid connection received from {0}", m_pelnevikComm.Client.RemoteEndPoint.ToString()));
                    }
                    // Handlers are attached before Start so that no received frame is dispatched
                    // while the events are still unset.
                    m_pelnevikCommReceiver = new PelnevikCommReceiver(m_pelnevikComm.Client, jsonReceiver);
                    m_pelnevikCommReceiver.OnReceivingDataServer += new EventHandler(PelnevikCommReceiver_OnReceivingDataServer);
                    m_pelnevikCommReceiver.OnGuardusCommand += new EventHandler(PelnevikCommReceiver_OnGuardusCommand);
                    m_pelnevikCommReceiver.OnGxCommand += new EventHandler(PelnevikCommReceiver_OnGxCommand);
                    m_pelnevikCommReceiver.OnDliCommand += new EventHandler(PelnevikCommReceiver_OnDliCommand);
                    jFrame.st = (int)WebSocket.Json.STATE.CONNECTED_TO_SERVER;
                    result = true;
                }
                catch (Exception)
                {
                    DisconnectFromPelnevikComm();
                    result = false;
                    jFrame.st = (int)WebSocket.Json.STATE.COULD_NOT_CONNECT_SERVER;
                }
            // Sent on both paths, with st set to CONNECTED_TO_SERVER or COULD_NOT_CONNECT_SERVER.
            jsonReceiver.SendJson(jFrame);
            // The receive loop starts once CONNECTED_TO_SERVER is out, so that the states of a
            // frame that came with the greeting follow it.
            if (result)
            {
                m_pelnevikCommReceiver.Start();
            }
			return result;
		}

        /// <summary>
        /// Peeks one byte without blocking. A SocketException (including WouldBlock when no data is
        /// waiting) counts as connected; a zero-byte peek, meaning an orderly close, counts as
        /// disconnected. The caller's blocking mode is always restored.
        /// </summary>
        private bool TcpIsConnected(Socket socket)
        {
            bool result;
            byte[] peekBuffer = new byte[1];
            bool oldBlockingState = socket.Blocking;
            try
            {
                socket.Blocking = false;
                result = (socket.Receive(peekBuffer, 0, 1, SocketFlags.Peek) > 0);
            }
            catch (SocketException)
            {
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                socket.Blocking = oldBlockingState;
            }
            return result;
        }

		/// <summary>
		/// Raised at the start of every receive completion, so the notifier reports
		/// RECEIVING_DATA_SERVER before each frame is handled.
		/// </summary>
		private void PelnevikCommReceiver_OnReceivingDataServer(object sender, EventArgs e)
		{
            JsonReceiver notifier = (JsonReceiver)((PelnevikCommReceiver)sender).Notifier;
            notifier.SendJson(new WebSocket.Json.JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.RECEIVING_DATA_SERVER));
		}

		/// <summary>
		/// Sends a Guardus frame to the device over the download interface and returns the raw
		/// reply to the server. Nothing happens, and no reply is sent, when no interface is open.
		/// </summary>
		private void PelnevikCommReceiver_OnGuardusCommand(object sender, EventArgs e)
		{
			PelnevikCommReceiverAsyncObject state = (PelnevikCommReceiverAsyncObject)e;
			if (DwlInterfaceManager.Instance.DwlInterface != null)
			{
                JsonReceiver notifier = (JsonReceiver)((PelnevikCommReceiver)sender).Notifier;
                notifier.SendJson(new WebSocket.Json.JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.SENDING_DATA_READER));
				try
				{
                    // The purge comes before the reply size and timeout are set, so stale bytes
                    // are not counted as part of this reply.
                    DwlInterfaceManager.Instance.DwlInterface.Purge();
                    DwlInterfaceManager.Instance.DwlInterface.SetBytesToReceive(state.Frame.ReplySize);
                    DwlInterfaceManager.Instance.DwlInterface.SetTimeout(state.Frame.LocalTimeout);
					// Enviamos trama guardus a través de serial hacia el guardus final
					DwlInterfaceManager.Instance.DwlInterface.Send(state.Frame.Data, 0, state.Frame.DataLen);
					// ReplySize is a byte, so a reply can fill at most 255 of these 256 bytes.
					byte[] buffer = new byte[256];
                    int bytesRead = DwlInterfaceManager.Instance.DwlInterface.Receive(buffer, 0, state.Frame.ReplySize);
                    JsFrame frame = new JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.SENDING_DATA_SERVER);
					// No reply at all: the status is a timeout when there is no app protocol, and
					// a handshake error only when both the test-point query (250 ms) and a fresh
					// handshake (1000 ms) fail.
					if (bytesRead == 0)
					{
                        Priteren.Protocol.Hardware.GuardusGx.IGuardusAppProtocol appP = DwlInterfaceManager.Instance.DwlInterface.GetGuardusAppProtocol();
						if (appP == null)
						{
                            frame = new JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.FAILURE_DOWNLOAD);
						}
						else if (appP.TPQuery(250) == false)
						{
                            if (DwlInterfaceManager.Instance.DwlInterface.TPHandshake(m_handshakeMode, 1000) == false)
							{	//If not found, return error
                                frame = new JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.READER_OUT_INTERFACE);
							}
						}						
					}
                    notifier.SendJson(frame);
					// Sent even when bytesRead is 0, so the server receives an empty reply.
					m_pelnevikComm.Client.Send(buffer, 0, bytesRead, SocketFlags.None);
				}
				catch (Exception)
				{
                    notifier.SendJson(new WebSocket.Json.JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.PROBLEMS_LOCAL_COMMUNICATION));
				}
			}
		}

		/// <summary>
		/// A decoded GX frame needs at least a facility and a transport byte. A facility of 0xA0 or
		/// higher is answered here with host information and never reaches the device; any other
		/// frame is passed through to the device.
		/// </summary>
		private void PelnevikCommReceiver_OnGxCommand(object sender, EventArgs e)
		{
			PelnevikCommReceiverAsyncObject state = (PelnevikCommReceiverAsyncObject)e;
			Priteren.Protocol.C0C1Protocol.CInfraredBuffer buffer = new Priteren.Protocol.C0C1Protocol.CInfraredBuffer();
            byte[] gxData = state.GxBuffer;
            buffer.Decode(ref gxData, gxData.Length);
            if (gxData == null || gxData.Length < 2)
            {
                return;
            }
            byte facility = gxData[0];
            byte transportMode = gxData[1];
			// Si es salvo conducto del sensor GX devuelvo el estado del procesador
            if (facility >= 0xA0)
			{	//Salvo conducto del sensor GX
                buffer.Reset();
                buffer.AddData(facility);
                buffer.AddData(transportMode);
                buffer.AddData((byte)0);
                buffer.AddData((ushort)164);
                buffer.AddData((ushort)0);	//Host Model
                buffer.AddData((ushort)0);	//Host SW version
                buffer.AddData((uint)0);	//Host flags
                buffer.AddData((ushort)128);
                buffer.AddData("PribeTix");	//Host information
				// The last byte reports the interface: 0 means no interface, 2 means a CGxProtocol
				// subclass, and 1 means any other protocol or none.
				if (DwlInterfaceManager.Instance.DwlInterface == null)
				{
					buffer.AddData((byte)0);
				}
                else if (DwlInterfaceManager.Instance.DwlInterface.GetGuardusAppProtocol() != null && DwlInterfaceManager.Instance.DwlInterface.GetGuardusAppProtocol().GetType().IsSubclassOf(typeof(Priteren.Protocol.Hardware.GuardusGx.CGxProtocol)))
				{
					buffer.AddData((byte)2);
				}
				else
				{
					buffer.AddData((byte)1);
				}
				// Close is called before DataBuffer and DataLen are read for sending.
				buffer.Close();
                m_pelnevikComm.Client.Send(buffer.DataBuffer, 0, buffer.DataLen, SocketFlags.None);
				return;
			}
            JsonReceiver notifier = (JsonReceiver)((PelnevikCommReceiver)sender).Notifier;
            notifier.SendJson(new WebSocket.Json.JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.SENDING_DATA_READER));
			// Aquí solo entraremos ante el paso de comando GX (control C&C)
			int bytesRead = 0;
			byte[] buff = new byte[512];
			if (DwlInterfaceManager.Instance.DwlInterface == null)
			{	// No interface open: reported as the Guardus handler reports a failed interface
				notifier.SendJson(new WebSocket.Json.JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.PROBLEMS_LOCAL_COMMUNICATION));
				return;
			}
            DwlInterfaceManager.Instance.DwlInterface.Purge();
            DwlInterfaceManager.Instance.DwlInterface.Send(state.GxBuffer, 0, state.GxBuffer.Length);
			// Gives the device 5 ms to start answering before bytes are read one at a time.
			Thread.Sleep(5);
			// Reads until the 0xC1 end byte, which is forwarded together with the reply. The loop
			// stops at 512 bytes or when a read fails; in both cases nothing is sent to the
			// server, only the error state.
			while (bytesRead < buff.Length && DwlInterfaceManager.Instance.DwlInterface.ReceiveByte(ref buff[bytesRead]) == true)
			{
				// The socket will keep data from host port
                if (buff[bytesRead++] == 0xC1)
				{	//Buffer is complete
					m_pelnevikComm.Client.Send(buff, 0, bytesRead, SocketFlags.None);
					return;
				}
			}
            notifier.SendJson(new WebSocket.Json.JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.READER_OUT_INTERFACE));
		}

		private void PelnevikCommReceiver_OnDliCommand(object sender, EventArgs e)
		{
            JsonReceiver notifier = (JsonReceiver)((PelnevikCommReceiver)sender).Notifier;
			PelnevikCommReceiverAsyncObject state = (PelnevikCommReceiverAsyncObject)e;
			// Any DLI command stops the receive loop. Param 3 reports a close by command, param 4
			// reports a send error, and other values stop the loop without any status.
			m_pelnevikCommReceiver.Stop();
			switch (state.Frame.Param)
			{
				case 3:
                    notifier.SendJson(new WebSocket.Json.JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.END_COMMUNICATION_DOWNLOAD_OK));
					break;
				case 4:
                    notifier.SendJson(new WebSocket.Json.JsFrame((int)WebSocket.Json.MODLOAD.MOD_WEBSVR, (int)WebSocket.Json.STATE.PROBLEMS_LOCAL_COMMUNICATION));
					break;
				default:
					break;
			}
		}
	}
}
