using System;
using System.IO;

namespace VelleTor
{
	/// <summary>
	/// This class is a container image to hold the main program and the exception vectors.
	/// </summary>
	public class U6Image  
	{

        /// <summary>
        /// 0xF000 is 61440 bytes. The buffer is prefilled with EmptyByte so that unwritten
        /// addresses match erased flash, which calcBlocksToWrite relies on.
        /// </summary>
        private const int MainSize = 0xF000;	//60k of flash total
		private const byte EmptyByte = 0xFF;	//The default data byte in an erased flash

		//Main flash memory buffer.
		public byte[] mainbuffer;		//Holds all the main section data
		private System.IO.StreamReader hexfile;

		public int stage;

		private int lineNum;
		public string errorText;
		public long mainBlocks;
		public string fileType;


		public U6Image() 
		{ 
			//Initialize size of all to 0 and empty data
			mainbuffer = new byte[MainSize];
			errorText = "";

			for (int x = 0; x < MainSize; x++)
				mainbuffer[x] = EmptyByte;

			hexfile = null;
			stage = 0;
			mainBlocks = 0;
			fileType = "";
		}


		/// <summary>
		/// Reads a hex file and stores the data in the U6Image object
		/// </summary>
		/// <param name="fname"> The hex filename</param>
		/// <returns>0 for success</returns>
		public int readHex(string fname, string fileType)
		{
			string line;
			int ack;
			
			// mainbuffer is not cleared here, so reading a second file merges its data over the
			// first.
			hexfile = new System.IO.StreamReader(fname);
			lineNum = 0;
			stage = 0;
			this.fileType = fileType;

			// The result is 0 only once an EOF record is seen, and 4000 when a minimum-version
			// line is too new. Every other case, including running out of lines, returns 130.
			while ((line = hexfile.ReadLine()) != null)
			{

				lineNum++;
				// A line too short or not hex to be read is a bad line too.
				try { ack = processLine( line ); }
				catch (Exception e)
				{
					Console.WriteLine("Exception in processLine, line # " + lineNum + ": " + e.ToString());
					ack = 130;
				}
				if (ack == 1)
				{
					Console.WriteLine("Image creation: Finished");
					hexfile.Close();
					calcBlocksToWrite();
					return 0;
				}
				else if (ack == 4000)
				{
					hexfile.Close();
					return ack;
				}
				else if (ack > 1) 
					break;

			}
			
			hexfile.Close();
			return 130;
		}
		
		/// <summary>
		/// Translate a hex line into data for U6Image
		/// </summary>
		/// <param name="line"></param>
		/// <returns>0, success \n
		///			 1, end of file\n
		///			 otherwise an error code</returns>
		public int processLine(string line)
		{
			// Every line must be non-empty. Non-record lines must be "key=value", and only the
			// minimum-version key is accepted.
			if (line[0] != ':')
			{
				char[] equalsChar = { '=' };
				string [] splitLine = line.Split(equalsChar, 2);

				if (splitLine[0] == "Minimum required VelleTor version")
				{					
					Console.WriteLine("test");
					if ( isVersionGreater(splitLine[1]) )
					{
						errorText = line;
						return 4000;
					}

					return 0;
				}

				return 130;
			}

			//skip the colon
			uint dataLengthFormatted, dataAddress, lineType, checksum;
			// The record layout is ":LLAAAATT", then LL data bytes, then a checksum byte.
			dataLengthFormatted = hexToInt(line.Substring(1, 2));
			dataAddress = hexToInt(line.Substring(3, 4));
			lineType = hexToInt(line.Substring(7, 2));
			
			// The EOF record returns before its checksum is checked.
			if (lineType == 1)
			{
				return 1; //EOF
			}
			checksum = hexToInt(line.Substring(9 + (int)(dataLengthFormatted * 2), 2));
            uint calculated = 0;

            try
            {
                //putting a try block around this stuff in case the subtraction is bad for some reason
                //so we don't get a buffer overrun
                for (int i = 0; i < dataLengthFormatted; i++)
                {
                    // Bytes are stored before the checksum is verified, so a failing line still
                    // leaves data in the buffer. An address past MainSize throws and yields 130.
                    mainbuffer[dataAddress + i] = (byte)hexToInt(line.Substring(9 + 2 * i, 2));
                    calculated += mainbuffer[dataAddress + i];
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in processLine, line # " + lineNum +": "+ e.ToString());
                return 130;
            }


			
			calculated +=  (dataLengthFormatted + lineType) + ((dataAddress & 0xFF) + ((dataAddress >> 8) & 0xFF)) ;
					
			// The checksum is the two's complement of the low byte of the sum. For example, length
			// 02, address 0010, type 00 and data 01 02 sum to 0x15, giving 0xEB.
			calculated = (((0x100 - (calculated & 0xFF)) & 0xFF));
			if (calculated != checksum)
			{
				Console.WriteLine("Checksum Error");
				Console.WriteLine("read: " + checksum + " calculated: " + calculated + " line # " + lineNum);
				return 130;
			}
			return 0;
		}
		
		/// <summary>
		/// Convert hex to uint
		/// </summary>
		/// <param name="hex">hex value string</param>
		/// <returns>uint result</returns>
		public uint hexToInt(string hex)
		{
			return Convert.ToUInt32(hex, 16);
		}

		public bool isVersionGreater(string version)
		{
			try
			{
				// The version is written with a dot, whatever the current culture. An unparsable
				// version counts as not greater, so loading continues.
				double minVersion = Convert.ToDouble(version, System.Globalization.CultureInfo.InvariantCulture);

				if (minVersion > VelleTor.VELLETOR_VERSION)
				{
					return true;
				}

				return false;
			}
			catch
			{
				return false;
			}
		}

		public void calcBlocksToWrite()
		{
			int loc = 0;
			int c = 0;
			bool found = false;
			mainBlocks = 0;

			// This counts 32-byte blocks containing any non-erased byte, at most 0xF000/32 = 1920.
			// Blocks whose data is all 0xFF count as empty.
			for (int pos = 0; pos < MainSize; pos += 32)
			{
				loc = 0;
				for (c = 0; c < 32; c++)
				{
					loc = pos + c;
					if (mainbuffer[loc] != EmptyByte)
						found = true;

				}
				if (found == true)
					mainBlocks += 1;

				found = false;
			}
			Console.WriteLine("write block count:  main a = " + mainBlocks);
		}
	}
}
