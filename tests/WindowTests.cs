/*
 * Tests the form's own checks and messages. These cover browsing for a file, rejecting a bad file
 * name, a missing file or a bad IP octet, several devices matching one target, unauthorized or
 * outdated devices, another process holding the UD driver, and a website link that cannot open.
 * Browse fills the private file-name box of the open dialog by reflection and then accepts it.
 * Sessions built with a device list string set which devices exist for a test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static VelleTor.Tests.Firmware;

namespace VelleTor.Tests
{
	public class WindowTests
	{
		static void Browse(Session s, string file)
		{
			s.Click("browseButton");
			FileDialog dialog = s.Field<FileDialog>("openFileDialog1");
			// The dialog's private combo box is filled by reflection, so the dialog returns that
			// path when Open is answered.
			s.Answer("Open", () => ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).Text = file);
			s.Do(() => { });
		}

		[Fact]
		public void Browse_FillsTheFileBoxAndPresetsTheTarget()
		{
			using (Session s = new Session())
			{
				string u3 = s.File("U3Cfirmware_150.hex", "");
				Browse(s, u3);
				Assert.Equal(u3, s.Text("fileTextBox"));
				Assert.True(s.Checked("u3RadioButton"));
				// Once a file has chosen the target, all three target buttons are disabled.
				Assert.False(s.Enabled("u3RadioButton") || s.Enabled("commRadioButton") || s.Enabled("controlRadioButton"));

				Browse(s, s.File("UE9control_180.bin", ""));
				Assert.True(s.Checked("controlRadioButton"));
				Assert.False(s.Checked("u3RadioButton"));
			}
		}

		[Fact]
		public void Program_ChecksTheFileAndTheAddressFirst()
		{
			using (Session s = new Session())
			{
				s.Program("");
				Assert.Equal("Please enter a fileName.", s.Answer("OK"));

				s.Program(s.File("firmware_150.hex", ""));
				Assert.StartsWith("Please select a valid file.  Current file selected is firmware_150.hex.", s.Answer("OK"));

				// The path is built but never created, so the existence check fails.
				s.Program(Path.Combine(s.Dir, "U3Cfirmware_150.hex"));
				Assert.Equal("Please choose a file that exists.", s.Answer("OK"));

				s.Check("ethernetButton", true);
				// 256 is above the 0 to 255 range of an IPv4 octet, so the address is rejected
				// before programming starts.
				s.Type("ip1TextBox", "256");
				s.Program(s.File("UE9comm_160.bin", Pages(9, 0x2000, 1, 60)));
				Assert.Equal("Please enter a valid IP Address.", s.Answer("OK"));
			}
		}

		[Fact]
		public void Program_RefusesSeveralDevicesForOneTarget()
		{
			// Two U3 devices and two UE9 devices, with each UE9 using local ID 2, so any one
			// target matches more than one device.
			using (Session s = new Session("U3 320001234 1 1.40 0.27 1.30\nU3 320001235 1 1.40 0.27 1.30\nUE9 270001234 2 1.50 1.75 1.70 1.10\nUE9 270001235 2 1.50 1.75 1.70 1.10\n"))
			{
				// a file locks "Use first found"; switching the connection frees it again
				s.Type("fileTextBox", s.File("UE9comm_160.bin", Pages(9, 0x2000, 1, 60)));
				s.Check("ethernetButton", true);
				s.Check("usbButton", true);
				// Asking for local ID 2 hits both UE9 lines and gives the same-local-ID error.
				s.Check("localIDCheckBox", false);
				s.Do(() => s.Field<NumericUpDown>("localIDBox").Value = 2);
				s.Click("sendButton");
				s.WaitDone();
				Assert.StartsWith("Error : Multiple devices are connected by USB with the same local ID.", s.Text("statusBox"));

				// A file locks "Use first found" again, and two U3 devices then give the
				// first-found error.
				s.Program(s.File("U3Cfirmware_150.hex", Hex(Image(1, 50), new[] { EndOfFile })));
				s.WaitDone();
				Assert.StartsWith("Error : Multiple devices are connected by USB with \"Use first found\" set.", s.Text("statusBox"));
			}
		}

		[Fact]
		public void Program_OnlyAuthorizedDevices()
		{
			string u3File = Hex(Image(1, 50), new[] { EndOfFile });
			// These serial numbers are expected to give the unauthorized and invalid-serial
			// messages.
			using (Session s = new Session("U3 330000001 1 1.40 0.27 1.30 codes=1,2,3,4\nUE9 269000009 2 1.50 1.75 1.70 1.10\n"))
			{
				s.Program(s.File("U3Cfirmware_150.hex", u3File));
				Assert.StartsWith("Unauthorized device.", s.Answer("OK"));
				s.WaitDone();
				Assert.StartsWith("Unauthorized device.", s.Text("statusBox"));

				s.Program(s.File("UE9comm_160.bin", Pages(9, 0x2000, 1, 60)));
				Assert.StartsWith("Invalid device serial number.", s.Answer("OK"));
				s.WaitDone();
			}
			// U3 firmware 1.30 and UE9 Control 1.70 are below the required 1.36 and 1.78, so each
			// run is stopped with an upgrade-first message.
			using (Session s = new Session("U3 330000000 1 1.30 0.27 1.30\nUE9 280000000 2 1.50 1.70 1.70 1.10\n"))
			{
				s.Program(s.File("U3Cfirmware_150.hex", u3File));
				Assert.Equal("To upgrade to this Firmware version, you must first upgrade your U3 Firmware version to 1.36.", s.Answer("OK"));
				s.WaitDone();

				s.Program(s.File("UE9control_180.bin", "not used"));
				Assert.Equal("To upgrade to this Control version you must first upgrade your UE9 Control version to 1.78.", s.Answer("OK"));
				s.WaitDone();
			}
		}

		[Fact]
		public void Program_IsCancelledWhileAnotherProcessHasTheUDDriverLoaded()
		{
			using (Session s = new Session())
			{
				string driver = Path.Combine(s.Dir, "labjackud.dll");
				// The library is copied under the UD driver's file name, so a process that
				// preloads it shows that name in its memory map.
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libljwusb.so"), driver);
				ProcessStartInfo start = new ProcessStartInfo("sleep", "600") { UseShellExecute = false };
				start.EnvironmentVariables["LD_PRELOAD"] = driver;
				using (Process other = Process.Start(start))
				{
					try
					{
						// The loop polls the child's /proc maps until the library is mapped, so
						// the check does not run before the other process holds the driver.
						while (!File.ReadAllText("/proc/" + other.Id + "/maps").Contains("labjackud.dll"))
							System.Threading.Thread.Sleep(50);
						s.Program(s.File("U3Cfirmware_150.hex", Hex(Image(1, 50), new[] { EndOfFile })));
						Assert.StartsWith("Other processes were found using the UD driver.", s.Answer("OK"));
						s.WaitDone();
						Assert.StartsWith("Programming cancelled - Close other programs using the UD driver", s.Text("statusBox"));
					}
					finally
					{
						// Kill in finally stops the 600-second sleep even when an assertion fails.
						other.Kill();
					}
				}
			}
		}

		[Fact]
		public void FirmwareLink_ShowsItsOwnBoxWhenNoBrowserTakesTheAddress()
		{
			using (Session s = new Session())
			{
				LinkLabel link = s.Field<LinkLabel>("LabjackLink");
				// OnLinkClicked is protected, so reflection raises the click the way a user would.
				// The test expects the error box when no browser opens the address.
				s.Do(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }));
				Assert.Equal("Error opening the website", s.Answer("OK"));
			}
		}
	}
}
