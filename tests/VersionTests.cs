/*
 * Checks the version text shown for the driver, the U3 and the UE9, over both USB and Ethernet. It
 * also checks the message given when no device has the chosen local ID, and the U3 fallback when a
 * file names the target.
 */
using System.Windows.Forms;
using Xunit;

namespace VelleTor.Tests
{
	public class VersionTests
	{
		[Fact]
		public void VersionNumbers_OfTheU3AndTheUE9_OverUsbAndEthernet()
		{
			using (Session s = new Session())
			{
				Assert.Equal("2.010", s.Text("drvVer"));

				s.Check("u3RadioButton", true);
				Assert.Equal("U3 Firmware Version: 1.400\r\nU3 Bootloader Version: 0.270\r\nU3 Hardware Version: 1.300", s.Versions());

				string ue9 = "UE9 Comm. Version: 1.500\r\nUE9 Control Version: 1.750\r\nUE9 Bootloader Version: 1.700";
				s.Check("commRadioButton", true);
				Assert.Equal(ue9, s.Versions());

				s.UseEthernet("1");
				Assert.Equal(ue9, s.Versions());
			}
		}

		[Fact]
		public void VersionNumbers_WhenNoDeviceHasTheLocalID_OrTheFileBoxLeavesTheTargetOpen()
		{
			// The only device here is a U3 with local ID 1, so a search for local ID 7 finds
			// nothing for either device type.
			using (Session s = new Session("U3 320001234 1 1.40 0.27 1.30\n"))
			{
				// Unchecking the box makes the numeric local ID be used instead of the first
				// device found.
				s.Check("localIDCheckBox", false);
				s.Do(() => s.Field<NumericUpDown>("localIDBox").Value = 7);
				Assert.Equal("Unable to connect to a UE9 device.", s.Versions());

				s.Check("u3RadioButton", true);
				s.Check("localIDCheckBox", false);
				s.Do(() => s.Field<NumericUpDown>("localIDBox").Value = 7);
				Assert.Equal("Unable to connect to a U3 device.", s.Versions());

				// with a file in the file box, a UE9 is tried first, then a U3
				s.Type("fileTextBox", "U3Cfirmware_150.hex");
				Assert.StartsWith("U3 Firmware Version: 1.400", s.Versions());
			}
		}
	}
}
