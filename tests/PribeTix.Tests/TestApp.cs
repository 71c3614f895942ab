using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AppDebugNamespace;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PribeTix.Tests
{
	/// <summary>PribeTix as Program.Main runs it, inside a message loop. Mono ends only the message
	/// loops of the thread that ran the first one, so every app runs on the same UI thread.</summary>
	sealed class RunningApp : IDisposable
	{
		private static readonly BlockingCollection<Action> s_uiWork = new BlockingCollection<Action>();

		public readonly int Port = FreePort();
		private readonly ManualResetEvent m_ended = new ManualResetEvent(false);
		private Control m_invoker;

		static RunningApp()
		{
			Thread ui = new Thread(() =>
			{
				foreach (Action work in s_uiWork.GetConsumingEnumerable())
				{
					work();
				}
			});
			ui.IsBackground = true;
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
		}

		public RunningApp(bool automaticDownload = false)
		{
			ResourcesManager.Language = "pt";
			Properties.Settings.Default.AutomaticDownload = automaticDownload;
			AppDebug.createInstance();
			ManualResetEvent ready = new ManualResetEvent(false);
			s_uiWork.Add(() =>
			{
				PribeTix app = new PribeTix(Properties.Resources.icon_main, IPAddress.Loopback, Port);
				m_invoker = new Control();
				m_invoker.CreateControl();
				ready.Set();
				Application.Run(app);
				m_ended.Set();
			});
			Assert.True(ready.WaitOne(10000), "The UI thread did not take the app: an earlier app's message loop still runs");
		}

		public void OnUi(Action action)
		{
			m_invoker.BeginInvoke(action);
		}

		/// <summary>Clicks a tray menu item (0 Settings, 1 About, 2 Exit); the handle is set once the
		/// click has returned, and with it the ShowDialog of the dialog it opens.</summary>
		public WaitHandle ClickTray(int item)
		{
			ManualResetEvent returned = new ManualResetEvent(false);
			OnUi(() =>
			{
				PribeTix.m_trayIcon.ContextMenu.MenuItems[item].PerformClick();
				returned.Set();
			});
			return returned;
		}

		public T WaitForForm<T>() where T : Form
		{
			for (int i = 0; i < 100; i++)
			{
				T form = Application.OpenForms.OfType<T>().FirstOrDefault();
				if (form != null && form.Visible)
				{
					return form;
				}
				Thread.Sleep(100);
			}
			throw new TimeoutException(typeof(T).Name);
		}

		/// <summary>Exit from the tray; true when the message loop ended.</summary>
		public bool Exit()
		{
			ClickTray(2);
			return m_ended.WaitOne(10000);
		}

		public void Dispose()
		{
			bool ended = m_ended.WaitOne(0) || Exit();
			DwlInterfaceManager.Instance.DwlClose();
			Assert.True(ended, "Exit from the tray did not end the app's message loop");
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}

	/// <summary>The website's side of the WebSocket: sends JSON commands and keeps the frames back.</summary>
	sealed class Website : IDisposable
	{
		private readonly ClientWebSocket m_socket = new ClientWebSocket();
		private readonly BlockingCollection<JObject> m_frames = new BlockingCollection<JObject>();

		public Website(int port)
		{
			Assert.True(m_socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait(10000));
			new Thread(Receive) { IsBackground = true }.Start();
		}

		/// <summary>A client that has set the interface that the search finds.</summary>
		public static Website WithInterface(RunningApp app)
		{
			Website website = new Website(app.Port);
			website.Send("{\"cmd\":1}");
			website.Next(6, 1);
			return website;
		}

		public void Send(string json, bool endOfMessage = true)
		{
			m_socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, endOfMessage, CancellationToken.None).Wait();
		}

		/// <summary>The next frame with this cmd and st, skipping the others.</summary>
		public JObject Next(int cmd, int st, int timeout = 10000)
		{
			JObject frame;
			while (m_frames.TryTake(out frame, timeout))
			{
				if ((int)frame["cmd"] == cmd && (int)frame["st"] == st)
				{
					return frame;
				}
			}
			throw new TimeoutException(String.Format("no frame cmd {0} st {1}", cmd, st));
		}

		/// <summary>The frames that arrive within the time given.</summary>
		public List<JObject> During(int milliseconds)
		{
			List<JObject> frames = new List<JObject>();
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			JObject frame;
			while (m_frames.TryTake(out frame, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
			{
				frames.Add(frame);
			}
			return frames;
		}

		private void Receive()
		{
			byte[] buffer = new byte[65536];
			try
			{
				for (; ; )
				{
					int count = 0;
					WebSocketReceiveResult result;
					do
					{
						result = m_socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None).Result;
						count += result.Count;
					}
					while (!result.EndOfMessage);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						return;
					}
					m_frames.Add(JObject.Parse(Encoding.UTF8.GetString(buffer, 0, count)));
				}
			}
			catch (Exception)
			{
			}
		}

		public void Dispose()
		{
			try
			{
				m_socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(5000);
			}
			catch (AggregateException)
			{
				// Mono cancels the close when the receive in progress takes the server's reply
			}
		}
	}

	/// <summary>What the device stand-in has plugged in, through its file.</summary>
	static class Device
	{
		public const string Interface = "interface=00A6\nport=1\nirSupport=true\n";
		public const string Guardus = "serialNumber=1234567\nmodel=3\nfirmwareVersion=2.10\n";
		public const string Identifier = "identifier=0100000012345678\n";

		public static void Plug(string contents)
		{
			string path = Path.Combine(Path.GetTempPath(), "pribetix-test-device.txt");
			File.WriteAllText(path, contents);
			Environment.SetEnvironmentVariable("PRIBETIX_DEVICE", path);
		}
	}

	/// <summary>An application server for one session: greets, sends each frame, keeps each reply, then closes by command.</summary>
	sealed class AppServerSession
	{
		public static readonly byte[] GuardusFrame = { 0x5A, 0x02, 0x04, 0xE8, 0x03, 0x04, 0x11, 0x22, 0x33, 0x44, 0x46 };

		private readonly TcpListener m_listener;
		private readonly Thread m_thread;
		private readonly List<byte[]> m_replies = new List<byte[]>();

		public int Port
		{
			get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
		}

		public AppServerSession(int port, params byte[][] frames)
		{
			m_listener = new TcpListener(IPAddress.Loopback, port);
			m_listener.Start();
			m_thread = new Thread(() => Serve(frames)) { IsBackground = true };
			m_thread.Start();
		}

		private void Serve(byte[][] frames)
		{
			using (TcpClient client = m_listener.AcceptTcpClient())
			{
				NetworkStream stream = client.GetStream();
				// The greeting goes out in one write with the first frame, which PribeTix must not lose
				byte[] greeting = Encoding.ASCII.GetBytes("test CONNECT R1Server\r\n");
				stream.ReadTimeout = 2000;
				foreach (byte[] frame in frames)
				{
					byte[] bytes = greeting.Concat(frame).ToArray();
					greeting = new byte[0];
					stream.Write(bytes, 0, bytes.Length);
					byte[] buffer = new byte[512];
					int read;
					try
					{
						read = stream.Read(buffer, 0, buffer.Length);
					}
					catch (IOException)
					{
						read = 0;
					}
					m_replies.Add(buffer.Take(read).ToArray());
				}
				stream.Write(new byte[] { 0x5A, 0x03, 0x8D }, 0, 3);
				Thread.Sleep(200);
			}
			m_listener.Stop();
		}

		public List<byte[]> Replies()
		{
			Assert.True(m_thread.Join(30000));
			return m_replies;
		}
	}
}
