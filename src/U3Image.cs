using System;
using System.IO;

namespace VelleTor
{
	/// <summary>
	/// Loads a hex file and converts the contents to a firmware image
	/// </summary>
	public class U3Image
	{
		//Size constants
		private const int InterSize = 14848;
		/// <summary>
		/// MainBSize is the largest size. Loops run over it and guard each smaller buffer by index.
		/// </summary>
		private const int MainSize = 14848;
		private const int MainBSize = 64000;
		private const int MainCSize = 61440;
		private const byte EmptyByte = 0xFF;

		//The firmware will be converted to these 4 image buffers
		public byte[] mainbuffer;
		public byte[] mainbufferB;
		public byte[] mainbufferC;
		public byte[] interbuffer;

		//The firmware file which is being loaded
		private StreamReader hexfile;

		//Which image the programmer is currently using (intermediate, first image, or second image)
		public int stage;

		//The current firmware file line used for showing the error if a decoding issue occurs
		private int lineNum;

		//The error string returned by programmers (set by processLine)
		public string errorText;

		//Needed variables
		public long mainBlocks;
		public long mainBBlocks;
		public long mainCBlocks;
		public long intBlocks;

		//What kind of firmware image (original or A+B, new)
		public string fileType;

		/// <summary>
		/// Constructor
		/// </summary>
		public U3Image()
		{
			interbuffer = new byte[InterSize];
			mainbuffer = new byte[MainSize];
			mainbufferB = new byte[MainBSize];
			mainbufferC = new byte[MainCSize];
			errorText = "";
			// Every buffer starts filled with 0xFF, so bytes the hex file never sets count as
			// empty in calcBlocksToWrite.
			for(int i = 0; i < MainBSize; i++) {
				if(i < MainSize) mainbuffer[i] = EmptyByte;
				if(i < InterSize) interbuffer[i] = EmptyByte;
				if(i < MainCSize) mainbufferC[i] = EmptyByte;
				mainbufferB[i] = EmptyByte;
			}
			hexfile = null;
			stage = 0;

			mainBlocks = 0;
			mainBBlocks = 0;
			intBlocks = 0;

			fileType = "";
		}

		

		/// <summary>
		/// Reads the given firmware file
		/// </summary>
		/// <param name="fname">Filename of the firmware file</param>
		/// <param name="fileType">The type of firmware file (intermediate, reboot, original)</param>
		/// <returns></returns>
		public int readHex(string fname, string fileType)
		{
			string line;
			int error;
			hexfile = new StreamReader(fname);
			lineNum = 0;
			this.stage = 0;
			this.fileType = fileType;

			while((line = hexfile.ReadLine()) != null) {
				lineNum++;
				// This marker line switches the target image instead of holding data, and it is
				// not checksummed. Type "a" always selects stage 1, type "b" stage 2, and other
				// types advance one stage per marker.
				if(line == ":4C61627461646B") {
					if(fileType == "a") stage = 1;
					else if(fileType == "b") stage = 2;
					else stage++; //0 = intermediate, 1 = main image 1, 2 = main image 2
					Console.WriteLine("---- Image creation: switch to stage " + stage);
					continue;
				}
				// A line too short or not hex to be read is a bad line too.
				try { error = processLine(line); }
				catch(Exception e) {
					Console.WriteLine("Exception in processLine, line # " + lineNum + ": " + e.ToString());
					error = 130;
				}
				// Only an end-of-file record (1) finishes successfully and computes block counts.
				// 4000 is returned as is. Any other error, or reaching the end without an end
				// record, gives 130.
				if(error == 1) {
					Console.WriteLine("Image creation: Finished b " );
					hexfile.Close();
					calcBlocksToWrite();
					return 0;
				} else if(error == 4000) {
					hexfile.Close();
					return error;
				} else if(error > 1) {
					break;
				}
			}
			
			hexfile.Close();
			return 130;
		}

		/// <summary>
		/// Decodes a hex file line converting it into a firmware image
		/// </summary>
		/// <param name="line"></param>
		/// <returns></returns>
		public int processLine(string line)
		{
			//Normal hex file lines should begin with :
			if(line[0] != ':') {
				char[] sep = {'='};
				string[] parts = line.Split(sep, 2);
				if(parts[0] == "Minimum required VelleTor version") {
					Console.WriteLine("test");
					if(isVersionGreater(parts[1])) {
						errorText = line;
						return 4000;
					}
					else return 0;
				}
				return 130;
			}
			// Intel HEX record layout: ':' then length (2 hex digits), address (4), type (2),
			// length*2 data digits and a 2-digit checksum.
			uint length = hexToInt(line.Substring(1,2));
			uint address = hexToInt(line.Substring(3,4));
			uint type = hexToInt(line.Substring(7,2));

			if(type == 1) {
				return 1;
			}
			uint read_sum = hexToInt(line.Substring(9+((int)length*2),2));
			uint calc_sum = 0;

			try {
				//Read in data
				for(int i = 0; i < length; i++) {
					// Stage 0 data go to mainbufferC for type "c", otherwise to interbuffer. An
					// address past the end of the buffer throws, which is reported as 130.
					if(stage == 0) {
						if(fileType == "c") {
							mainbufferC[address+i] = (byte)hexToInt(line.Substring(9+2*i,2));
							calc_sum += mainbufferC[address+i];
						} else {
							interbuffer[address+i] = (byte)hexToInt(line.Substring(9+2*i,2));
							calc_sum += interbuffer[address+i];
						}

					} if(stage == 1) {
						mainbuffer[address+i] = (byte)hexToInt(line.Substring(9+2*i,2));
						calc_sum += mainbuffer[address+i];

					} if(stage == 2) {
						mainbufferB[address+i] = (byte)hexToInt(line.Substring(9+2*i,2));
						calc_sum += mainbufferB[address+i];
					}
				}
			} catch(Exception e) {
				Console.WriteLine("Exception in processLine, line # " + lineNum + ": " + e.ToString());
				return 130;
			}

			//Calcuate checksum
			calc_sum += length;
			calc_sum += type;
			calc_sum += (address&0xFF);
			calc_sum += (address>>8);
			// The checksum is the two's complement of the low byte of the sum of all record bytes.
			// For length 2, address 0x0010, type 0 and data 01 02, the sum is 0x15, so the
			// expected checksum is 0x100 - 0x15 = 0xEB.
			calc_sum = ((0x100)-(calc_sum&0xFF))&0xFF;

			//If calculated sum does not match, return a checksum error to the frontend programmer
			if(calc_sum != read_sum) {
				Console.Out.WriteLine("Checksum Error");
				Console.Out.WriteLine("read: " + read_sum + " calculated: " + calc_sum + " line # " + lineNum);
				return 130;
			}

			return 0;
		}

		/// <summary>
		/// Converts a hex string to an integer
		/// </summary>
		/// <param name="hex">Hex string</param>
		/// <returns></returns>
		public uint hexToInt(string hex)
		{
			return Convert.ToUInt32(hex, 16);
		}

		/// <summary>
		/// Called by processLine to determine if a version is newer than the current version
		/// </summary>
		/// <param name="version">The firmware version, must already by converted to a string</param>
		/// <returns></returns>
		public bool isVersionGreater(string version)
		{
			try {
				// The version is parsed with the current culture. A value that cannot be parsed
				// returns false, so the requirement is ignored.
				if(Convert.ToDouble(version) > VelleTor.VELLETOR_VERSION) return true;
				return false;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// Calculations the number of blocks to write
		/// </summary>
		public void calcBlocksToWrite()
		{
			int BlockToCheck = 0,ByteToCheck = 0;
			bool bInterDataFromThisPage = false;
			bool bMainDataFromThisPage = false;
			bool bMainBDataFromThisPage = false;
			bool bMainCDataFromThisPage = false;

			mainBlocks = 0;
			mainBBlocks = 0;
			mainCBlocks = 0;
			intBlocks = 0;

			// This counts the 32-byte blocks in each buffer that hold any non-0xFF byte. For
			// example, MainBSize gives at most 64000 / 32 = 2000 blocks.
			for(int i = 0; i < MainBSize; i += 32) {
				BlockToCheck = 0;
				ByteToCheck = 0;
				for(; ByteToCheck < 32;ByteToCheck++) {
					BlockToCheck = i + ByteToCheck;
					if(mainbufferB[BlockToCheck] != EmptyByte) {
						bMainBDataFromThisPage = true;
					}
					if((BlockToCheck < MainSize) &&
						(mainbuffer[BlockToCheck] != EmptyByte)) {
						bMainDataFromThisPage = true;
					}
					if((BlockToCheck < InterSize) &&
						(interbuffer[BlockToCheck] != EmptyByte)) {
						bInterDataFromThisPage = true;
					}
					if((BlockToCheck < MainCSize) &&
						(mainbufferC[BlockToCheck] != EmptyByte)) {
						bMainCDataFromThisPage = true;
					}
				}

				if(bMainBDataFromThisPage)  {mainBBlocks++;}
				// After the inner loop, BlockToCheck is i + 31. Because every size is a multiple
				// of 32, this test admits exactly the blocks that lie inside the smaller buffer.
				if((BlockToCheck-1) < MainSize) { if(bMainDataFromThisPage)  {mainBlocks++;} }
				if((BlockToCheck-1) < InterSize) { if(bInterDataFromThisPage) {intBlocks++;} }
				if((BlockToCheck-1) < MainCSize) { if(bMainCDataFromThisPage) {mainCBlocks++;} }

				bMainCDataFromThisPage = false;
				bMainBDataFromThisPage = false;
				bInterDataFromThisPage = false;
				bMainDataFromThisPage = false;
			}
			Console.WriteLine("write block count:  main a = " + mainBlocks + " , main b = " + mainBBlocks + ", main c = " + mainCBlocks + ", intermediate c = " + intBlocks);
		}
	}
}
