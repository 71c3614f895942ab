using System;
using System.Net.Sockets;
using System.Diagnostics;

namespace PribeTix
{
	/// <summary>
	/// Runs the async receive loop on the server socket and raises one event for each complete
	/// frame the parser recognizes.
	/// </summary>
	class PelnevikCommReceiver
	{
		// Atributos de la clase
		byte[] m_rcvBuffer;
		bool m_running;
		Stopwatch m_packetTimeout;
		Stopwatch m_guardusTimeout;
		private Socket m_socket;
		private object m_notifier;

		// Eventos de la clase
		public event EventHandler OnReceivingDataServer;
		public event EventHandler OnGuardusCommand;
		public event EventHandler OnGxCommand;
		public event EventHandler OnDliCommand;

		// Propiedades de la clase
		public bool IsRunning
		{
			get { return m_running; }
		}
		public object Notifier
		{
			get { return m_notifier; }
		}

		/// <summary>
		/// Constructor por defecto de PelnevikCommReceiver
		/// </summary>
		/// <param name="socket"></param>
		/// <param name="notifier"></param>
		public PelnevikCommReceiver(Socket socket, object notifier)
		{
			m_rcvBuffer = new byte[1024];
			m_packetTimeout = new Stopwatch();
			m_guardusTimeout = new Stopwatch();
			m_packetTimeout.Start();
			m_guardusTimeout.Start();
			m_socket = socket;
			m_notifier = notifier;
		}

		/// <summary>
		/// Inicia la escucha por eventos del cliente tcp
		/// </summary>
		public void Start()
		{
			m_running = true;
			m_socket.BeginReceive(m_rcvBuffer, 0, m_rcvBuffer.Length, SocketFlags.None, AsyncReceiver, new PelnevikCommReceiverAsyncObject(m_socket));
		}

		/// <summary>
		/// Detiene la escucha por eventos del cliente tcp
		/// </summary>
		public void Stop()
		{
			m_running = false;
		}

		/// <summary>
		/// Método donde lee eventos de datos recibidos y procesa los datos en consecuencia
		/// </summary>
		/// <param name="ar"></param>
		public void AsyncReceiver(IAsyncResult ar)
		{
			if (OnReceivingDataServer != null)
			{
				OnReceivingDataServer(this, EventArgs.Empty);
			}
			SocketError errorCode;
			PelnevikCommReceiverAsyncObject ctx = (PelnevikCommReceiverAsyncObject)ar.AsyncState;
			int bytesReceived = ctx.Socket.EndReceive(ar, out errorCode);
			// A receive of no bytes means the server closed the connection.
			if (bytesReceived == 0)
			{
				m_running = false;
			}
			// A partial frame is discarded after a gap of 250 ms.
			if (m_packetTimeout.Elapsed >= new TimeSpan(0, 0, 0, 0, 250))
			{
				ctx.Reset();
			}
			m_packetTimeout.Restart();
			// One read may carry more than one frame: after each completed frame the bytes that
			// follow it are processed in turn, while the session runs.
			int offset = 0;
			do
			{
				int processResult = ctx.Process(m_rcvBuffer, offset, bytesReceived - offset);
				offset = bytesReceived - ctx.Unprocessed;
				// A Guardus frame is dispatched only when its CRC matches. Any other step means the
				// frame is incomplete and the receive simply continues.
				if (processResult == PelnevikCommReceiverAsyncObject.ST_COMPLETED)
				{
					if (ctx.Frame.CheckCrc() == true && OnGuardusCommand != null)
					{
						OnGuardusCommand(this, ctx);
					}
					m_guardusTimeout.Restart();
					ctx.Reset();
				}
				else if (processResult == PelnevikCommReceiverAsyncObject.ST_GX_COMPLETED)
				{	//Both, pelnevik & sw, need to know that a "special" command has been used or they could fail
					if (OnGxCommand != null)
					{
						OnGxCommand(this, ctx);
					}
					m_guardusTimeout.Restart();
					ctx.Reset();
				}
				else if (processResult == PelnevikCommReceiverAsyncObject.ST_Dli_COMPLETED)
				{
					if (OnDliCommand != null)
					{
						OnDliCommand(this, ctx);
					}
					ctx.Reset();
				}
			}
			while (offset < bytesReceived && m_running);
			try
			{
				if (m_running == true)
				{
					m_socket.BeginReceive(m_rcvBuffer, 0, m_rcvBuffer.Length, SocketFlags.None, AsyncReceiver, ctx);
				}
			}
			catch (Exception ex)
			{
				// A failed re-arm, like a closed connection, ends the session; AutoDownload is
				// polling IsRunning and will notice.
				m_running = false;
			}
		}
	}
}
