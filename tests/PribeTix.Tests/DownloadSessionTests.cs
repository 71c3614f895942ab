/*
 * Tests relaying data between an application server and the Guardus on the interface. Through the
 * running app, they cover a whole session started by command 4, a failed connect and a bad CRC.
 * The frame parser PelnevikCommReceiverAsyncObject and the socket reader PelnevikCommReceiver are
 * also tested on their own. AutoDownload is tested through an IListener that records tray
 * messages. AppServerSession is given the frames to send, and each entry of its Replies is read as
 * what came back for the frame in the same place, empty when nothing did.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using AutoDownload;
using Xunit;

namespace PribeTix.Tests
{
	public class DownloadSessionTests
	{
		/// <summary>
		/// The Guardus stub echoes what it is sent, so this frame comes back to the server
		/// unchanged.
		/// </summary>
		private static readonly byte[] GxFrame = { 0xC0, 0x10, 0x01, 0x7D, 0xE0, 0x55, 0xC1 };
		/// <summary>
		/// The host information sent back keeps this frame's first three and last two bytes.
		/// </summary>
		private static readonly byte[] HostQuery = { 0xC0, 0xA0, 0x01, 0xC1 };

		private static void StartDownload(Website website, int port)
		{
			// The endpoint goes in the "server" object, the shape of JsServer.
			website.Send("{\"cmd\":4,\"server\":{\"address\":\"127.0.0.1\",\"port\":" + port + "}}");
		}

		[Fact]
		public void StartDownloadRelaysAWholeSessionBetweenServerAndReader()
		{
			Device.Plug(Device.Interface + Device.Guardus);
			using (RunningApp app = new RunningApp())
			using (Website website = Website.WithInterface(app))
			{
				AppServerSession server = new AppServerSession(0, AppServerSession.GuardusFrame, GxFrame, HostQuery);
				StartDownload(website, server.Port);
				// Command 4 reports the session's steps as cmd 100 frames with these st values, in
				// this order.
				foreach (int state in new[] { 10, 8, 6, 7, 11 })
				{
					website.Next(100, state);
				}
				List<byte[]> replies = server.Replies();
				// GuardusFrame is answered with its four data bytes, the same Data the parser
				// finds in it.
				Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, replies[0]);
				Assert.Equal(GxFrame, replies[1]);
				byte[] hostInformation = replies[2];
				Assert.Equal(new byte[] { 0xC0, 0xA0, 0x01 }, hostInformation.Take(3));
				Assert.Contains("PribeTix", Encoding.ASCII.GetString(hostInformation));
				Assert.Equal(new byte[] { 0x01, 0xC1 }, hostInformation.Skip(hostInformation.Length - 2));
			}
		}

		[Fact]
		public void StartDownloadWithNoServerListeningCouldNotConnect()
		{
			Device.Plug(Device.Interface + Device.Guardus);
			using (RunningApp app = new RunningApp())
			using (Website website = Website.WithInterface(app))
			{
				// FreePort gives a port nobody listens on, so the connect fails and st 9 comes.
				StartDownload(website, RunningApp.FreePort());
				website.Next(100, 9);
			}
		}

		[Fact]
		public void AGuardusFrameWithAWrongCrcGetsNoReply()
		{
			Device.Plug(Device.Interface + Device.Guardus);
			using (RunningApp app = new RunningApp())
			using (Website website = Website.WithInterface(app))
			{
				byte[] wrongCrc = (byte[])AppServerSession.GuardusFrame.Clone();
				// XOR with 0xFF alters the last byte, so the CRC check fails. That frame gets no
				// reply, while the good frame after it still gets its four bytes, so one bad frame
				// does not end the session.
				wrongCrc[wrongCrc.Length - 1] ^= 0xFF;
				AppServerSession server = new AppServerSession(0, wrongCrc, AppServerSession.GuardusFrame);
				StartDownload(website, server.Port);
				List<byte[]> replies = server.Replies();
				Assert.Empty(replies[0]);
				Assert.Equal(4, replies[1].Length);
			}
		}

		[Fact]
		public void FramesAreParsedByKind()
		{
			PelnevikCommReceiverAsyncObject parser = new PelnevikCommReceiverAsyncObject(null);
			// Process returns the frame's kind. 0xFFFF means a Guardus frame, whose timeout, reply
			// size, data and CRC are then in Frame. 0xFFFE means a Gx frame, kept whole in
			// GxBuffer. 0xFFFD means a short frame whose Param is read.
			Assert.Equal(0xFFFF, parser.Process(AppServerSession.GuardusFrame, 0, AppServerSession.GuardusFrame.Length));
			Assert.Equal(1000, parser.Frame.LocalTimeout);
			Assert.Equal(4, parser.Frame.ReplySize);
			Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, parser.Frame.Data);
			Assert.True(parser.Frame.CheckCrc());

			// Reset clears what the last frame left, so the next frame is parsed from its first
			// byte.
			parser.Reset();
			Assert.Equal(0xFFFE, parser.Process(GxFrame, 0, GxFrame.Length));
			Assert.Equal(GxFrame, parser.GxBuffer);

			parser.Reset();
			Assert.Equal(0xFFFD, parser.Process(new byte[] { 0x5A, 0x03, 0x8D }, 0, 3));
			Assert.Equal(3, parser.Frame.Param);

			parser.Reset();
			// A Guardus frame with no data bytes still parses with a valid CRC.
			byte[] noData = { 0x5A, 0x02, 0x03, 0xE8, 0x03, 0x00, 0xA2 };
			Assert.Equal(0xFFFF, parser.Process(noData, 0, noData.Length));
			Assert.True(parser.Frame.CheckCrc());
		}

		[Fact]
		public void AStalePartialFrameIsDroppedAfter250MillisecondsAndEachFrameOfAReadIsDispatched()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
			using (Socket server = listener.AcceptSocket())
			{
				BlockingCollection<byte[]> commands = new BlockingCollection<byte[]>();
				ManualResetEvent received = new ManualResetEvent(false);
				PelnevikCommReceiver receiver = new PelnevikCommReceiver(client.Client, null);
				receiver.OnReceivingDataServer += (sender, e) => received.Set();
				receiver.OnGuardusCommand += (sender, e) => commands.Add(((PelnevikCommReceiverAsyncObject)e).Frame.Data);
				receiver.OnGxCommand += (sender, e) => commands.Add(((PelnevikCommReceiverAsyncObject)e).GxBuffer);
				receiver.Start();
				// Only the first five bytes go out, a partial frame.
				server.Send(AppServerSession.GuardusFrame, 0, 5, SocketFlags.None);
				// The gap starts once the first part is received
				Assert.True(received.WaitOne(3000));
				// 400 ms is past the 250 ms limit, so the partial frame must be dropped. If it
				// were kept, the next bytes would be joined to it and GuardusFrame would not come
				// out whole.
				Thread.Sleep(400);
				// Both frames arrive in one send, and each must be raised, in order.
				server.Send(AppServerSession.GuardusFrame.Concat(GxFrame).ToArray());
				byte[] data;
				Assert.True(commands.TryTake(out data, 3000));
				Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, data);
				Assert.True(commands.TryTake(out data, 3000));
				Assert.Equal(GxFrame, data);
				receiver.Stop();
			}
			listener.Stop();
		}

		[Fact]
		public void AGxFrameWhileNoInterfaceIsOpenReportsAProblemInLocalCommunication()
		{
			ResourcesManager.Language = "pt";
			// With no interface open, the Gx frame cannot be passed to a reader, so the tray gets
			// the local communication error and the server gets no reply.
			DwlInterfaceManager.Instance.DwlClose();
			AppServerSession server = new AppServerSession(0, GxFrame);
			TrayMessages tray = new TrayMessages();
			new PelnevikCommCommunicationServer().ConnectToPelnevikComm(new AutoDownload.AutoDownload.JsonReceiverCallBack(new AutoDownload.AutoDownload(tray)), "127.0.0.1", server.Port);
			tray.WaitFor("Problemas na comunicação local!");
			Assert.Empty(server.Replies()[0]);
		}

		[Fact]
		public void AReceiverWhoseServerClosesTheConnectionStopsRunning()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
			{
				PelnevikCommReceiver receiver = new PelnevikCommReceiver(client.Client, null);
				receiver.Start();
				// The server side closes at once, and the receiver must see the end of the stream
				// and stop within 10 s.
				listener.AcceptSocket().Close();
				Assert.True(SpinWait.SpinUntil(() => !receiver.IsRunning, 10000));
			}
			listener.Stop();
		}

		/// <summary>
		/// Collects every message passed to CallbackMessage. WaitFor skips other messages until the
		/// expected one arrives. It throws TimeoutException only when 20 s pass with no message at
		/// all, so a longer wait succeeds while messages keep coming.
		/// </summary>
		private class TrayMessages : IListener
		{
			public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();

			public void CallbackMessage(string message)
			{
				Messages.Add(message);
			}

			public void WaitFor(string expected)
			{
				string message;
				while (Messages.TryTake(out message, 20000))
				{
					if (message == expected)
					{
						return;
					}
				}
				throw new TimeoutException(expected);
			}
		}

		[Fact]
		public void AutoDownloadServesAPluggedGuardusOnceUntilItIsRemoved()
		{
			ResourcesManager.Language = "pt";
			// AppServerAddress has no setter, so the value goes in through the indexer; Reload in
			// finally drops it for later tests.
			Properties.Settings.Default["AppServerAddress"] = "127.0.0.1";
			Device.Plug(Device.Interface + Device.Guardus);
			AppServerSession server = new AppServerSession(5120, AppServerSession.GuardusFrame);
			TrayMessages tray = new TrayMessages();
			AutoDownload.AutoDownload autoDownload = new AutoDownload.AutoDownload(tray);
			autoDownload.Start();
			try
			{
				tray.WaitFor("DOWNLOAD_INOTERFACE_00A6");
				// The serial 1234567 is shown with ten digits, as 0001234567.
				tray.WaitFor("Guardus localizada : 0001234567");
				Assert.Equal(4, server.Replies()[0].Length);
				tray.WaitFor("Download terminado com sucesso");
				tray.WaitFor("Guardus desconectada!");
				autoDownload.Pause();
				tray.WaitFor("Download automático pausado");
			}
			finally
			{
				autoDownload.Stop();
				DwlInterfaceManager.Instance.DwlClose();
				Properties.Settings.Default.Reload();
			}
		}

		[Fact]
		public void AutoDownloadStoppedInItsWaitAfterAFailedConnectEndsItsWorker()
		{
			ResourcesManager.Language = "pt";
			Properties.Settings.Default["AppServerAddress"] = "127.0.0.1";
			Device.Plug(Device.Interface + Device.Guardus);
			TrayMessages tray = new TrayMessages();
			AutoDownload.AutoDownload autoDownload = new AutoDownload.AutoDownload(tray);
			// The test host keeps an exception that escapes a thread from ending the process, so the
			// worker that Start would make is made here, where such an exception can be seen
			Exception escaped = null;
			Thread worker = new Thread(() =>
			{
				try
				{
					// Run is private, so it is called through reflection.
					// TargetInvocationException wraps whatever Run throws, so its InnerException
					// is the one kept.
					typeof(AutoDownload.AutoDownload).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(autoDownload, null);
				}
				catch (TargetInvocationException e)
				{
					escaped = e.InnerException;
				}
			}) { IsBackground = true };
			// The thread goes into m_workThread, where Start would put its own, so Stop acts on
			// it.
			typeof(AutoDownload.AutoDownload).GetField("m_workThread", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(autoDownload, worker);
			worker.Start();
			try
			{
				tray.WaitFor("Não foi possível conectar ao servidor!");
				autoDownload.Stop();
				// After Stop during the wait that follows a failed connect, the worker must end
				// within 10 s with nothing escaping.
				Assert.True(worker.Join(10000));
				Assert.Null(escaped);
			}
			finally
			{
				DwlInterfaceManager.Instance.DwlClose();
				Properties.Settings.Default.Reload();
			}
		}
	}
}
