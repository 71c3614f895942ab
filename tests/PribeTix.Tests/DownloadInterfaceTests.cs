/*
 * Tests choosing and using a download interface. Device.Plug sets what is plugged, and the app is
 * driven by JSON commands over a Website connection. Answers are read with Next, given the
 * expected cmd and st. Other tests check DwlInterfaceManager and the fmSettings label directly.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Priteren.Communication;
using Xunit;

namespace PribeTix.Tests
{
	public class DownloadInterfaceTests
	{
		[Fact]
		public void SetInterfaceFindsThePluggedOneAndFailsForAKindNotPlugged()
		{
			Device.Plug(Device.Interface);
			using (RunningApp app = new RunningApp())
			using (Website website = new Website(app.Port))
			{
				website.Send("{\"cmd\":1}");
				// Command 1 without iface searches, and the answer names type 166, one of
				// CDownloadHID's ids, on port 1 with IR support.
				var iface = website.Next(6, 1)["iface"];
				Assert.Equal(166, (int)iface["type"]);
				Assert.Equal(1, (int)iface["port"]);
				Assert.True((bool)iface["irSupport"]);
				// Asking for type 4, the serial kind, while the HID is plugged gives st 2 instead
				// of 1.
				website.Send("{\"cmd\":1,\"iface\":{\"type\":4,\"port\":1}}");
				website.Next(6, 2);
			}
		}

		[Fact]
		public void SearchWithNothingPluggedGivesHardwareIdFF()
		{
			Device.Plug("");
			// With nothing plugged, the search reports hardware id 0xFF and leaves no interface
			// selected.
			Assert.Equal((ushort)0xFF, DwlInterfaceManager.Instance.SearchForDwlInterface().HardwareId);
			Assert.Null(DwlInterfaceManager.Instance.DwlInterface);
		}

		[Fact]
		public void ReadIdentifierAnswersTheCodeTouched()
		{
			Device.Plug(Device.Interface + Device.Identifier);
			using (RunningApp app = new RunningApp())
			using (Website website = Website.WithInterface(app))
			{
				website.Send("{\"cmd\":2}");
				Assert.Equal("0100000012345678", (string)website.Next(6, 17)["identifier"]["code"]);
			}
		}

		[Fact]
		public void ReaderInfoAnswersTheGuardusAndWithoutOneKeepsTryingUntilStop()
		{
			Device.Plug(Device.Interface + Device.Guardus);
			using (RunningApp app = new RunningApp())
			using (Website website = Website.WithInterface(app))
			{
				website.Send("{\"cmd\":3}");
				var reader = website.Next(6, 19)["reader"];
				Assert.Equal(3, (int)reader["model"]);
				Assert.Equal("1234567", (string)reader["serialNumber"]);
				Assert.Equal("2.10", (string)reader["firmwareVersion"]);

				// Without a Guardus, command 3 keeps answering st 3 until command 5 stops it with
				// st 4. After 300 ms for frames already on the way, no st 3 may come within 1.5 s.
				Device.Plug(Device.Interface);
				website.Send("{\"cmd\":3}");
				website.Next(6, 3);
				website.Next(6, 3);
				website.Send("{\"cmd\":5}");
				website.Next(6, 4);
				website.During(300);
				Assert.DoesNotContain(website.During(1500), f => (int)f["st"] == 3);
			}
		}

		[Fact]
		public void SettingsShowsTheInterfaceInBlueAndNotFoundInRed()
		{
			ResourcesManager.Language = "pt";
			Device.Plug(Device.Interface);
			DwlInterfaceManager.Instance.DwlInterface = new CDownloadHID();
			Assert.True(DwlInterfaceManager.Instance.DwlOpen());
			Label label = new fmSettings().Controls.OfType<Label>().Single(l => l.Name == "m_labelDownloadInterface");
			// 0x00A6 is 166, the plugged HID's id.
			Assert.Equal("DOWNLOAD_INOTERFACE_00A6", label.Text);
			Assert.Equal(Color.Blue, label.ForeColor);

			// The stub rereads the device file, so the still-open HID no longer counts as open and
			// the new form shows the red text.
			Device.Plug("");
			label = new fmSettings().Controls.OfType<Label>().Single(l => l.Name == "m_labelDownloadInterface");
			Assert.Equal("Interface de download não encontrada!", label.Text);
			Assert.Equal(Color.Red, label.ForeColor);
			// DwlInterfaceManager.Instance is shared by all tests, so the interface is closed
			// again here.
			DwlInterfaceManager.Instance.DwlClose();
		}
	}
}
