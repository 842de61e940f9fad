using System;
using System.IO;
namespace VelleTor
{
	/// <summary>
	/// Holds a UE9 firmware image in fileData and a bootloader image in fileDataBL, parsed from a
	/// bin or hex file.
	/// </summary>
	public class UE9ControlFileData
	{
		public byte[] fileData;
        /// <summary>
        /// first page of the image
        /// </summary>
		public int startPage;
        /// <summary>
        /// last page of the image
        /// </summary>
		public int endPage;
		public double conVersion;

        public byte[] fileDataBL;
        /// <summary>
        /// first page of the bootloader image
        /// </summary>
        public int startPageBL;
        /// <summary>
        /// last page of the bootloader image
        /// </summary>
        public int endPageBL;
        public double blVersion;

        
		private int lineCount;
		public bool fileError;
		public int fileDataSize;
		public int fileDataStart;
        
		public string errorString;

        public string type; // hex or bin

		public UE9ControlFileData()
		{            
			conVersion = 0;
            blVersion = 0;

		}

        /// <summary>
        /// First tries to read a bin file, if that fails, try a hex file
        /// </summary>
		public int getFileData(FileInfo file)
		{
            // The buffers and versions are reset so nothing from a previously loaded file
            // survives.
            this.fileData = new byte[0];
            this.fileDataBL = new byte[0];
            conVersion = 0;
            blVersion = 0;

            int retVal = this.getFileDataBin(file);
            // 4000 (newer VelleTor needed), 108 (wrong device) and 0 are final. Any other bin
            // result, including a bin with no main image, falls back to parsing the file as hex.
            if(retVal == 4000 || retVal == 108 || retVal == 0){

                return retVal;
            }
            else{
                return this.getFileDataHex(file);
            }
		}

        public int getFileDataHex(FileInfo file)
        {
            StreamReader sr = null;

            int returnCode = 0;
            this.type = "hex";

             startPage = 8;
             endPage = 60;
             // The buffer covers addresses 0 to 61439, filled with 0xFF. Only addresses from 8192
             // (page 8) upward are stored. fileDataSize is the end address, not the length of the
             // stored region.
             fileDataStart =  startPage * 1024;
             fileDataSize = endPage * 1024;
             fileData = new byte[fileDataSize];
                for (int i = 0; i < fileDataSize; i++)
                    fileData[i] = 0xff;
            
            fileError = false;
            try
            {
                Console.Out.WriteLine("Filename:" + file.FullName);
                sr = new System.IO.StreamReader(file.FullName);
                String line = "";
                while ((line = sr.ReadLine()) != null)
                {
                    getFileLineHex(line);
                    if (fileError)
                    {
                        sr.Close();
                        throw new Exception();
                    }
                }
                returnCode = 0;
            }
            catch 
            {
                // A bad line, a read error or an unparsable hex digit all give 105. This path
                // never sets conVersion.
                returnCode = 105;
            }
            try
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }
            catch
            {
            }
            return returnCode;
        }

        public  void getFileLineHex(String line)
		{
			int checksum = 0;
			int dataLength;
			byte recordType = 0;
			byte checkSumRecord = 0;

			//Check that the line is of the right fornmat
			if (line[0] != ':')
			{
				//Wrong Format 
				fileError = true;
				return;
			}
			line = line.Substring(1);
			lineCount++;
			// After the colon comes a 2-character length, a 4-character address, a 2-character
			// type, the data, and a 2-character checksum. That makes 10 characters the minimum.
			if (line.Length < 10)
			{
				//Wrong Format 
				fileError = true;
				return;
			}


			//Get values for intended data pointer, data record type, 
			//bytes of data, and checksum
			int dataPointer = this.hexStringToInt(line.Substring(2,4));
			recordType = (byte)hexStringToInt(line.Substring(6,2));
			checkSumRecord = (byte)hexStringToInt(line.Substring(line.Length-2, 2));
			dataLength = (byte)hexStringToInt(line.Substring(0,2));


			//Ensure that data line has the correct number of bytes
			if (dataLength != (line.Length-10)/2)
			{
				Console.Out.WriteLine("dataLength = " + dataLength + ", lineLength = " + line.Length);
				fileError = true;
				return;
			}
			// A type other than 0 is only logged. The line is still checked, and its bytes are
			// still stored if its address is in range.
			if (recordType != 0)
			{
				Console.Out.WriteLine("Error with Line Type at line " + lineCount);
			}

			//Read the data from the line and place it in the correct location
			//in the data file. 
			if (dataPointer >= fileDataStart && dataPointer < fileDataSize)
			{
				for(int i = 0; i < line.Length - 10; i+=2)
				{				
					fileData[dataPointer + i/2] = (byte)hexStringToInt(line.Substring(8+i, 2));
				}
			}		
			
			//Ensure that checksum is calculated correctly
			//and matches the end of the line
			for(int i = 0; i < line.Length - 2; i+=2)
			{				
				checksum+=(byte)hexStringToInt(line.Substring(i, 2));
			}
			if ((((256 - ((byte)checksum & 0xff))&0xff)) != checkSumRecord)
			{
				//Wrong Format
				fileError = true;
                Console.Out.WriteLine("Error with file at line " + lineCount);
			}
		}

		public virtual int hexStringToInt(string hex)
		{
			// Non-hex text throws FormatException.
			return Convert.ToInt32(hex, 16);
		}

		public void printFileData()
		{
			for (int i = fileDataStart; i < fileDataSize; i++)
			{
				Console.Out.WriteLine("I:" + i + " Data:" + (fileData[i]&0xff));
			}
		}

        /// <param name="file">the bin file containing the firmware image</param>
        /// <returns>error code; 0 on success</returns>
        public int getFileDataBin(FileInfo file)
        {
            BinaryReader binRead = null;

            int returnCode = 0;
            bool addHeader = false;
            this.type = "bin";

            try{
                binRead =  new BinaryReader(new FileStream(file.FullName,FileMode.Open,FileAccess.Read));
            }catch (Exception e){
                Console.WriteLine(e.ToString());
                // A file that cannot be opened gives 105 without any hex fallback inside this
                // method.
                return 105;
            }

            // At most two sections are read: the first, and the one its header points to.
            if((returnCode = getFileDataSingleBin(binRead, ref addHeader)) == 0){
                if(addHeader){
                    returnCode = getFileDataSingleBin(binRead, ref addHeader);
                }
            }
            
            binRead.Close();

            Console.WriteLine("return = " + returnCode);
            //check to make sure we got an image for the intended device
            if((this.conVersion == 0)&&(returnCode == 0)){
                returnCode = 105;
            }

            return returnCode;
        }

        /// <summary>
        /// reads in an bin image file
        /// </summary>
        /// <param name="binRead">The BinaryReader object containing the file stream of the bin image file</param>
        /// <param name="addHeader">if there are more than one image in the file, this value will be set to true, 
        /// indicating that there is a new header at the position of the stream. </param>
        /// <returns>error value, 0 if no error</returns>
        private int getFileDataSingleBin(BinaryReader binRead, ref bool addHeader)
        {
            int returnCode = 0;
            int bytesRead = 0;
            try{
                String errString = "Invalid file header";
                byte[] header = new byte[128];

                //read in the header
                if((bytesRead = binRead.Read(header, 0, 128)) < 128){
                    throw new Exception("Header too small");
                }
                for(int i = 0; i < 128; i++)
                {
                    Console.WriteLine(header[i]);
                }

                //make sure we are at the head of the file, and not reading a fragment
                if(!((header[0] == 'L') && (header[1] == 'J') && (header[2] == 'F') && (header[3] == 'X'))){
                    throw new Exception(errString);
                }

                //set the intended device
                uint fileTarget = (uint)(header[4]*0x1000000 + header[5]*0x10000 + header[6]*0x100 + header[7]);
                Console.WriteLine("Intended device = " + fileTarget);

                //set the version of the new firmware image
                double fileFwVer = header[10] + header[11]/100.0;
                fileFwVer = Convert.ToDouble(String.Format("{0:f2}", fileFwVer));
                Console.WriteLine("File fw ver: " + fileFwVer);
                
                //get the minimum version of VelleTor this image will require to run
                double fileSWver = header[14] + header[15]/100.0;
                Console.WriteLine("File LJSU ver: " + fileSWver);

                if(VelleTor.VELLETOR_VERSION < fileSWver){
                    throw new Exception("Minimum required VelleTor version " + fileSWver);
                }

                //get the length of this firmware image-may not match the next header if a user application has been
                //padded into the file
                uint sectionLength = (uint)(header[16]*0x100 + header[17]);
                uint fileLength = (uint)(header[18]*0x100 + header[19]);
                uint headerPointer = (uint)((uint)header[20]*0x1000000 + (uint)header[21]*0x10000 + (uint)header[22]*0x100 + (uint)header[23]);

                //get the image length
                int imageLength = header[24]*0x1000000 + header[25]*0x10000 + header[26]*0x100 + header[27];
                Console.WriteLine("Image length: " + imageLength);
                
                //choose which firmware image we are reading in based on the intended device
                if(fileTarget == 100009001){
                    this.fileData = new byte[imageLength];
                    bytesRead = binRead.Read(this.fileData, 0, imageLength);
                    this.startPage = 0;
                    // Pages are 1024 bytes, rounded up. For example, 5000 bytes gives pages 0 to
                    // 5.
                    this.endPage = Convert.ToInt32(Math.Ceiling(imageLength/1024.0));
                    Console.WriteLine("start Page = " + this.startPage + " end page = " + this.endPage);
                    this.conVersion = fileFwVer; //only set the version if we are reading the corresponding firmware
                }
                else if(fileTarget == 100009101){
                    this.fileDataBL = new byte[imageLength];
                    bytesRead = binRead.Read(this.fileDataBL, 0, imageLength);
                    this.startPageBL = 0;
                    this.endPageBL = Convert.ToInt32(Math.Ceiling(imageLength/1024.0));
                    Console.WriteLine("start Page = " + this.startPageBL + " end page = " + this.endPageBL);
                    this.blVersion = fileFwVer; //only set the version if we are reading the corresponding firmware
                }
                else throw new Exception("Intended device incorrect");

                Console.WriteLine("Image bytes read = " + bytesRead);
                
                //make sure we read in as many bytes as we were supposed to
                if(bytesRead != imageLength){
                    throw new Exception("Incorrect image length");
                }
                
                //if there are other firmware images in the header, go to next header, and indicate to read another image
                if ((sectionLength < (fileLength -1)))
                {
                    // The next header is read from this absolute file offset.
                    binRead.BaseStream.Position = headerPointer;
                    addHeader = true;
                }
                
            }
            catch (Exception e){            
                Console.WriteLine(e.ToString());
                // Return codes are chosen by matching the exception message, so the texts thrown
                // above must stay in step with these checks.
                if (e.Message.StartsWith("Minimum required VelleTor version"))
                {
                    returnCode = 4000;
                    errorString = e.Message;
                }
                else if (e.Message == "Intended device incorrect")
                {
                    returnCode = 108;
                }
                else
                {
                    returnCode = 105;
                }
            }
            return returnCode;
        }

	}
}
