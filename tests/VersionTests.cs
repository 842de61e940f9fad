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

				s.Check("ethernetButton", true);
				s.Type("ip4TextBox", "127");
				s.Type("ip3TextBox", "0");
				s.Type("ip2TextBox", "0");
				s.Type("ip1TextBox", "1");
				Assert.Equal(ue9, s.Versions());
			}
		}
	}
}
