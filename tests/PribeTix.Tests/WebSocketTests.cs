/*
 * Tests of the WebSocket command channel against a RunningApp. They cover the version query, an
 * unknown command and a long message in two fragments. They also cover stopping an identifier read
 * that waits, and what a client's disconnect does.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PribeTix.Tests
{
	public class WebSocketTests
	{
		[Fact]
		public void GetSwVersionAnswersWithTheFileVersion()
		{
			using (RunningApp app = new RunningApp())
			using (Website website = new Website(app.Port))
			{
				// Right after connecting, a cmd 8 frame with st 20 comes before any command is
				// sent.
				website.Next(8, 20);
				website.Send("{\"cmd\":7}");
				string fileVersion = FileVersionInfo.GetVersionInfo(typeof(PribeTix).Assembly.Location).FileVersion;
				Assert.Equal(fileVersion, (string)website.Next(7, 0)["version"]);
			}
		}

		[Fact]
		public void ACommandNoCaseHandlesComesBackWithStMinusOne()
		{
			using (RunningApp app = new RunningApp())
			using (Website website = new Website(app.Port))
			{
				website.Send("{\"cmd\":42}");
				// An unknown command comes back under its own cmd with st -1.
				website.Next(42, -1);
			}
		}

		[Fact]
		public void AMessageInFragmentsLongerThan125BytesIsAnswered()
		{
			using (RunningApp app = new RunningApp())
			using (Website website = new Website(app.Port))
			{
				// false makes this a first fragment that is not final. The second part is over
				// 70000 bytes, past 65535, so it needs the 8-byte length form.
				website.Send("{\"cmd\":7,", false);
				website.Send("\"padding\":\"" + new string('x', 70000) + "\"}");
				website.Next(7, 0);
			}
		}

		[Fact]
		public void StopInterfaceEndsAReadIdentifierThatWaits()
		{
			Device.Plug(Device.Interface);
			using (RunningApp app = new RunningApp())
			using (Website website = Website.WithInterface(app))
			{
				website.Send("{\"cmd\":2}");
				// No identifier is plugged, so command 2 answers st 16 and waits. Command 5 ends
				// it with st 4 and deselects the interface.
				website.Next(6, 16);
				website.Send("{\"cmd\":5}");
				website.Next(6, 4);
				Assert.Null(DwlInterfaceManager.Instance.DwlInterface);
				website.During(300);
				Assert.Empty(website.During(1000));
			}
		}

		[Fact]
		public void ClosingTheClientClosesTheInterfaceResumesAutoDownloadAndLetsANewClientIn()
		{
			Device.Plug(Device.Interface);
			using (RunningApp app = new RunningApp(automaticDownload: true))
			{
				using (Website website = new Website(app.Port))
				{
					website.Send("{\"cmd\":1}");
					website.Next(6, 1);
				}
				// The interface is closed before AutoDownload resumes
				for (int i = 0; i < 100 && PribeTix.m_trayIcon.BalloonTipText != "Download automático retomado"; i++)
				{
					System.Threading.Thread.Sleep(100);
				}
				Assert.Equal("Download automático retomado", PribeTix.m_trayIcon.BalloonTipText);
				Assert.Null(DwlInterfaceManager.Instance.DwlInterface);
				// Once the first client is gone, a new one connects and is served.
				using (Website website = new Website(app.Port))
				{
					website.Send("{\"cmd\":7}");
					website.Next(7, 0);
				}
			}
		}
	}
}
