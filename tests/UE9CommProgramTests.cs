/*
 * Tests that UE9 Comm firmware is programmed over USB and then over Ethernet, and that programming
 * stops or fails in the right cases. Each test drives one Session: it passes a file built from
 * Firmware.Pages to Program, answers any prompt, waits with WaitDone and then checks the status
 * and version boxes. The version in each file name is what the version box shows afterwards, so
 * UE9comm_160.bin gives 1.600 and UE9comm_170.bin gives 1.700. The failure test ends with a local
 * TCP listener that accepts connections and drops them at once.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using static VelleTor.Tests.Firmware;

namespace VelleTor.Tests
{
	public class UE9CommProgramTests
	{
		[Fact]
		public void ProgramUE9Comm_OverUsbAndEthernet()
		{
			using (Session s = new Session())
			{
				s.Program(s.File("UE9comm_160.bin", Pages(9, 0x2000, 1, 60)));
				s.WaitDone();
				Assert.StartsWith("Programming Successful", s.Text("statusBox"));
				Assert.Equal("UE9 Comm. Version: 1.600\r\nUE9 Control Version: 1.750\r\nUE9 Bootloader Version: 1.700", s.Text("versionBox"));
				Assert.Contains("Connecting to UE9...", s.StatusSeen);
				// Progress messages carry a changing percentage, so only their start and end are
				// matched.
				Assert.Contains(s.StatusSeen, t => t.StartsWith("Programming UE9 Comm... ") && t.EndsWith("% done"));
				Assert.Contains("Resetting UE9 Comm... Please wait", s.StatusSeen);

				// The same session is reused, so the second file (1.70) is newer than the 1.60
				// just written and no prompt is expected.
				s.UseEthernet("1");
				s.Program(s.File("UE9comm_170.bin", Pages(9, 0x2000, 1, 70)));
				s.WaitDone();
				Assert.StartsWith("Programming Successful", s.Text("statusBox"));
				Assert.StartsWith("UE9 Comm. Version: 1.700", s.Text("versionBox"));
			}
		}

		[Fact]
		public void ProgramUE9Comm_StopsOnAnOlderFileAShortNameOrNoUE9AtTheAddress_TakesAnEmptyFile()
		{
			using (Session s = new Session())
			{
				s.Program(s.File("UE9comm_150.bin", Pages(9, 0x2000, 1, 50)));
				// The current Comm version is 1.50, and the file name gives 1.50 as well, so the
				// equal-version prompt appears and answering No cancels.
				Assert.Contains("(1.50) you want to program is less than or equal to the current UE9 Comm version number (1.50)", s.Answer("No"));
				s.WaitDone();
				Assert.StartsWith("Programming Cancelled", s.Text("statusBox"));

				// one empty last page, which the device acknowledges
				s.Program(s.File("UE9comm_150.bin", new byte[0]));
				// Yes accepts the same equal-version prompt, which lets the empty file go on to be
				// written.
				s.Answer("Yes");
				s.WaitDone();
				Assert.StartsWith("Programming Successful", s.Text("statusBox"));

				// The name has no version digits after an underscore, so programming stops before
				// any device is contacted.
				s.Program(s.File("UE9comm.b", Pages(9, 0x2000, 1, 60)));
				s.WaitDone();
				Assert.StartsWith("Error : Could not start programming (Could not read version # from filename)", s.Text("statusBox"));

				// No device answers at this Ethernet choice, so connecting fails with the
				// open-or-find message.
				s.UseEthernet("9");
				s.Program(s.File("UE9comm_160.bin", Pages(9, 0x2000, 1, 60)));
				s.WaitDone();
				Assert.StartsWith("Error : Unable to connect", s.Text("statusBox"));
				Assert.Contains("Could not open or find device.", s.Text("statusBox"));

				// something that is no UE9 answers at the address and hangs up at once
				TcpListener other = new TcpListener(IPAddress.Parse("127.0.0.8"), 52360);
				other.Start();
				// The loop closes every accepted socket. When Stop is called, AcceptSocket throws
				// and the catch ends the thread. IsBackground keeps the thread from holding the
				// test process open.
				new Thread(() => { try { while (true) other.AcceptSocket().Close(); } catch (Exception) { } }) { IsBackground = true }.Start();
				try
				{
					s.UseEthernet("8");
					s.Program(s.File("UE9comm_160.bin", Pages(9, 0x2000, 1, 60)));
					s.WaitDone();
					Assert.StartsWith("Error : Unable to connect", s.Text("statusBox"));
				}
				finally
				{
					// Stopping in finally frees the port and ends the accept loop even when an
					// assertion fails.
					other.Stop();
				}
			}
		}
	}
}
