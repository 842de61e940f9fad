using System;
using System.IO;
using System.Threading;
using LabJack.LabJackUD;

namespace VelleTor
{
	/// <summary>
	/// A class for programming a UE9 via the bootloader
	/// </summary>
	public class UE9ControlProgram : DeviceProgram
	{
		public string IPAddr;
		public int port;
		public BinaryWriter dos;
		public BinaryReader ios;

		public FileInfo sendFile;

		public int preference;  //0 is USB, 1 is ethernet
		private UE9ControlFileData controlFileData;

		//Check version numbers before programming
		public double bootloaderVersion;
		public double controlVersion;

		public UE9 ue9;

		public bool reconnect;

		/// <summary>
		/// Constructor for only reading the version number of the device via USB, this function cannot be used
		/// for anything else
		/// </summary>
		public UE9ControlProgram()
		{
			errorMsg = "";
			ue9 = new UE9();
			reconnect = false;
			port = 0;
			isProgramming = false;
		}

		/// <summary>
		/// Constructor for the NS configure program
		/// </summary>
		/// <param name="IPAddr">The UE9's IP Address</param>
		/// <param name="port">The UE9's Port Number</param>
		/// <param name="localID">The UE9's LocalID</param>
		/// <param name="preference">The connection to use, ethernet or USB</param>
		/// <param name="sendFile">The firmware file to write to the UE9</param>
		public UE9ControlProgram(string IPAddr, int port,int localID, int preference, FileInfo sendFile) 
		{
			this.localID = localID;
			this.preference = preference;
			this.IPAddr = IPAddr;
			this.bootloaderVersion = 0;
			ue9 = new UE9();
			reconnect = false;
			this.port = port;
			isProgramming = false;
		}

		/// <summary>
		/// Closes the connection to the UE9
		/// </summary>
		public override void close()
		{
			ue9.close();
		}

		/// <summary>
		/// Connects to the UE9 using the given connection type (UE9s with multiple connection cannot use ethernet and usb simultaneously) and reboots the UE9
		/// </summary>
		/// <returns></returns>
		public override int connect() 
		{ 
			// Up to four attempts are made. Each failure overwrites errorMsg with that attempt's
			// message, and the fourth failure returns 3.
			int tries = 0, maxtries = 4;
			bool openError = false;
			while(tries++ < maxtries) {
				try{
					//Setup the new device connection
					if(reconnect && (preference == LJUD_Constants.CT_USB && localID >= 0 || preference == LJUD_Constants.CT_ETHERNET)) {
						Console.Out.WriteLine("UE9Program: reopen");
						if(ue9.reopen(ref openError) == false)
						{
                            if (openError) throw new Exception("Could not reopen device. Device is already opened via USB in another program or process.");
							else if (preference == LJUD_Constants.CT_USB) {
								// The retry hint is added only while isProgramming is true, which
								// is the control erase/write phase of program().
								string retryMsg = isProgramming ? " " + firstFoundRetryMsg : "";
								throw new Exception("Could not reopen device." + retryMsg);
							}
							else throw new Exception("Could not reopen device.");
						} else errorMsg = "";
					} else {
						ue9.close();
						if(preference == LJUD_Constants.CT_USB) {
							// A localID of -1 opens the first USB device found. IDs 0-255 open
							// that specific device. Any other value throws with no message and
							// counts as a failed attempt.
							if(localID == LJUD_Constants.MUST_ENUM) {
								//First thing to try, open via USB with localID = 0 or no localID
								if(!ue9.open(0, true, ref openError))
								{
                                    if (openError) throw new Exception("Could not open device. Device is already opened via USB in another program or process.");
                                    else throw new Exception("Could not open device.");
								} else errorMsg = "";
							} else if((localID >= 0) && (localID <= 255)) {
								if(!ue9.open((uint)localID, false, ref openError))
								{
                                    if (openError) throw new Exception("Could not open device. Detected a device is possible already opened via USB in another program or process.");
                                    else throw new Exception("Could not open device.");
								} else errorMsg = "";
							} else throw new Exception();
						} else if(preference == LJUD_Constants.CT_ETHERNET) {
							if(!ue9.open(IPAddr, port))
							{
                                throw new Exception("Could not open device.");
							} else errorMsg = "";
						} else throw new Exception();
					}

					openUD(LJUD.DEVICE.UE9, preference == LJUD_Constants.CT_ETHERNET, preference == LJUD_Constants.CT_ETHERNET ? IPAddr : ue9.serialNumber.ToString());
					bootloaderVersion = ue9.blVersion;
					controlVersion = ue9.controlFWVersion;
					// A reported version of 0 becomes 99999, so it is never older than a file's
					// bootloader version. That also keeps it from matching 1.99, so program()
					// skips the bootloader step for such a device.
					if(bootloaderVersion == 0) bootloaderVersion = 99999;
					if(controlVersion == 0) controlVersion = 99999;

					//Everything is okay so break out of the loop
					errorMsg = "";
					return 0;
				} catch(Exception e){
					Console.Out.WriteLine("ControlProgram connect() open error, try # " + tries + ", error: " + e.ToString());
					errorMsg = e.Message + "\r\n";
					if (tries >= maxtries)
					{
						return 3;
					}
				}
			}

			return 0; 
		}

		/// <summary>
		/// Sends LJTDIOReset
		/// </summary>
		/// <returns></returns>
		private int hardReset()
		{
			// The reply is read but never checked, and this method always returns 0.
			byte[] sendBuff = new byte[4];
			byte[] rcvBuff = new byte[4];

			sendBuff[0] = 155;
			sendBuff[1] = 153;
			sendBuff[2] = 1;
			sendBuff[3] = 0;

			ue9.write(sendBuff, 4);
			ue9.read(rcvBuff, 4);

			return 0;
		}

		/// <summary>
		/// Calls SwitchToFlash()
		/// </summary>
		/// <returns></returns>
		public int enterFlash()
		{
			return switchToFlash();
		}

		/// <summary>
		/// Sends SwitchToFlash() command to the UE9
		/// </summary>
		/// <returns></returns>
		public int switchToFlash()
		{
			// Bytes 0, 4 and 5 stay zero until extendedChecksum fills them. sendRcvBuff checks the
			// same positions in the reply, so the checksum must be computed after every other byte
			// is set.
			byte[] sendBuff = new byte[8];
			byte[] rcvBuff = new byte[8];

			Console.Out.WriteLine("Switching to flash");
			
			sendBuff[1] = 248;
			sendBuff[2] = 1;
			sendBuff[3] = 34;

			sendBuff[6] = 204;
			sendBuff[7] = 51;

            ue9.extendedChecksum(ref sendBuff);
			int error = sendRcvBuff(sendBuff, ref rcvBuff);

			return error;
		}

		/// <summary>
		/// Sends ExitFlash() to the UE9
		/// </summary>
		/// <returns></returns>
		public int exitFlash()
		{
			byte[] sendBuff = new byte[8];
   			byte[] rcvBuff = new byte[8];

			Console.Out.WriteLine("Exiting Flash");

			sendBuff[1] = 248;
			sendBuff[2] = 1;
			sendBuff[3] = 34;

			// This command differs from switchToFlash only in bytes 6 and 7.
			sendBuff[6] = 187;
			sendBuff[7] = 68;

			ue9.extendedChecksum(ref sendBuff);
			int error = sendRcvBuff(sendBuff, ref rcvBuff);

			return error;
		}

		/// <summary>
		/// Writes a block in the UE9 control. After exiting, the device should be reset (power cycled)
		/// to run the updated firmware
		/// </summary>
		/// <param name="page">The page number of the block</param>
		/// <param name="block">The block number (within the selected page) of the block</param>
		/// <param name="writeBuff">The block data</param>
		/// <returns></returns>
		public int writeBlock(byte page, byte block, byte[] writeBuff)
		{
			// The buffer is an 8-byte header plus one 128-byte block. A writeBuff of any other
			// length returns 10 without sending anything.
			byte[] sendBuff = new byte[8 + 128];	
			byte[] rcvBuff = new byte[8];

			if(writeBuff.Length != 128) return 10;

			Console.Out.WriteLine("Writing Page:" + page + " Block:" + block);

			sendBuff[1] = 248;
			sendBuff[2] = 65;
			sendBuff[3] = 33;
			sendBuff[6] = page;
			sendBuff[7] = block;
			for(int i = 0; i < 128; i++) sendBuff[8 + i] = writeBuff[i];

			ue9.extendedChecksum(ref sendBuff);
			int error = sendRcvBuff(sendBuff, ref rcvBuff);

			// A nonzero device code in reply byte 6 takes priority and returns 111. A transport
			// error only sets errorMsg and is returned unchanged.
			if(rcvBuff[6] != 0) {
				Console.WriteLine("write block error: " + rcvBuff[6]);
				errorMsg = "Error writing block (" + page + ", " + block + "), errorcode = " + rcvBuff[6];
				return 111;
			} else if(error != 0) {
				errorMsg = "Error writing block (" + page + ", " + block + ")";
			}

			return error;
		}

		/// <summary>
		/// Erases the given firmware page
		/// </summary>
		/// <param name="page">The page to erase</param>
		/// <returns></returns>
		public int erasePage(byte page)
		{
			byte[] sendBuff = new byte[8];	
			byte[] rcvBuff = new byte[8];

			Console.Out.WriteLine("Erasing Page:" + page);
			sendBuff[1] = 248;
			sendBuff[2] = 1;
			sendBuff[3] = 32;
			sendBuff[6] = page;
			sendBuff[7] = 0;

			ue9.extendedChecksum(ref sendBuff);
			int error = sendRcvBuff(sendBuff, ref rcvBuff);

			if(rcvBuff[6] != 0) {
				Console.WriteLine("Erasing page " + page + " error: " + rcvBuff[6]);
				Console.Write("com ");
				for(int i = 0; i < 8; i++) Console.Write(sendBuff[i] + " ");
				Console.Write("\nresp ");
				for(int i = 0; i < 8; i++) Console.Write(rcvBuff[i] + " ");
				Console.Write("\n");
				errorMsg = "Error erasing page " + page + ", errorcode = " + rcvBuff[6];
				return 111;
			} else if(error != 0) {
				errorMsg = "Error erasing page " + page;
			}

			return error;
		}

		/// <summary>
		/// Writes a block in the bootloader 
		/// </summary>
		/// <param name="page">The page to write</param>
		/// <param name="block">The block within the page</param>
		/// <param name="writeBuff">The block's data</param>
		/// <returns></returns>
		public int writeBlockBL(byte page, byte block, byte[] writeBuff)
		{
			// Two identifier bytes sit at 8-9, so the block data start at byte 10, giving 138
			// bytes in all.
			byte[] sendBuff = new byte[8 + 128 + 2];	
			byte[] rcvBuff = new byte[8];

			if(writeBuff.Length != 128) return 10;

			Console.Out.WriteLine("Writing Page:" + page + " Block:" + block);

			sendBuff[1] = 248;
			sendBuff[2] = 66;
			sendBuff[3] = 37;
			sendBuff[6] = page;
			sendBuff[7] = block;

			sendBuff[8] = 76; sendBuff[9] = 108; //Identifier
			for(int i = 0; i < 128; i++) sendBuff[10 + i] = writeBuff[i];

			ue9.extendedChecksum(ref sendBuff);
			int error = sendRcvBuff(sendBuff, ref rcvBuff);

			if(rcvBuff[6] != 0) {
				Console.WriteLine("write block error: " + rcvBuff[6]);
				errorMsg = "Error writing bootloader block (" + page + ", " + block + "), errorcode = " + rcvBuff[6];
				return 111;
			} else if(error != 0) {
				errorMsg = "Error writing bootloader block (" + page + ", " + block + ")";
			}

			return error;
		}

		/// <summary>
		/// Erases a page in the bootloader
		/// </summary>
		/// <param name="page">The page to erase</param>
		/// <returns>The error code</returns>
		public int erasePageBL(byte page)
		{
			// Like erasePage, but the two identifier bytes make the command 10 bytes long; the
			// reply is still 8 bytes.
			byte[] sendBuff = new byte[10];
			byte[] rcvBuff = new byte[8];

			Console.Out.WriteLine("Erasing Bootloader Page:" + page);
			sendBuff[1] = 248;
			sendBuff[2] = 2;
			sendBuff[3] = 36;
			sendBuff[6] = page;
			sendBuff[7] = 0;
			sendBuff[8] = 76; sendBuff[9] = 108; //Identifier

			ue9.extendedChecksum(ref sendBuff);
			int error = sendRcvBuff(sendBuff, ref rcvBuff);

			if(rcvBuff[6] != 0) {
				Console.WriteLine("Erasing page " + page + " error: " + rcvBuff[6]);
				Console.Write("com ");
				for(int i = 0; i < 10; i++) Console.Write(sendBuff[i] + " ");
				Console.Write("\nresp ");
				for(int i = 0; i < 8; i++) Console.Write(rcvBuff[i] + " ");
				Console.Write("\n");
				errorMsg = "Error erasing bootloader page " + page + ", errorcode = " + rcvBuff[6];
				return 111;
			} else if(error != 0) {
				errorMsg = "Error erasing bootloader page " + page;
			}

			return error;
		}

		/// <summary>
		/// Does error checking and send/recieve of the data buffers
		/// </summary>
		/// <param name="sendBuff">The send data buffer</param>
		/// <param name="rcvBuff">The recieve data buffer</param>
		/// <returns></returns>
		private int sendRcvBuff(byte[] sendBuff, ref byte[] rcvBuff)
		{
			// Returns 11 if the write or read moves no bytes, 12 for a bad header or a device
			// error, 17 for a checksum mismatch, and 0 otherwise.
			byte checksum8 = 0;
			byte[] ExChksum = new byte[2];
			uint bytesTransferred;

			//Write the data
			if((bytesTransferred = ue9.write(sendBuff, (uint)sendBuff.Length)) == 0)
			{
				return 11;
			}

			//Read the data
			if((bytesTransferred = ue9.read(rcvBuff, (uint)rcvBuff.Length)) == 0)
			{
				return 11;				
			}

			//Program flash only returns 8 bytes so skip the normal check
			if(bytesTransferred == 8)
			{
				if(rcvBuff[1] != 248 || rcvBuff[2] != 1 ||
					(rcvBuff[3] < 32) || (rcvBuff[3] > 37))
				{
					Console.Out.WriteLine("Reading error, invalid bytes 1 - 3");
					return 12;
				}

				// The switch to and from flash (0x22) returns its error code in the return buffer
				if(rcvBuff[3] == 0x22)
				{
					if(rcvBuff[6] != 0)
					{
						Console.Out.WriteLine("received error # " + rcvBuff[6]);
						return 12;
					} 
				}
			}

			//Extended Checksum
			ExChksum = ue9.extendedChecksum16(rcvBuff);

			//Small Checksum
			checksum8 = ue9.extendedChecksum8(rcvBuff);
			if(rcvBuff[0] != checksum8)
			{
				Console.Out.WriteLine("Read buffer small checksum error");
				return 17;
			}

			//Checksum16
			if((rcvBuff[4] != ExChksum[0]) || rcvBuff[5] != ExChksum[1])
			{
				Console.Out.WriteLine("Read buffer extended checksum error - (received " + 
					rcvBuff[4] + ", " + rcvBuff[5] + "), (expected " +
					ExChksum[0] + "," + ExChksum[1]+")");
				return 17;
			}

			return 0;
		}

		/// <summary>
		/// Programs the UE9's firmware using the given .bin or .hex file
		/// </summary>
		/// <param name="file">The control firmware file</param>
		/// <param name="sender">The calling form, used for status bar updates</param>
		/// <returns></returns>
		public override int program(FileInfo file, object sender) 
		{
			this.sender = sender;
			controlFileData = new UE9ControlFileData();
			int error = controlFileData.getFileData(file);
			if(error != 0) {
				// 4000 means the file requires a newer VelleTor version; the offending file line
				// is shown in the status bar.
				if(error == 4000)
				{
					((VelleTor)sender).setStatus(controlFileData.errorString);
				}
				return error;
			}

			//Reprogram the bootloader only if it is older or control is 1.99
			if(bootloaderVersion < controlFileData.blVersion || controlVersion == 1.99) {
				//Reprogram bootloader firmware from .bin file
				if(controlFileData.type == "bin") {
					//Erase the according pages of the bootloader
					double total = (controlFileData.endPageBL - controlFileData.startPageBL)*8 + (controlFileData.endPageBL - controlFileData.startPageBL);
					double count = 0;
					int percent = 0, newPercent = 0;
					bool emptyPage;
					byte pg;
					byte[] writeBuff = new byte[128];
					try {
						count = 0;
						Console.WriteLine("Erasing bootloader pages");
						// Pages are erased from the highest down to startPageBL; endPageBL itself
						// is excluded.
						for(int i = controlFileData.endPageBL - 1; i >= controlFileData.startPageBL; i--) {
							error = erasePageBL((byte)i);
							if(error != 0) {
								Console.Out.WriteLine("Error erasing bootloader page " + i);
								throw new Exception();
							}
							count++;
							newPercent = Convert.ToInt32((count/total)*100);
							sendStatusBL(ref percent, newPercent);
						}

						Console.Out.WriteLine("Writing Bootloader Pages");
						for(int k = 0; k < ((controlFileData.endPageBL - controlFileData.startPageBL)*8); k++) {
							// A 1024-byte page holds eight 128-byte blocks. For startPageBL = 2
							// and k = 9, the target is page 3, block 1, and the data start at
							// offset 9*128 + 2048 = 3200.
							pg = (byte)((k /8) + controlFileData.startPageBL);
							emptyPage = true;
							for(int j = 0; j < 128; j++) {
								writeBuff[j] = controlFileData.fileDataBL[k*128+j+(1024*controlFileData.startPageBL)];
								if(writeBuff[j] != 0xFF) emptyPage = false;
							}
							// A block that is all 0xFF is not sent, on the basis that its page was
							// just erased. It still counts toward progress so the percentage
							// reaches 100.
							if(!emptyPage) {
								error = writeBlockBL(pg, (byte)(k%8), writeBuff);
								if(error != 0) {
									Console.Out.WriteLine("Error writing page " + k);
									throw new Exception();
								}
							} else Console.WriteLine("Skipped write, page: " + pg + " block " + k%8);
							count++;
							newPercent = Convert.ToInt32((count/total)*100);
							sendStatusBL(ref percent, newPercent);
						}
					} catch(Exception e) {
						Console.WriteLine(e.ToString());
						errorMsg = e.ToString();
						return 128;
					}

				}

			}

			//Sleep for a little bit so the bootloader can switch back to control mode
			try {Thread.Sleep(1000);} catch {return 111;}

			// Set before entering flash so that connect() errors during this phase carry the retry
			// hint.
			isProgramming = true;

			//Erase all the control firmware pages (8-59 and 64-119)
			try {
				error = enterFlash();
				if(error != 0) {
					Console.Out.WriteLine("Error switching to flash");
					return 111;
				}

				((VelleTor)sender).setStatus("Programming UE9 Control... ");
				// Pages outside the writable ranges are also counted, so progress stays consistent
				// with the loops below.
				double total = (controlFileData.endPage - controlFileData.startPage)*8 + (controlFileData.endPage - controlFileData.startPage);
				double count = 0;
				int percent = 0, newPercent = 0;
				bool emptyPage;
				byte pg;
				byte[] writeBuff = new byte[128];
				Console.Out.WriteLine("Erasing Pages");
				for(int i = controlFileData.startPage; i < controlFileData.endPage; i++) {
					// Only pages 8-59 and 64-119 are erased or written. Other pages in the file's
					// range are skipped but still counted.
					if((i >= 8 && i < 60) || (i >= 64 && i <= 119)) {
						error = erasePage((byte)i);
						if(error != 0) {
							Console.Out.WriteLine("Error erasing page " + i);
							return 111;
						}
					}
					count++;
					newPercent = Convert.ToInt32((count/total)*100);
					sendStatus(ref percent, newPercent);
				}

				Console.Out.WriteLine("Writing Pages");
				for(int i = 0; i < ((controlFileData.endPage - controlFileData.startPage)*8); i++) {
					pg = (byte)((i/8) + controlFileData.startPage);
					emptyPage = true;
					if((pg >= 8 && pg < 60) || (pg >= 64 && pg <= 119)) {
						for(int j = 0; j < 128; j++) {
							// Same offset rule as the bootloader: block i of the file range starts
							// at i*128 + 1024*startPage.
							writeBuff[j] = controlFileData.fileData[i*128+j+(1024*controlFileData.startPage)];
							if(writeBuff[j] != 0xFF) emptyPage = false;
						}
						if(!emptyPage) {
							error = writeBlock(pg, (byte)(i%8), writeBuff);
							if(error != 0) {
								Console.Out.WriteLine("Error writing page " + i);
								return 111;
							}
						} else Console.WriteLine("Skipped write, page: " + pg + " block " + i%8);
					}
					count++;
					newPercent = Convert.ToInt32((count/total)*100);
					sendStatus(ref percent, newPercent);
				}

			} catch(Exception e) {
				Console.WriteLine(e.ToString());
				errorMsg = e.ToString();
				return 111;
			}

			isProgramming = false;

			// 100, not 0, signals a completed upgrade. A failed exitFlash gives 111, as a failed
			// erase or write does.
			if(exitFlash() == 0) return ErrorCode.RESET;
			return 111;
		}
			
		/// <summary>
		/// Sends the program progress to the status strip on the calling form (not used in non-GUI applications)
		/// </summary>
		/// <param name="currentPercentage">The current progress</param>
		/// <param name="newPercentage">The new progress</param>
		private void sendStatus(ref int currentPercentage, int newPercentage)
		{
			try {
				// Only strictly rising percentages are forwarded. Any exception, such as a sender
				// that is not a VelleTor form, is swallowed so programming continues.
				if(newPercentage > currentPercentage) {
					((VelleTor)sender).setStatus(newPercentage, 1);
					currentPercentage = newPercentage;
				}
			} catch {; }
		}

		/// <summary>
		/// Sends the program progress to the status strip on the calling form (not used in non-GUI applications) for the bootloader
		/// </summary>
		/// <param name="currentPercentage">The current progress</param>
		/// <param name="newPercentage">The new progress</param>
		private void sendStatusBL(ref int currentPercentage, int newPercentage)
		{
			try {
				if(newPercentage > currentPercentage) {
					((VelleTor)sender).setStatus("Programming UE9 Bootloader... " + newPercentage + "% done");
					currentPercentage = newPercentage;
				}
			} catch {; }
		}
	}
}
