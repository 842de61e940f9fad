/*
 * Specializes Device for a device reached either through the base USB pipes or over TCP, with
 * useTCP choosing the path that write, read and close take. The TCP path connects with a 2-second
 * limit and saves the address and port so that reopen can connect again. getDeviceInfo sends two
 * commands in order. The first yields the control firmware and bootloader versions or detects
 * intermediate mode, and the second yields the local ID, the hardware and communication firmware
 * versions and the serial number. Both must succeed for it to return true.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace VelleTor
{
    /** @brief Class for accessing the UE9 device on local system or networked
     *  */
    public class UE9 : Device
    {
        //Format: typedef struct _GUID  {DWORD Data1;WORD Data2;WORD Data3;BYTE Data4[8];} GUID; 
        public static Guid GUID = new Guid(537909792, 19554, 20213, new byte[] { 144, 245, 34, 38, 117, 176, 236, 42 });

        /// <summary>
        /// Each version is major + minor / 100, built from two reply bytes; commFWVersion and
        /// hwVersion come from the second command.
        /// </summary>
        public double controlFWVersion;
        public double commFWVersion;
        public double blVersion;
        public double hwVersion;
        public bool inIntermediate;
        /// <summary>
        /// Saved by openTCP for reopen.
        /// </summary>
        String ipAddress;
        int port;
        Socket tcp;
        /// <summary>
        /// Set only by openTCP, and nothing shown clears it, so once a TCP open has been tried this
        /// object reads, writes and closes through the socket.
        /// </summary>
        bool useTCP;

        public UE9()
        {
            ipAddress = "";
            port = 0;
            controlFWVersion = 0.0;
            commFWVersion = 0.0;
            blVersion = 0.0;
            hwVersion = 0.0;
            inIntermediate = false;
            useTCP = false;
        }
        
        /// <summary>
        /// Over TCP the socket is closed and a new one connects to the saved address, with claimed
        /// left unchanged. Over USB the base reopen matches the saved path. In either case a failed
        /// info read closes the connection and returns false.
        /// </summary>
        public Boolean reopen(ref bool claimed)
        {
            if (useTCP)
            {
                close();
                Boolean opened = openTCP(ipAddress, port);
                if (opened)
                {
                    Boolean got = getDeviceInfo(false);
                    if (!got)
                    {
                        Console.WriteLine("UE9: reopen - get dev info failed");
                        close();
                        return false;
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                Boolean opened = reopen(UE9.GUID, ref claimed);
                if (opened)
                {
                    Boolean got = getDeviceInfo(false);
                    if (!got)
                    {
                        Console.WriteLine("UE9: reopen - get dev info failed");
                        close();
                        return false;
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }        
        }
        
        /// <summary>
        /// Ends the pending connect so that its outcome is settled; ObjectDisposedException comes
        /// when openTCP has already closed the socket after the wait timed out.
        /// </summary>
        private void AsyncOpenCallback(IAsyncResult result)
        {
            Console.WriteLine("Callback started.");
            Socket s = result.AsyncState as Socket;
            try
            {
                s.EndConnect(result);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException e)
            {
                // Nothing listens at the address: the device then does not answer and connect fails.
                Console.WriteLine("UE9: connect failed: " + e.Message);
            }
            Console.WriteLine("Callback finished.");
        }

        private Boolean openTCP(String ipAddress, int port)
        {
            // Saved before the connect attempt, so reopen retries the same address even after a
            // failure.
            this.ipAddress = ipAddress;
            this.port = port;
            this.useTCP = true;

            //Create the socket
            try
            {
                // An address text that IPAddress.Parse rejects throws, and the catch below turns
                // that into false.
                tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                //Connect with a timeout
                IAsyncResult asyncResult = tcp.BeginConnect(new IPEndPoint(IPAddress.Parse(ipAddress), port), AsyncOpenCallback, tcp);
                // The wait also ends when the connect fails, which leaves the socket unconnected.
                if (asyncResult.AsyncWaitHandle.WaitOne(2000, false) && tcp.Connected)
                {
                    Console.WriteLine("Success");
                    // With these limits, a device that stops answering makes Send or Receive throw
                    // after 2 seconds instead of blocking.
                    tcp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 2000);
                    tcp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 2000);
                    return true;
                }
                else
                {
                    Console.WriteLine("Failed");
                    tcp.Close();
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
        }

        public Boolean open(String ipAddress, int port)
        {   
            //TCP part
            Boolean ret = openTCP(ipAddress, port);
            if (!ret)
            {
                return false;
            }            
            // The local ID test always passes: the device is chosen by its address, and no local
            // ID is given to compare with. A failed info read closes the connection and returns
            // false.
            ret = getDeviceInfo();
            if (ret)
            {
                if (this.localID == this.localID)
                {
                    return true;
                }
                else
                {
                    this.close();
                }
            }
            else
            {
                this.close();
            }
            return false;
        }

        /// <summary>
        /// Same search as the USB open of U6: indexes in order, then the first device or the first
        /// matching local ID. A localID of -1, left by a failed info read, never equals the UInt32
        /// argument.
        /// </summary>
        public Boolean open(UInt32 localID, Boolean firstFound, ref bool claimed)
        {
            UInt32 count = UE9.GetDevCount(UE9.GUID);
            claimed = false;
            for (UInt32 i = 0; i < count; i++)
            {
                bool tempClaimed = false;
                if (base.open(UE9.GUID, i, ref tempClaimed))
                {
                    if (firstFound)
                    {
                        getDeviceInfo();
                        claimed = false;
                        return true;
                    }

                    else
                    {
                        getDeviceInfo();

                        if (this.localID == localID)
                        {
                            claimed = false;
                            return true;
                        }
                        else
                        { 
                            this.close();
                        }
                    }
                }
                if (tempClaimed)
                {
                    claimed = true;
                }     
            }
            return false;
        }
        
        public bool getDeviceInfo()
        {
            return getDeviceInfo(true);
        }

        public bool getDeviceInfo(bool updateAll)
        {
            try
            {
                if (updateAll)
                {
                    this.inIntermediate = false;
                    this.controlFWVersion = 0.0;
                    this.commFWVersion = 0.0;
                    this.blVersion = 0.0;
                    this.hwVersion = 1.1;
                    this.localID = -1;
                    this.serialNumber = 0;
                }
                
                // 18 bytes is the 6-byte header plus 6 data words. The reply may be 24, 14 or 8
                // bytes, and each length is checked against its expected header bytes.
                Byte[] inBuffer = new Byte[18], outBuffer = new Byte[24];
                UInt32 byteTransferred = 0;

                this.inIntermediate = false;
                //Control comm FW version, serial #, Control bootloader version
                inBuffer[1] = 0xF8;  //Command byte
                inBuffer[2] = 0x06;  //Number of data words
                inBuffer[3] = 0x08;  //Extended command number

                for (int j = 6; j < 18; j++)
                {
                    inBuffer[j] = 0x00;
                }

                extendedChecksum(ref inBuffer);

                write(inBuffer, 18);

                byteTransferred = read(outBuffer, 24);

                if (byteTransferred == 24)
                {
                    if (outBuffer[1] != 0xF8 || outBuffer[2] != 0x09 || outBuffer[3] != 0x08)
                    {
                        return false;
                    }
                    if (outBuffer[9] == 0x00 && outBuffer[10] == 0x00) //fw version of 0.00 means the device is in intermidiate mode
                    {
                        this.hwVersion = 1.1;
                        this.inIntermediate = true;
                    }
                    else
                    {
                        // Example: 2 in byte 10 and 10 in byte 9 give 2.10.
                        this.controlFWVersion = outBuffer[10] + outBuffer[9] / 100.0;
                        this.blVersion = outBuffer[12] + outBuffer[11] / 100.0;
                    }
                }
                else if (byteTransferred == 14)
                {
                    if (outBuffer[1] != 0xF8 || outBuffer[2] != 0x04 || outBuffer[3] != 0x08)
                    {
                        return false;
                    }

                    if (outBuffer[9] == 0x00 && outBuffer[10] == 0x00) //fw version of 0.00 means the device is in intermidiate mode
                    {
                        this.hwVersion = 1.1;
                        this.inIntermediate = true;
                    }
                    else
                    {
                        this.controlFWVersion = outBuffer[10] + outBuffer[9] / 100.0;
                        this.blVersion = outBuffer[12] + outBuffer[11] / 100.0;
                    }
                }
                else if (byteTransferred == 8)
                {
                    if (outBuffer[1] != 0xF8 || outBuffer[2] != 0x01 || outBuffer[3] != 0x22)
                    {
                        return false;
                    }
                    // An 8-byte reply with 0x22 in byte 3 is taken as intermediate mode, and the
                    // second command is still sent.
                    this.hwVersion = 1.1;
                    this.inIntermediate = true;
                }
                else
                {
                    return false;
                }

                //Comm FW version, serial #, Comm bootloader version
                //Second set of device info
                inBuffer = new Byte[38];
                // 6-byte header plus 0x10 data words gives 38 bytes, and a full reply is also 38
                // bytes.
                outBuffer = new Byte[38];
                byteTransferred = 0;
                Console.WriteLine("Check if in intermediate mode");

                inBuffer[1] = 0x78;  //Command byte (endpoint 4)
                inBuffer[2] = 0x10;  //Number of data words
                inBuffer[3] = 0x01;  //Extended command number

                for (int j = 6; j < 38; j++)
                {
                    inBuffer[j] = 0x00;
                }

                extendedChecksum(ref inBuffer);

                write(inBuffer, 38);

                // Over TCP a single Receive can return fewer than 38 bytes, and any shorter reply
                // returns false.
                byteTransferred = read(outBuffer, 38);

                if (byteTransferred == 38)
                {
                    this.localID = outBuffer[8];
                    this.hwVersion = outBuffer[35] + outBuffer[34] / 100.0;
                    this.commFWVersion = outBuffer[37] + outBuffer[36] / 100.0;
                    // Bytes 28 to 30 are little-endian and added to 0x10000000, so 0x01, 0x02 and
                    // 0x03 give 0x10030201.
                    this.serialNumber = 0x10000000 + ((UInt32)outBuffer[30] << 16) + ((UInt32)outBuffer[29] << 8) + outBuffer[28];
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("UE9 getDeviceInfo: " + e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Over TCP the requested size is reported without checking how much Send accepted; over
        /// USB the pipe count is returned.
        /// </summary>
        public override UInt32 write(Byte[] buf, UInt32 size)
        {
            if (useTCP)
            {
                tcp.Send(buf, (int)size, SocketFlags.None);
                return size;
            }
            else
            {
                return base.write(buf, size);        
            }
        }      

        /// <summary>
        /// One Receive call: it can return fewer bytes than size, and 0 once the peer has closed
        /// the connection.
        /// </summary>
        public override UInt32 read(Byte[] buf, UInt32 size)
        {
            if (useTCP)
            {
                return (uint)tcp.Receive(buf, (int)size, SocketFlags.None);
            }
            else
            {
                return base.read(buf, size);
            }  
        }

        /// <summary>
        /// The socket reference is kept after Close; reopen replaces it through openTCP.
        /// </summary>
        public override void close()
        {
            if (useTCP)
            {
                if (tcp != null)
                {
                    tcp.Close();
                }
            }
            else
            {
                base.close();
            }
        }
    }
}
