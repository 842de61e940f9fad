using System.Linq;
using Xunit;
using static VelleTor.Tests.Firmware;

namespace VelleTor.Tests
{
	public class U3ProgramTests
	{
		static void ProgramsTo150(Session s, string file)
		{
			s.Program(file);
			s.WaitDone();
			Assert.StartsWith("Programming Successful", s.Text("statusBox"));
			Assert.StartsWith("U3 Firmware Version: 1.500", s.Text("versionBox"));
		}

		[Fact]
		public void ProgramU3Firmware_Hardware130()
		{
			using (Session s = new Session())
			{
				ProgramsTo150(s, s.File("U3Cfirmware_150.hex", Hex(Image(1, 50), new[] { EndOfFile })));
				Assert.Contains("Connecting to U3...", s.StatusSeen);
				Assert.Contains("Switching modes ...", s.StatusSeen);
				Assert.Contains(s.StatusSeen, t => t.StartsWith("Programming U3 Firmware... ") && t.EndsWith("% done"));
				Assert.Contains("Resetting U3... Please wait", s.StatusSeen);

				s.Type("fileTextBox", "");
				Assert.StartsWith("U3 Firmware Version: 1.500", s.Versions());
			}
		}

		[Fact]
		public void ProgramU3Firmware_Hardware121And120_AndAU3LeftInIntermediateMode()
		{
			// Hardware 1.21 and 1.20 take a two-stage file: an intermediate image, the stage
			// marker line, then the final image. The U3 marked intermediate starts in that mode
			// and takes a plain U3C file.
			string[] intermediate = { Line(0x2000, 1, 50, 0x0B), Line(0x2800, 0x0C) };
			using (Session s = new Session("U3 320001235 1 1.40 0.27 1.21\n"))
				ProgramsTo150(s, s.File("U3Bfirmware_150.hex", Hex(intermediate, new[] { StageMarker }, Image(1, 50), new[] { Line(0x4000, 0x0D), EndOfFile })));
			using (Session s = new Session("U3 320001236 1 1.10 0.27 1.20\n"))
				ProgramsTo150(s, s.File("U3Afirmware_150.hex", Hex(intermediate, new[] { StageMarker }, Image(1, 50), new[] { EndOfFile })));
			using (Session s = new Session("U3 320001237 1 1.40 0.27 1.30 intermediate\n"))
				ProgramsTo150(s, s.File("U3Cfirmware_150.hex", Hex(Image(1, 50), new[] { EndOfFile })));
		}

		[Fact]
		public void ProgramU3Firmware_RefusesFilesThatDoNotFitOrAreNotNewer()
		{
			using (Session s = new Session())
			{
				string image = Hex(Image(1, 50), new[] { EndOfFile });
				s.Program(s.File("U3Afirmware_150.hex", image));
				s.WaitDone();
				Assert.StartsWith("Error : U3Afirmware upgrade files are for hardware versions 1.20 and below only.  Please use a U3Cfirmware upgrade file.", s.Text("statusBox"));

				s.Program(s.File("U3Cfirmware_151.hex", Hex(new[] { StageMarker }, Image(1, 51), new[] { EndOfFile })));
				s.WaitDone();
				Assert.StartsWith("Error : Upgrade file contains inappropriate data for U3 hardware versions 1.30 - 1.37", s.Text("statusBox"));

				// The record is cut to :022000000134 and given checksum 00, where Line computes A9
				// (0x100 - 0x57).
				s.Program(s.File("U3Cfirmware_152.hex", Hex(new[] { Line(0x2000, 1, 52).Substring(0, 13) + "00" }, new[] { EndOfFile })));
				s.WaitDone();
				Assert.StartsWith("Error : Problem creating image from upgrade file", s.Text("statusBox"));

				s.Program(s.File("U3Cfirmware_153.hex", Hex(new[] { "Minimum required VelleTor version=1.19" }, Image(1, 53), new[] { EndOfFile })));
				s.WaitDone();
				Assert.Equal("Minimum required VelleTor version=1.19", s.Text("statusBox"));

				s.Program(s.File("U3Cfirmware_1x0.hex", image));
				s.WaitDone();
				Assert.StartsWith("Error : Could not start programming (Bad file name)", s.Text("statusBox"));

				// The file holds the 1.50 image, yet the box names 1.30, so the version compared
				// with the device's 1.40 comes from the file name.
				s.Program(s.File("U3Cfirmware_130.hex", image));
				Assert.Contains("(1.30) you want to program is less than or equal to the current U3 Firmware version number (1.40)", s.Answer("No"));
				s.WaitDone();
				Assert.StartsWith("Programming Cancelled", s.Text("statusBox"));
			}
			using (Session s = new Session("U3 320001235 1 1.40 0.27 1.21\n"))
			{
				// Without the stage marker, a U3B file lacks the data that hardware 1.21 needs.
				s.Program(s.File("U3Bfirmware_150.hex", Hex(Image(1, 50), new[] { EndOfFile })));
				s.WaitDone();
				Assert.StartsWith("Error : Upgrade file does not contain appropriate data for U3 hardware versions 1.21 - 1.29", s.Text("statusBox"));
			}
		}
	}
}
