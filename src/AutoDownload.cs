/*
 * Polls on a background thread for a download interface and a Guardus on it. For each newly seen
 * Guardus it opens a session with the application server and waits until that session ends. Start,
 * Stop, Pause and Resume run on other threads and steer the loop only through m_stopped, m_paused
 * and the interface manager. Progress goes to the listener as localized text, and the nested
 * JsonReceiverCallBack turns the session's state frames into the same messages.
 */
using System;
using System.Text;
using System.Threading;
using PribeTix;

namespace AutoDownload
{
	class AutoDownload
	{
		/// <summary>
		/// Markers for the last served serial. SERIAL_ALL makes the loop ask for removal of
		/// whatever Guardus answers. SERIAL_NONE is set when no Guardus answers, so one put back
		/// afterwards is served again.
		/// </summary>
		public static readonly ulong SERIAL_ALL = ulong.MinValue;
		public static readonly ulong SERIAL_NONE = ulong.MaxValue;

		private Thread m_workThread;
		private bool m_stopped;
		/// <summary>
		/// Remaining 3 s ticks the loop stays idle: Pause sets 50 (about 150 s) and Resume cuts it
		/// to 5 (about 15 s).
		/// </summary>
		private int m_paused;
		private IListener m_listener;

		private void SendCallbackMessage(string message)
		{
			// A null listener is allowed, and messages are then dropped.
			if (m_listener != null)
			{
				m_listener.CallbackMessage(message);
			}
		}

		public AutoDownload(IListener listener)
		{
			m_listener = listener;
		}

		public void Start()
		{
			// Start can run again only after Stop has cleared m_workThread.
			if (m_workThread != null)
			{	//Already started
				throw new Exception("AutoDownload is already running");
			}
			m_stopped = false;
			m_workThread = new Thread(new ThreadStart(Run));
			m_workThread.IsBackground = true;
			m_workThread.Start();
            SendCallbackMessage(ResourcesManager.GetString("strAutoDownloadStarted"));
		}

		public void Stop()
		{
			// Set first so the loop leaves at its next check of the while condition.
			m_stopped = true;
			// After a 500 ms grace period the thread is interrupted, which breaks it out of its
			// sleep.
			if (m_workThread != null && m_workThread.Join(500) == false)
			{
				m_workThread.Interrupt();
			}
			// Clearing the field lets Start run again even if the old thread has not yet ended.
			m_workThread = null;
		}

		public void Pause()
		{
			m_paused = 50;
			// Closing the interface makes the loop search for it and open it again after the
			// pause, reporting its description anew.
			DwlInterfaceManager.Instance.DwlClose();
			if (m_workThread != null)
			{
                SendCallbackMessage(ResourcesManager.GetString("strAutoDownloadPaused"));
			}
		}

		public void Resume()
		{
			m_paused = 5;
			if (m_workThread != null)
			{
                SendCallbackMessage(ResourcesManager.GetString("strAutoDownloadResumed"));
			}
		}

		protected void Run()
		{
			// True while a not-found message may still be sent. It goes false after one report and
			// back to true once an interface opens, so each outage is reported once.
			bool interfaceErrorNotified = true;
			ulong serialNumber = SERIAL_NONE;
			Priteren.Common.Structs._GuardusId guardusId = new Priteren.Common.Structs._GuardusId();
			while (!m_stopped)
			{
				try
				{
					Thread.Sleep(3000);
				}
				catch (Exception ex)
				{
					// Stop interrupts this sleep, and the exception ends the thread here.
					break;
				}
				if (m_paused > 0)
				{
					m_paused--;
					// Held at SERIAL_ALL for the whole pause, so the Guardus still plugged in when
					// polling resumes is not served.
					serialNumber = SERIAL_ALL;
				}
				else
				{
					try
					{
						if (DwlInterfaceManager.Instance.DwlIsOpen() == false)
						{
                            if ((ushort)DwlInterfaceManager.Instance.SearchForDwlInterface().HardwareId == 0xFF)
                            {	//If not found, return error
                                DwlInterfaceManager.Instance.DwlClose();
                                if (interfaceErrorNotified)
                                {
                                    SendCallbackMessage(ResourcesManager.GetString("strDownloadInterfaceNotFound"));
                                }
                                interfaceErrorNotified = false;
                                // This and every other continue skip the 5 s wait at the end, so
                                // the loop retries after only the 3 s sleep.
                                continue;
                            }
                            //Download Interface hardware already open. Now open using the remote Id
                            if (DwlInterfaceManager.Instance.DwlOpen() == false)
					        {
						        continue;
					        }
							interfaceErrorNotified = true;
							Priteren.Common.Structs._InterfaceId interfaceId = new Priteren.Common.Structs._InterfaceId();
							DwlInterfaceManager.Instance.DwlInterface.GetInterfaceId(ref interfaceId, 250); 
							SendCallbackMessage(ResourcesManager.GetDownloadInterfaceDescription((ushort)interfaceId.HardwareId));
						}
						// A failed handshake means no Guardus answers, so the serial is cleared
						// and the same unit is served again once it is plugged back in.
						if (DwlInterfaceManager.Instance.DwlTryHandshake() == false)
						{	//No handshake or either using a guardus already managed
							serialNumber = SERIAL_NONE;
							continue;
						}
						// After a pause, for example, the plugged unit gets a removal request
						// about every 6 s until a handshake fails.
						if (serialNumber == SERIAL_ALL)
						{
                            SendCallbackMessage(ResourcesManager.GetString("strRemoveGuardus"));
							Thread.Sleep(3000);
							continue;
						}
						// Read serial
						if (DwlInterfaceManager.Instance.DwlInterface.GetGuardusAppProtocol().TPReadGuardusId(ref guardusId, 1000) == true)
						{
							if (serialNumber == guardusId.SerialNumber.SerialNumber)
							{	//No one has changed the Guardus repeated resume-pause may occur if out test point is present
                                SendCallbackMessage(ResourcesManager.GetString("strRemoveGuardus"));
								Thread.Sleep(3000);
								continue;
							}
                            string message = ResourcesManager.GetString("strGuardusFound");
                            message = string.Format("{0} : {1}", message, guardusId.SerialNumber.ToString('F'));
							SendCallbackMessage(message);
							// Recorded before the session so that the same unit is not served
							// twice in a row.
							serialNumber = guardusId.SerialNumber.SerialNumber;
                            // Connect to PelnevikComm
                            JsonReceiverCallBack callback = new JsonReceiverCallBack(this);
                            PelnevikCommCommunicationServer server = new PelnevikCommCommunicationServer();
                            // Blocks while the session runs. If the connect fails, PelnevikCommReceiver
                            // is null and the next line throws, which is swallowed below before
                            // the 5 s wait.
                            server.ConnectToPelnevikComm(callback, global::PribeTix.Properties.Settings.Default.AppServerAddress, 5120);
                            // Wait for end of auto-service once any guardus is plugged in
                            while (server.PelnevikCommReceiver.IsRunning == true)
                            {
                                // The receiver clears IsRunning when the server closes the socket,
                                // a re-arm fails or a Dli command arrives.
                                Thread.Sleep(1000);
                            }
                            server.DisconnectFromPelnevikComm();
						}
						else
						{
							continue;
						}
					}
					catch (Exception ex)
					{
					}
					try
					{
						// Applies after each session or swallowed error, before the next poll.
						Thread.Sleep(5000);
					}
					catch (Exception ex)
					{
						break;
					}
				}
			}
		}

        public class JsonReceiverCallBack : WebSocket.Json.JsonReceiver
        {
            private AutoDownload m_autoDownload;

            public JsonReceiverCallBack(AutoDownload autoDownload)
                :base(null)
            {
                // Kept so the callback can reach the enclosing class's private
                // SendCallbackMessage.
                m_autoDownload = autoDownload;
            }

            public override void SendJson(WebSocket.Json.JsFrame json)
            {
                // Maps the frame's st code to a localized line; codes with no text give null and
                // are dropped.
                string msg = ResourcesManager.GetJsonStateDescription((WebSocket.Json.STATE)json.st);
                if (msg != null)
                {
                    m_autoDownload.SendCallbackMessage(msg);
                }
            }
        }
	}

	public interface IListener
	{
		void CallbackMessage(string message);
	}
}
