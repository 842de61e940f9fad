using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VelleTor.Tests
{
	/// <summary>Builds the upgrade files the tests write: Intel HEX images and UE9 control .bin files.</summary>
	public static class Firmware
	{
		public const string StageMarker = ":4C61627461646B";
		public const string EndOfFile = ":00000001FF";

		/// <summary>An Intel HEX data record.</summary>
		public static string Line(int address, params byte[] data)
		{
			byte[] record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, 0 }.Concat(data).ToArray();
			byte sum = (byte)(0x100 - record.Sum(b => b) & 0xFF);
			return ":" + BitConverter.ToString(record.Concat(new[] { sum }).ToArray()).Replace("-", "");
		}

		/// <summary>An image whose bytes 0x2000/0x2001 hold the version (major, minor), with one more block of code.</summary>
		public static string[] Image(int major, int minor)
		{
			return new[] { Line(0x2000, (byte)major, (byte)minor, 0x12, 0x34), Line(0x2400, 0x56, 0x78) };
		}

		public static string Hex(params IEnumerable<string>[] parts)
		{
			return string.Join("\r\n", parts.SelectMany(p => p)) + "\r\n";
		}

		/// <summary>A UE9 control .bin section: the 128-byte LJFX header and its image.</summary>
		public static byte[] Section(uint target, int major, int minor, byte[] image, int nextHeader = 0, double needs = 1.18)
		{
			byte[] header = new byte[128];
			Encoding.ASCII.GetBytes("LJFX").CopyTo(header, 0);
			header[4] = (byte)(target >> 24); header[5] = (byte)(target >> 16); header[6] = (byte)(target >> 8); header[7] = (byte)target;
			header[10] = (byte)major; header[11] = (byte)minor;
			header[14] = (byte)needs; header[15] = (byte)Math.Round(needs * 100 % 100);
			// a section shorter than the file points to the next header
			header[17] = (byte)(nextHeader > 0 ? 1 : 3); header[19] = 3;
			header[20] = (byte)(nextHeader >> 24); header[21] = (byte)(nextHeader >> 16); header[22] = (byte)(nextHeader >> 8); header[23] = (byte)nextHeader;
			header[24] = (byte)(image.Length >> 24); header[25] = (byte)(image.Length >> 16); header[26] = (byte)(image.Length >> 8); header[27] = (byte)image.Length;
			return header.Concat(image).ToArray();
		}

		/// <summary>An image of whole 1024-byte pages, blank but for the version (major, minor) at the given offset.</summary>
		public static byte[] Pages(int pages, int at, int major, int minor)
		{
			byte[] image = Enumerable.Repeat((byte)0xFF, pages * 1024).ToArray();
			image[at] = (byte)major;
			image[at + 1] = (byte)minor;
			return image;
		}
	}
}
