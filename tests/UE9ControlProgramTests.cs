/*
 * Tests UE9 Control programming from a .bin file that also carries a Bootloader section, and from
 * a .hex file that holds only a Control image. They also test that files are refused when they
 * need a newer VelleTor, name another device, hold no upgrade data or are not newer than the
 * device. Bin builds the two-section file. Its minor argument sets both the Control version and
 * the page contents. Its target and needs arguments go into the Control section header.
 */
using System.Linq;
using Xunit;
using static VelleTor.Tests.Firmware;

namespace VelleTor.Tests
{
	public class UE9ControlProgramTests
	{
		/// <summary>
		/// Section target values. A file built with 100009002 matches neither of them and gets the
		/// intended-device error.
		/// </summary>
		const uint Control = 100009001, Bootloader = 100009101;

		static byte[] Bin(int minor, uint target = Control, double needs = 1.18)
		{
			// needs sets the minimum VelleTor version written into the section. The default 1.18
			// passes, while 1.19 is refused.
			byte[] control = Section(target, 1, minor, Pages(9, 0x2000, 1, minor), 128 + 9 * 1024, needs);
			return control.Concat(Section(Bootloader, 1, 80, Pages(1, 0, 1, 80))).ToArray();
		}

		[Fact]
		public void ProgramUE9Control_BinWithBootloaderOverUsb_HexOverEthernet()
		{
			using (Session s = new Session())
			{
				// Bin(80) gives Control 1.80 and, from the fixed second section, Bootloader 1.80,
				// which is why both show 1.800.
				s.Program(s.File("UE9control_180.bin", Bin(80)));
				s.WaitDone();
				Assert.StartsWith("Programming Successful", s.Text("statusBox"));
				Assert.Equal("UE9 Comm. Version: 1.500\r\nUE9 Control Version: 1.800\r\nUE9 Bootloader Version: 1.800", s.Text("versionBox"));
				Assert.Contains(s.StatusSeen, t => t.StartsWith("Programming UE9 Bootloader... ") && t.EndsWith("% done"));
				Assert.Contains(s.StatusSeen, t => t.StartsWith("Programming UE9 Control... ") && t.EndsWith("% done"));
				Assert.Contains("Resetting UE9 Control... Please wait", s.StatusSeen);

				// Clearing the seen messages makes the DoesNotContain check below look only at the
				// hex run.
				s.StatusSeen.Clear();
				s.UseEthernet("1");
				// The hex file holds only a Control image, so Control moves to 1.900 and the
				// Bootloader keeps the 1.800 from the first run.
				s.Program(s.File("UE9control_190.hex", Hex(Image(1, 90), new[] { EndOfFile })));
				s.WaitDone();
				Assert.StartsWith("Programming Successful", s.Text("statusBox"));
				Assert.Equal("UE9 Comm. Version: 1.500\r\nUE9 Control Version: 1.900\r\nUE9 Bootloader Version: 1.800", s.Text("versionBox"));
				Assert.DoesNotContain(s.StatusSeen, t => t.StartsWith("Programming UE9 Bootloader"));
			}
		}

		[Fact]
		public void ProgramUE9Control_RefusesFilesForANewerVelleTorAnotherDeviceBadContentOrNoNewerVersion()
		{
			using (Session s = new Session())
			{
				s.Program(s.File("UE9control_180.bin", Bin(80, needs: 1.19)));
				s.WaitDone();
				Assert.Equal("Minimum required VelleTor version 1.19", s.Text("statusBox"));

				s.Program(s.File("UE9control_181.bin", Bin(81, target: 100009002)));
				s.WaitDone();
				Assert.StartsWith("Programming Cancelled (Incorrect intended device in upgrade file)", s.Text("statusBox"));

				// Plain text instead of sections is reported as a problem with the upgrade file.
				s.Program(s.File("UE9control_182.bin", "not an upgrade file\r\n"));
				s.WaitDone();
				Assert.StartsWith("Programming Cancelled (problem with upgrade file)", s.Text("statusBox"));

				s.Program(s.File("UE9control_170.bin", Bin(70)));
				// The device's Control is at 1.75, so a 1.70 file gets the not-newer prompt, and
				// No cancels.
				Assert.Contains("(1.70) you want to program is less than or equal to the current UE9 Control version number (1.75)", s.Answer("No"));
				s.WaitDone();
				Assert.StartsWith("Programming Cancelled", s.Text("statusBox"));
			}
		}
	}
}
