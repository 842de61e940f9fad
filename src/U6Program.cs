using System;
using System.IO;
namespace VelleTor
{
/// <summary>
/// Drives a U6 firmware update: parse the image, switch the main processor to the intermediate
/// bootloader, erase and write pages 16 to 119, switch back to normal mode and reset. program()
/// returns 100 on success, and other codes for each failure point.
/// </summary>
internal class U6Program : DeviceProgram
	{
		U6Image image;
        /// <summary>
        /// U6 image firmware file version
        /// </summary>
		public double fileVer;
        /// <summary>
        /// U6 image type, either "hex" or "bin"
        /// </summary>
        public string fileType;
        /// <summary>
        /// current number of blocks written to the U6
        /// </summary>
		double curBlocksW;
        /// <summary>
        /// total number of blocks needing to be written to program the U6
        /// </summary>
        double totalBlocksW;
        /// <summary>
        /// the programming stage reached, used to report where programming was terminated
        /// </summary>
		public int stageError;
        /// <summary>
        /// The firmware version that the U6 will be programmed with
        /// </summary>
		public double fwVer;
        /// <summary>
        /// toggles whether we should program the main processor of the U6.
        /// </summary>
		public bool progMain;
        /// <summary>
        /// the U6 class object that handles the low level communication to the U6
        /// </summary>
		public U6 u6;
        /// <summary>
        /// toggles whether to reopen an existing U6, or open it for the first time
        /// </summary>
		public bool reconnect;

        /// <summary>
        /// default constructor, set localID to 0
        /// </summary>
		public U6Program()
		{
			this.localID = 0;
			this.errorMsg = "";
			this.fileVer = 0;
			this.curBlocksW = 0;
			this.totalBlocksW = 0;
			this.stageError = 0;
			this.fwVer = 0;
			this.progMain = false;
			this.fileType = "";
			this.u6 = new U6();
			this.reconnect = false;
			this.isProgramming = false;
		}

        /// <summary>
        /// an alternate constructor used to open a U6 with a specified local ID
        /// </summary>
        /// <param name="localID">the intended local ID of the U6 to open</param>
		public U6Program(int localID)
		{
			// Unlike the default constructor, this one leaves errorMsg and totalBlocksW at
			// whatever the base class or field defaults give.
			this.localID = localID;
			this.curBlocksW = 0;
			this.fileVer = 0;
			this.stageError = 0;
			this.fwVer = 0;
			this.progMain = false;
			this.fileType = "";
			this.u6 = new U6();
			this.reconnect = false;
			this.isProgramming = false;
		}

        /// <summary>
        /// Sets the fileVersion and fileType
        /// </summary>
		public void setFileVersion(double fileVersion, string fileType)
		{
			fileVer = fileVersion;
			this.fileType = fileType;
		}

        /// <summary>
        /// Sets the firmware verison 
        /// </summary>
		public void setFirmwareVersion(double fwVer)
		{
			this.fwVer = fwVer;
		}

        /// <summary>
        /// connects to the U6 and does NOT initially fall on that device (if multiple devices are connected)
        /// </summary>
		public override int connect()
		{
			return connect(false);
		}

        /// <summary>
        /// connects to the U6. If firstFound is true, it will connect the first U6 it comes across
        /// </summary>
        /// <param name="firstFound">whether this should connect to the first U6 found</param>
        public int connect(bool firstFound)
		{
			// Makes up to four open attempts with no delay between them. After the fourth failure
			// it returns 3, and errorMsg holds the last exception message.
			int returnCode = 0;
			int counter = 0;
			bool success = false;
			bool usbOpen = false;
			do
			{
				counter++;
				success = false;
				try
				{
					// Once any open has succeeded, reconnect is true, so later calls reopen the
					// same device. The exceptions are firstFound or a localID of -1.
					if (reconnect == true && localID != LJUD_Constants.MUST_ENUM && firstFound == false)
					{
                        Console.Out.WriteLine("U6Program: reopen");
						if (u6.reopen(ref usbOpen) == false)
						{
							if (usbOpen)
								throw new Exception("Could not reopen device. Device is already opened via USB in another program or process.");
							else
								throw new Exception("Could not reopen device." + (isProgramming ? " " + firstFoundRetryMsg : ""));
						}
						errorMsg = "";
							
					}
					else
					{
						u6.close();

                        Console.Out.WriteLine("Open - FF=" + firstFound);
						// A localID of -1 means the first device found. A localID outside 0..255
						// leaves success false and always ends in the "Could not open or find
						// device" exception.
						if (localID == LJUD_Constants.MUST_ENUM || firstFound == true)
						{
							success = u6.open(0,true, ref usbOpen);
						}
						else if (localID >= 0 && localID <= 255)
						{
							success = u6.open((uint)localID, false, ref usbOpen);
						}
						if (success == false)
						{
							string another = "";
							if (usbOpen)
							{
								if (localID == LJUD_Constants.MUST_ENUM || firstFound == true)
								{
									another = " Device is already opened via USB in another program or process.";
								}
								else
								{
									another = " Detected a device that is already opened via USB in another program or process.";
								}
							}
							throw new Exception("Could not open or find device." + another);							
						}
					}
					errorMsg = "";

					// Later connect() calls, such as those after each mode switch in program(),
					// take the reopen path.
					reconnect = true;
					returnCode = 0;
					break;
				}
				catch (System.Exception e)
				{
					Console.Out.WriteLine("U6Program connect() open error, try # " + counter + ", error: " + e.ToString());

					errorMsg = e.Message + "\r\n";
					if (counter >= 4)
					{
						returnCode = 3;
						break;
					}
				}
			}while(true);
			return returnCode;
		}

        /// <summary>
        /// closes the U6
        /// </summary>
		public override void close()
		{
			u6.close();
		}

        /// <summary>
        /// programs the given file
        /// </summary>
        /// <param name="fileInfo">contains the file to either a hex or bin file containing the intended firmware</param>
        /// <param name="sender">the VelleTor obect that will be updated with status messages</param>
		public override int program(FileInfo fileInfo, Object sender)
		{
			int returnCode = 0;
			this.sender = sender;
			// stageError tracks progress: 1000 while the image is being parsed, then 0, 2, 3 and 4
			// as the stages go by. getErrorForMessageBox maps these values to text.
			stageError = 1000;

			Console.WriteLine("programU6");

			//create configuration image from the specified hex file, then write to the USB processor flash.
			try
			{
				// 4000 means the image needs a newer VelleTor, and its text is shown as the
				// status. Other nonzero codes are returned as they are, and an exception here
				// returns 130.
				returnCode  = createImage(fileInfo.FullName);
				if (returnCode != 0)
				{					
					Console.WriteLine("here2 - " + returnCode);
                    //If there is an image file version error, U6_WRONG_VERSION_ERROR or 4000, set initial status message to error in image.
					if (returnCode == 4000)
					{
						((VelleTor)sender).setStatus(image.errorText);
					}
					return returnCode;
				}
			}
			catch (System.Exception e)
			{
                Console.Out.WriteLine(e.ToString());
				return 130;
			}

			// While this is set, a failed reopen adds firstFoundRetryMsg to the error.
			isProgramming = true;

			try
			{
				curBlocksW = 0;
				// Denominator for the progress percentage. curBlocksW counts only blocks actually
				// written.
				totalBlocksW = image.mainBlocks;
				stageError = 0;
				
				// Already in the bootloader, so the switch is skipped.
				if (u6.inIntermediate == false)
				{
					Console.Out.WriteLine("Switching to Intermediate");
					((VelleTor)sender).setStatus("Switching modes ...");
					switchToIntermediate();
					Console.Out.WriteLine("Done switching - Cur Block " + curBlocksW);
				}

				stageError = 2;
				// The handle is reopened after each mode switch, before any further command is
				// sent.
				if ((returnCode = connect()) != 0)
				{
					return returnCode;
				}

				Console.Out.WriteLine("Programing");
				programPhase1();		


				Console.Out.WriteLine("Switching to Normal");
				((VelleTor)sender).setStatus("Switching modes ...");
				stageError = 3;
				switchToNormal();
                Console.Out.WriteLine("Reset  Cur Block " + curBlocksW);
			

				if ((returnCode = connect()) != 0)
				{
					return returnCode;
				}

				stageError = 4;
				hardReset();
				Console.Out.WriteLine("Done");
			}
			catch (System.Exception e)
			{
                Console.Out.WriteLine(e.ToString());
				errorMsg = e.Message + "\r\n";
				// Any exception from a device command ends programming with 112. errorMsg is
				// replaced by that exception's message.
				return 112;
			}
			
			isProgramming = false;
			// Success is 100, not 0.
			return ErrorCode.RESET;
		}
        /// <summary>
        /// creates a U6Image object using the provided file name
        /// </summary>
		public int createImage(string fName)
		{
			int retVal = 0;
            Console.WriteLine("creating new image");
			image = new U6Image();
            Console.WriteLine("parsing data from file");
			retVal = image.readHex(fName, fileType);
			// A nonzero image stage overrides readHex's own return value with 132.
			if (image.stage != 0)
			{
				return 132;
			}
            Console.WriteLine("image created with error: " + retVal);
			return retVal;
		}

        /// <summary>
        /// Programs the main blocks of the flash image into the main processor's flash
        /// </summary>
		public void programPhase1()
		{
			// pageStop is exclusive, so pages 16 through 119 are erased and written.
			eraseWritePages(16, 120);
		}

        /// <summary>
        /// erase and write pages from pageStart through pageStop
        /// </summary>
        /// <param name="pageStart">starting page to erase and write</param>
        /// <param name="pageStop">ending page to erase and write</param>
		public void eraseWritePages(uint pageStart, uint pageStop)
		{
			bool blankBlock = true;
            
			bool blankPage = true; 
			byte[] data = new byte[32];

			Console.Out.WriteLine("Erasing pages");
			// Every page in the range is erased before any page is written. Page 1 is skipped in
			// both loops.
			for (uint i = pageStart; i < pageStop; i++)
			{
                if (i != 1)  // Do Not erase page 1
                {
                    Console.WriteLine("Erasing page " + i);
                    erasePage(i);
                    Console.WriteLine("Erased page " + i);
                }
			}
			Console.Out.WriteLine("Writing pages");
			for (uint i = pageStart; i < pageStop; i++)
			{				
                blankPage = true;
				if (i != 1)   // Do Not write page 1
				{
					// A page is 512 bytes sent as 16 blocks of 32. For example, page 16, block 2,
					// byte 5 reads mainbuffer[16*512 + 2*32 + 5] = mainbuffer[8261]. mainbuffer
					// must therefore hold at least pageStop*512 bytes.
					for (uint j = 0; j < 16; j++)
					{
						blankBlock = true;
						for(uint z = 0; z < 32; z++)
						{
							uint dataPointer = i*512 + j*32 + z;
							data[z] = image.mainbuffer[dataPointer];
							if (data[z] != 0xff)
							{
								blankBlock = false;
								blankPage = false;
							}
						}
						// A block whose 32 bytes are all 0xFF is never sent, so it stays as left
						// by the erase and is not counted toward progress.
						if (blankBlock == false)
						{
							writeBlock(i, j, data);
							curBlocksW++;
						}
							
					}
                    if (blankPage)
                        Console.WriteLine("Did not write page " + i);
                    else
                        Console.WriteLine("Wrote page " + i);
					((VelleTor)sender).setStatus((Convert.ToInt32((((curBlocksW)/totalBlocksW)*100))),3);
				}
			}
		}

        /// <summary>
        /// sends the command to the main processor to stop normal operation and switch to the 
        /// intermediate bootloader. 
        /// </summary>
		public void switchToIntermediate()
		{
			byte[] writebuffer = new byte[8];
			byte[] readbuffer = new byte[8];

			writebuffer[0] = 0x1c;
			writebuffer[1] = 0xf8;
			writebuffer[2] = 0x01;
			writebuffer[3] = 0x22;
			writebuffer[4] = 0xff;
			writebuffer[5] = 0x00;
			writebuffer[6] = 0xcc;
			writebuffer[7] = 0x33;

			u6.write(writebuffer, 8);
			u6.read(readbuffer, 8);

			// Bytes 4 to 7 of the reply must echo the command, or the switch counts as failed.
			if (readbuffer[4] != 0xff || readbuffer[5] != 0x00)
				throw new Exception("SwitchToIntermediate: returned bytes checksum error");

			if (readbuffer[6] != 0xcc || readbuffer[7] != 0x33)
				throw new Exception("SwitchToIntermediate: returned bytes 6 or 7 are incorrect");

			// Waits before program() reopens the device.
			System.Threading.Thread.Sleep(5000);			

		}

        /// <summary>
        /// sends the command to the intermediate bootloader to stop operation and switch to
        /// the normal processor operation. 
        /// </summary>
		public void switchToNormal()
		{
			byte[] writebuffer = new byte[8];
			byte[] readbuffer = new byte[8];

			writebuffer[0] = 0x1c;
			writebuffer[1] = 0xf8;
			writebuffer[2] = 0x01;
			writebuffer[3] = 0x22;
			writebuffer[4] = 0xff;
			writebuffer[5] = 0x00;
			writebuffer[6] = 0xbb;
			writebuffer[7] = 0x44;
			
			u6.write(writebuffer, 8);
			u6.read(readbuffer, 8);

			if (readbuffer[4] != 0xff || readbuffer[5] != 0x00)
				throw new Exception("SwitchToNormal: returned bytes checksum error");

			if (readbuffer[6] != 0xbb || readbuffer[7] != 0x44)
				throw new Exception("SwitchToNormal: returned bytes 6 or 7 are incorrect");

			// Waits before program() reopens the device for the reset.
			System.Threading.Thread.Sleep(4500);			
		}

		void erasePage(uint pagenum)
		{
			byte[] writebuffer = new byte[8];
			byte[] readbuffer = new byte[8];
			// Each page's erase command is sent twice, and both replies are checked.
			for (int i = 0; i < 2; i++)
			{
				writebuffer[0] = 0x0;
				writebuffer[1] = 0xF8;
				writebuffer[2] = 0x01;
				writebuffer[3] = 0x20;
				writebuffer[4] = 0x00;
				writebuffer[5] = 0x00;
				// The page number is truncated to one byte. Pages up to 119 fit.
				writebuffer[6] = (byte) pagenum;
				writebuffer[7] = 0x00;

				// The checksum must be filled in after all other command bytes are set.
				u6.extendedChecksum(ref writebuffer);

				u6.write(writebuffer, 8);
				u6.read(readbuffer, 8);

				// The reply must echo command bytes 1 to 3, and byte 6 is the device's error code,
				// where 0 means no error.
				if (readbuffer[1] != 0xF8 || readbuffer[2] != 0x01 || readbuffer[3] != 0x20)
				{
					errorMsg = "ErasePage " + pagenum + ": returned incorrect command bytes";
					throw new Exception("ErasePage: returned wrong command bytes (" + readbuffer[0] + ", " + readbuffer[1] + ", " + readbuffer[2] + ", " + readbuffer[3] + ", " + readbuffer[4] + ", " + readbuffer[5] + ", " + readbuffer[6] + ", " + readbuffer[7] + ")");					
				}
				if (readbuffer[6] != 0)
				{
					errorMsg = "ErasePage " + pagenum + ": returned error # " + readbuffer[6];
					throw new Exception("ErasePage: returned error # " + readbuffer[6]);
				}
			}

		}

		void writeBlock(uint pagenum, uint blocknum, byte[] data)
		{
			// The packet is an 8-byte header followed by 32 data bytes. Byte 2 of the reply is
			// expected to be 0x01, not the 0x11 that was sent.
			byte[] writebuffer = new byte[40];
			byte[] readbuffer = new byte[8];
			writebuffer[0] = 0x0;
			writebuffer[1] = 0xF8;
			writebuffer[2] = 0x11;
			writebuffer[3] = 0x21;
			writebuffer[4] = 0x00;
			writebuffer[5] = 0x00;
			writebuffer[6] = (byte)pagenum;
			writebuffer[7] = (byte)blocknum;

			for(int i = 0; i < 32; i++)
			{
				writebuffer[8 + i] = data[i];
			}
			// The checksum is computed after the data is copied in, so it covers the data.
			u6.extendedChecksum(ref writebuffer);
			u6.write(writebuffer, 40);
			u6.read(readbuffer, 8);
			if (readbuffer[1] != 0xF8 || readbuffer[2] != 0x01 || readbuffer[3] != 0x21)
			{
				errorMsg = "WriteBlock " + pagenum + ","+blocknum+": returned incorrect command bytes";
				throw new Exception("WriteBlock: returned wrong command bytes (" + readbuffer[1] + ", " + readbuffer[2] + ", " + readbuffer[3] + ")");
			}
			if (readbuffer[6] != 0)
			{
				errorMsg = "WriteBlock " + pagenum + ","+blocknum+": returned error # " +readbuffer[6];
				throw new Exception("WriteBlock: returned error # " + readbuffer[6]);
			}
		}

		void hardReset()
		{
			byte[] writebuffer = new byte[4];
			byte[] readbuffer = new byte[4];
			writebuffer[0] = 0x9B;
			writebuffer[1] = 0x99;
			writebuffer[2] = 0x02;
			writebuffer[3] = 0x00;

			u6.write(writebuffer, 4);
			// The reply is read but not checked.
			u6.read(readbuffer, 4);
		}

		public static string getErrorForMessageBox(int errorLocation)
		{
			// Both 0 (not started, or stopped while switching to the bootloader) and 1000 (failed
			// during parsing) give an empty string.
			switch (errorLocation)
			{
				case 1:
				case 2:
				case 3:
					return "FAILURE";
				case 4:
					return "Flash completed, but communication could not be re-established after resetting the U6. Please disconnect any jumpers to SPC, power cycle the U6 and select “Get Version Numbers.” If version information is displayed the U6 is ready for use. If “Get Version Numbers” fails please consult Section 1.2 of the U6 Datasheet revision 1.00 or later.";
				default:
					return "";
			}
		}
	}
}
