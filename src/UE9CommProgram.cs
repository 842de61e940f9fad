using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace VelleTor
{
	public class UE9CommProgram : DeviceProgram
	{		
		private int sndPacketSize, dataPacketSize, rcvPacketSize, startPage, endPage;
		public string IPAddr;
		public int port;
		
		public FileInfo sendFile;
		public int error;
		public int preference;

		private bool writeToFile;
		private StreamWriter sWriter;

		public UE9 ue9;
		public bool reconnect;

		public UE9CommProgram()
		{
			error = 0;
			this.errorMsg = "";
			writeToFile = false;

			startPage = 10;
			endPage = 41;
			rcvPacketSize = 10;
			sndPacketSize = 42;
			dataPacketSize = 32;

			this.ue9 = new UE9();
			this.reconnect = false;
		}

		public UE9CommProgram(string IPAddr, int port, int localID, int preference)
		{
			error = 0;
			this.localID = localID;
			this.preference = preference;
			this.IPAddr = IPAddr;

			startPage = 10;
			endPage = 41;
			rcvPacketSize = 10;
			sndPacketSize = 42;
			dataPacketSize = 32;

			this.ue9 = new UE9();
			this.reconnect = false;

			this.port = port;
		}

		public bool startFileWrite()
		{
			try
			{
				string p = System.IO.Directory.GetCurrentDirectory();
				string f = "capture.txt";
				// Creates or overwrites capture.txt in the current directory. Logging only turns
				// on if this succeeds.
				this.sWriter = File.CreateText(p + "\\" + f);
				this.writeToFile = true;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				this.writeToFile = false;
				return false;
			}
			return true;
		}

		public bool endFileWrite()
		{
			try
			{
				this.sWriter.Flush();
				this.sWriter.Close();
				this.writeToFile = false;
			}
			catch
			{
				// The flag is cleared even on failure, so later pages stop logging.
				this.writeToFile = false;
				return false;
			}
			return true;
		}

		public override void close()
		{
			ue9.close();
		}

		/// <summary>
		/// Tries up to 4 times with no delay between tries. It returns 0 on success or 3 after the
		/// last failure, with errorMsg holding the last error. Preference 0 is USB, where localID
		/// -1 opens the first device and 0 to 255 a specific one. Preference 1 is network.
		/// </summary>
		public override int connect()
		{
			int attempts = 0;
			int maxAttempts = 4;
			int retVal = 0;
			bool libAlreadyOpen = false;
			while(true) 
			{
				attempts++;
				try
				{
					//Open the first found LabJack UE9
					if(this.preference == LJUD_Constants.CT_USB)
					{
						//USB
						if(this.localID == LJUD_Constants.MUST_ENUM)
						{
							//Default board
							if(!ue9.open(0, true, ref libAlreadyOpen))
							{
								if(libAlreadyOpen)
									throw new Exception("Could not open device. Device is already opened via USB in another program or process.");
								else
									throw new Exception("Could not open or find device.");
							}
							else
							{
								this.errorMsg = "";
							}
						}
						else if(this.localID >= 0 && this.localID <= 255)
						{
							//Specific board
							if(!ue9.open((uint)localID, false, ref libAlreadyOpen))
							{
								if(libAlreadyOpen)
									throw new Exception("Could not open device. Detected a device is already opened via USB in another program or process.");
								else
									throw new Exception("Could not open or find device.");
							}
							else
							{
								this.errorMsg = "";
							}
						}
						else
						{
							throw new Exception();
						}
					}
						//Network
					else if(this.preference == LJUD_Constants.CT_ETHERNET)
					{
						if(!ue9.open(IPAddr, port))
						{
							throw new Exception("Could not open or find device.");
						}
						else
						{
							this.errorMsg = "";
						}
					}
					else
					{
						throw new Exception();
					}
					openUD(LabJack.LabJackUD.LJUD.DEVICE.UE9, preference == LJUD_Constants.CT_ETHERNET, preference == LJUD_Constants.CT_ETHERNET ? IPAddr : ue9.serialNumber.ToString());
					this.errorMsg = "";
					retVal = 0;
					break;
				}
				catch (Exception e)
				{
					System.Console.Out.WriteLine("CommProgram connect() open error, try # " + attempts + ", error: " + e.ToString());
					this.errorMsg = e.Message + "\r\n";
					if (attempts >= maxAttempts)
					{
						retVal = 3;
						break;
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Returns 100 on success, 115 for a missing file, 116 if the file cannot be opened, and
		/// otherwise 106, 112 or 113.
		/// </summary>
		public override int program(FileInfo sendFile, object sender)
		{
			//Variable Declarations/Definitions
			BinaryReader b = null; //File Reader
			int bytesRead = 0; //Number of bytes read
			int finished = 0; //Keeps track if we are finished writing upgrade
			int pktCount = 0; //Keeps track of what upgrade page we are on
			double fileSize = 0; //File size, for status updates
			double totBytesRead = 0; //status update
			uint rcvData;
			byte[] rcvResponse = new byte[rcvPacketSize];
			byte[] sndCommand = new byte[sndPacketSize];
			uint bytesWritten = 0;

			int newStatusUpdate = 0;
			int oldStatusUpdate = 0;

			System.Threading.Thread.Sleep(20);

			this.sender = sender; //pointer to main form, for updating purposes

			//Set custom stuff for ue9
			sndCommand[1] = 0x78;
			sndCommand[2] = 0x12;
			sndCommand[3] = 0x10;
			sndCommand[9] = 0;

			
			//Make sure we found file we are trying to send
			if (!sendFile.Exists)
			{
				return 115; // 'BAD_FILENAME'
			}
			fileSize = sendFile.Length;
			try
			{
				//Prepare to read the file
				b = new BinaryReader(new FileStream(sendFile.FullName, FileMode.Open, FileAccess.Read));
			}
			catch
			{
				//If we encountered an error, close the file and return the error
				try
				{
					b.Close();
				}
				catch
				{
					//Do nothing
				}
				return 116; //'READ_ERROR'
			}

			//Loop until we have successfully sent the entire file
			while (finished == 0)
			{
				//Read up to dataPacketSize (32) bytes from the file
				try
				{
					// The payload is read straight into the command buffer at offset 10, so data
					// fills bytes 10 to 41 (startPage to endPage) behind the 10 header bytes. That
					// is why sndPacketSize is 42.
					bytesRead = b.Read(sndCommand, 10, dataPacketSize); //Do not use buffered I/O stream, otherwise it will read weird bytes			
				}
				catch
				{
					b.Close();
					return sendError(totBytesRead);
				}

				//Determine current page
				sndCommand[6] = (byte)(pktCount & 0x00FF);
				// The page number is two bytes, low byte first, so page counts above 65535 wrap.
				sndCommand[7] = (byte)((pktCount & 0xFF00) >> 8);

				//Set current page size
				sndCommand[8] = (byte)bytesRead;

				//If we are done reading from the file
				if (bytesRead < dataPacketSize || b.BaseStream.Position >= b.BaseStream.Length)
				{

					// The position test ends the file on its last full page when the length is a
					// multiple of 32, so no empty trailing page is sent. An empty file sends page
					// 0 with size 0 and the finish flag set.
					finished = 1;
					sndCommand[9] = (byte) finished;

					//Set remaining bytes in the current page to be 0 (if we read less than 32)
					for(int i = startPage + bytesRead; i <= endPage; i++)
					{
						// The buffer is reused for every page, so bytes left from the previous
						// page must be cleared. For example, reading 20 bytes clears bytes 30 to
						// 41.
						sndCommand[i] = 0;
					}
				}
					//We read more than 32 bytes from the upgrade file... (should never happen)
				else if (bytesRead > dataPacketSize)
				{
					b.Close();
					return sendError(totBytesRead); //'Reading greater than 32 from file');
				}

				// The checksum must be computed last, after the page number, size, flag and
				// payload are set.
				ue9.extendedChecksum(ref sndCommand);

				//Write to the device
				try
				{
					bytesWritten = ue9.write(sndCommand, (uint)sndCommand.Length);
					//Write to file if necessary
					if(this.writeToFile)
					{
						// The command is logged before the length check, so a short write is still
						// recorded.
						sWriter.Write("Command (" + sndCommand.Length +"): ");
						for(int i = 0; i < sndCommand.Length; i++)
						{
							sWriter.Write(sndCommand[i] + " ");
						}
						sWriter.Write("\r\n");
					}
					if (bytesWritten != sndCommand.Length)
					{
						throw (new Exception("Could not write command"));
					}
				}
				catch(Exception e)
				{
					//Communication error
					this.errorMsg = "Comm. programming: " + e.ToString() + "\r\n";
					b.Close();
					return sendError(totBytesRead); //'BAD_WRITE');
				}

				// The response buffer is cleared so a short read does not keep status bytes from
				// the previous page.
				for (int i = 0; i < rcvPacketSize; i++)
				{
					rcvResponse[i] = 0;
				}

				//Receive a response back from the device
				try
				{
					rcvData = ue9.read(rcvResponse, (uint)rcvResponse.Length);
					//Write to file if necessary
					if(this.writeToFile)
					{
						sWriter.Write("Response (" + rcvData + "): ");
						for(int i = 0; i < rcvData; i++)
						{
							sWriter.Write(rcvResponse[i] + " ");
						}
						sWriter.Write("\r\n");
					}
					if (rcvData != rcvResponse.Length)
					{
						throw(new Exception("rcvResponse did not return expected response length (r" + rcvData + ",e" + rcvResponse.Length ));
					}
				}
				catch (Exception e)
				{
					//Communication error
					this.errorMsg = "Comm programming: " + e.ToString() + "\r\n";
					b.Close();

					return sendError(totBytesRead);

				}
				//test for file created
				if (finished == 1 && rcvResponse[9]!= 5)
				{
					// On the last page the reply byte 9 must be 5. A 3 gives 106 only if an
					// earlier page was acknowledged, otherwise 113.
					if(rcvResponse[9] == 3)
					{
						System.Console.Out.WriteLine("Wrong file created");
						b.Close();
						if(sendError(totBytesRead) == 113)
						{
							return 113;
						}
						return 106; //'WRONG_FILE_CREATED'
					}
					else
					{
						b.Close();
						return sendError(totBytesRead);
					}
				}
				// On other pages, byte 9 values 1 to 3 abort and any other value continues.
				if (rcvResponse[9] == 1)
				{
					System.Console.Out.WriteLine("Couldn't create file");
					this.errorMsg = "Couldn't create file (byte 9 == 1) \r\n";
					b.Close();
					return sendError(totBytesRead); //'CREATE_FAILED"
				}
				if (rcvResponse[9] == 2)
				{
					System.Console.Out.WriteLine("Error upgrading");
					this.errorMsg = "Error upgrading (byte 9 == 2) \r\n";
					b.Close();
					return sendError(totBytesRead); //'UPGRADE_FAILED'	
				}
				if (rcvResponse[9] == 3)
				{
					System.Console.Out.WriteLine("Wrong file created");
					this.errorMsg = "Wrong file created (byte 9 == 3) \r\n";
					b.Close();
					return sendError(totBytesRead); //'WRONG_FILE_CREATED'
				}
				//Verify that the page # we just received is the same
				if (rcvResponse[6] != sndCommand[6])
				{
					// The reply must echo both page number bytes of the command.
					System.Console.Out.WriteLine("PKT # (6) error: " + rcvResponse[6] + ", " + sndCommand[6]);
					this.errorMsg = "PKT #6 error (" + rcvResponse[6] + ")\r\n";
					b.Close();
					return sendError(totBytesRead); //'DID_NOT_RCV_SAME_PAGE'
				}
				if (rcvResponse[7] != sndCommand[7])
				{
					System.Console.Out.WriteLine("PKT # (7) error: " + rcvResponse[7] + ", " + sndCommand[7]);
					this.errorMsg = "PKT #7 error (" + rcvResponse[7] + ")\r\n";
					b.Close();
					return sendError(totBytesRead); //'DID_NOT_RCV_SAME_PAGE'
				}


				//Keep track of which page we are writing
				pktCount++;

				//Send intermittant status updates back to calling program
				totBytesRead = pktCount * 32;
				// Progress counts whole 32-byte pages, so the last short page can push it past
				// 100. For example, a 100-byte file gives 4 pages, 128 bytes and 128%. The status
				// is only sent when the percentage rises. An empty file counts as 100% done.
				newStatusUpdate = fileSize == 0 ? 100 : (System.Convert.ToInt32(totBytesRead / fileSize * 100));
				if (newStatusUpdate > oldStatusUpdate)
				{
					((VelleTor)this.sender).setStatus(newStatusUpdate, 0);
					oldStatusUpdate = newStatusUpdate;
				}
			}
			//Done sending entire file
			b.Close();
			return ErrorCode.RESET; //'File Downloaded to UE9 Successfully'
		}

		/// <summary>
		/// totBytesRead only grows after a page is acknowledged. The result is 113 if no page was
		/// acknowledged yet, otherwise 112.
		/// </summary>
		private int sendError(double totBytesRead)
		{
			//Make check to see if any file bytes were read (file bytes didn't get sent on ue9)
			if (totBytesRead <= 0)
			{
				return 113; //'rem BAD_READ
			}
			else
			{
				return 112; //'USB_ERROR
			}
		}
	}
}
