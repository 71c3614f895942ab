/*
 * Tests of the program as a whole. One starts PribeTix.exe under mono with a fresh HOME and checks
 * its port and run key. The others use a RunningApp in this process to open Settings and About
 * from the tray menu. They also check that AutoDownload's worker is a background thread and that
 * Exit closes the port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PribeTix.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void StartsThroughMainWithItsPortOpenAndTheRunKeySet()
		{
			// A unique HOME gives mono an empty registry, and the run key's folder is made so the
			// entry Main writes lands in its values.xml.
			string home = Path.Combine(Path.GetTempPath(), "pribetix-home-" + Guid.NewGuid().ToString("N"));
			string runKey = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run");
			Directory.CreateDirectory(runKey);
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PribeTix.exe") + "\"") { UseShellExecute = false };
			start.EnvironmentVariables["HOME"] = home;
			// Without PRIBETIX_DEVICE the device stub finds no file, so nothing is plugged.
			start.EnvironmentVariables.Remove("PRIBETIX_DEVICE");
			using (Process process = Process.Start(start))
			{
				try
				{
					bool listening = false;
					// Polls up to 100 times at 200 ms, about 20 s, for port 2001, the tcpPort
					// default, and stops early if the process ends.
					for (int i = 0; i < 100 && !listening && !process.HasExited; i++)
					{
						Thread.Sleep(200);
						try
						{
							new TcpClient("127.0.0.1", 2001).Close();
							listening = true;
						}
						catch (SocketException)
						{
						}
					}
					Assert.True(listening);
					// The extra 500 ms shows the program stays up after opening its port.
					Thread.Sleep(500);
					Assert.False(process.HasExited);
					// RunOnSystemStartup defaults to True, so a run entry naming PribeTix must be
					// there.
					Assert.Contains("PribeTix", File.ReadAllText(Path.Combine(runKey, "values.xml")));
				}
				finally
				{
					if (!process.HasExited)
					{
						process.Kill();
					}
				}
			}
		}

		[Fact]
		public void SettingsFromTheTrayShowsTheSavedValuesAndCancelKeepsThem()
		{
			// These are saved before the app starts so the form shows them rather than the
			// defaults.
			Properties.Settings.Default.RunOnSystemStartup = false;
			Properties.Settings.Default.tcpPort = 2345;
			using (RunningApp app = new RunningApp(automaticDownload: true))
			{
				// The menu's own tray icon opens the menu too
				NotifyIcon menuIcon = (NotifyIcon)typeof(MenuSystray).GetField("m_notification", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(PribeTix.m_trayIcon.ContextMenu);
				Assert.Same(PribeTix.m_trayIcon.ContextMenu, menuIcon.ContextMenu);
				WaitHandle closed = app.ClickTray(0);
				fmSettings form = app.WaitForForm<fmSettings>();
				Assert.Equal("Configurações", form.Text);
				Assert.Contains(form.Controls.Cast<Control>(), c => c.Text == "Executar na inicialização do sistema");
				Assert.False(form.RunOnSystemStartup);
				Assert.Equal(2345m, form.ServerTcpPort);
				Assert.True(form.AutomaticDownload);
				// The form belongs to the app's UI thread, so Cancel is pressed through Invoke.
				// The saved tcpPort must be unchanged afterwards.
				form.Invoke((Action)(() => form.CancelButton.PerformClick()));
				Assert.True(closed.WaitOne(10000));
				Assert.False(form.Visible);
				Assert.Equal(2345m, Properties.Settings.Default.tcpPort);
			}
			// Reload drops the values set above so later tests see the saved ones.
			Properties.Settings.Default.Reload();
		}

		[Fact]
		public void AutoDownloadDoesNotKeepTheProcessAliveAfterTheMessageLoopEnds()
		{
			// Application.Restart only ends the message loop of the old process
			AutoDownload.AutoDownload autoDownload = new AutoDownload.AutoDownload(null);
			autoDownload.Start();
			try
			{
				Thread worker = (Thread)typeof(AutoDownload.AutoDownload).GetField("m_workThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(autoDownload);
				Assert.True(worker.IsBackground);
			}
			finally
			{
				autoDownload.Stop();
			}
		}

		[Fact]
		public void AboutFromTheTrayShowsTheProgramsAttributesAndVersion()
		{
			using (RunningApp app = new RunningApp())
			{
				WaitHandle closed = app.ClickTray(1);
				FrameWorkForm.FormCustomAbout form = app.WaitForForm<FrameWorkForm.FormCustomAbout>();
				string[] texts = form.Controls.Cast<Control>().Select(c => c.Text).ToArray();
				Assert.Contains("PribeTix", texts);
				Assert.Contains("Priteren", texts);
				Assert.Contains("Copyright © Priteren", texts);
				Assert.Contains("Version: 1.0.0.0", texts);
				Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
				form.Invoke((Action)(() => form.Close()));
				Assert.True(closed.WaitOne(10000));
			}
		}

		[Fact]
		public void ExitFromTheTrayEndsTheProgramWithAutomaticDownloadOff()
		{
			RunningApp app = new RunningApp(automaticDownload: false);
			Assert.True(app.Exit());
			// After Exit, the app's port refuses connections.
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", app.Port));
			app.Dispose();
		}
	}
}
