/*
 * Finds devices by interface GUID through a native USB library, opens one by index, and exchanges
 * fixed-size command buffers with it over two pipes, each call with a 1000 ms timeout. open stores
 * the handle pair, the device path and the pipe ids in instance fields. write, read,
 * authorizeCodeRW and close all depend on those fields, so open must succeed first. reopen finds
 * the same device again by its stored path, then calls close and open. The checksum methods fill
 * header bytes 0, 4 and 5 of a command buffer before it is written.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace VelleTor
{
/** @brief Class for accessing devices via low level USB calls.
 *
 */
    public class Device
    {
        /// <summary>
        /// Filled through the ref argument of LJWUSB_OpenDevice and passed back by ref to
        /// LJWUSB_Free; read and write do not use it.
        /// </summary>
        private int devHandle;
        /// <summary>
        /// Holds the value LJWUSB_OpenDevice returns and carries all pipe calls; close treats 0 or
        /// -1 as nothing to free and then sets it to 0, so a second close does nothing.
        /// </summary>
        private int devWHandle;
        /// <summary>
        /// Zero-terminated path of the open device in a 260-byte buffer, which reopen compares with
        /// current paths.
        /// </summary>
        private byte[] devPath;
        /// <summary>
        /// Pipe ids from LJWUSB_PipeOpenPath: index 0 carries writes and index 1 carries reads.
        /// </summary>
        private byte[] pipe;
        /// <summary>
        /// Stays -1 until a subclass reads the device's local ID.
        /// </summary>
        public int localID;
        public uint serialNumber;

        /** @brief Returns the number of devices on the system. */
        [DllImport("LabJackWUSB.dll", EntryPoint = "?LJWUSB_GetDevCount@@YAIPAU_GUID@@@Z", CharSet = CharSet.None, ExactSpelling = false, SetLastError = true)]
        public extern static UInt32 LJWUSB_GetDevCount(ref Guid USB_GUID);

        /// <summary>
        /// Fills devPath for device index DevNum; reopen passes a 260-byte buffer and skips the
        /// index when this returns false.
        /// </summary>
        [DllImport("LabJackWUSB.dll", EntryPoint = "?LJWUSB_GetDevicePath@@YAHIPAU_GUID@@PAD@Z", CharSet = CharSet.None, ExactSpelling = false, SetLastError = true)]
        public extern static Boolean LJWUSB_GetDevicePath(UInt32 DevNum, ref Guid USB_GUID, Byte[] devPath);

        /// <summary>
        /// open reads the return as 0 for failure, -1 for already opened, and any other value as
        /// the handle for the pipe calls; devPath and hDev are filled too.
        /// </summary>
        [DllImport("LabJackWUSB.dll", EntryPoint = "?LJWUSB_OpenDevice@@YAPAXIPAU_GUID@@PADPAPAX@Z", CharSet = CharSet.None, ExactSpelling = false, SetLastError = true)]
        public extern static int LJWUSB_OpenDevice(UInt32 DevNum, ref Guid USB_GUID, Byte[] devPath, ref int hDev);

        [DllImport("LabJackWUSB.dll", EntryPoint = "?LJWUSB_PipeOpenPath@@YAEPAXIK@Z", CharSet = CharSet.None, ExactSpelling = false, SetLastError = true)]
        public extern static Byte LJWUSB_PipeOpenPath(int usbHandle, UInt32 Pipe, Int32 dwFlagsAndAttributes);

        /// <summary>
        /// Both pipe transfers report the bytes moved through the ref argument and return false on
        /// failure, which write and read turn into exceptions.
        /// </summary>
        [DllImport("LabJackWUSB.dll", EntryPoint = "?LJWUSB_PipeWriteTimeout@@YAHPAXEPAEKPAKK@Z", CharSet = CharSet.None, ExactSpelling = false, SetLastError = true)]
        public extern static Boolean LJWUSB_PipeWriteTimeout(int  usbHandle, Byte pipe, Byte[] lpBuffer, UInt32 nNumberOfBytesToWrite, ref UInt32 lpNumberOfBytesWritten, UInt32 dwTimeout);

        [DllImport("LabJackWUSB.dll", EntryPoint = "?LJWUSB_PipeReadTimeout@@YAHPAXEPAEKPAKK@Z", CharSet = CharSet.None, ExactSpelling = false, SetLastError = true)]
        public extern static Boolean LJWUSB_PipeReadTimeout(int usbHandle, Byte pipe, Byte[] lpBuffer, UInt32 nNumberOfBytesToRead, ref UInt32 lpNumberOfBytesRead, UInt32 dwTimeout);

        [DllImport("LabJackWUSB.dll", EntryPoint = "?LJWUSB_Free@@YAHPAXPAPAX@Z", CharSet = CharSet.None, ExactSpelling = false, SetLastError = true)]
        public extern static Boolean LJWUSB_Free(int usbHandle, ref int hDev);

        /// <summary>Constructor function. Initializes standard variables.
        /// </summary>
        public Device()
        {
            // A zero devWHandle marks the object as not open, so close on a fresh object frees
            // nothing.
            devHandle = 0;
            devWHandle = 0;
            serialNumber = 0;
            devPath = new byte[260];
            localID = -1;
            pipe = new byte[2];
        }

        /// <summary>
        /// Compares byte by byte up to and including the first zero byte and ignores what follows
        /// it. Arrays of different length are never equal, so both callers use 260-byte buffers.
        /// Example: {65,66,0,9} and {65,66,0,7} match because the loop stops at index 2.
        /// </summary>
        private bool IsPathSame(Byte[] path1, Byte[] path2)
        {
            Console.WriteLine("Device: IsPathSame");
            if (path1.Length == path2.Length)
            {
                for (int i = 0; i < path1.Length; i++)
                {
                    if (path1[i] != path2[i])
                    {
                        Console.WriteLine("Device: IsPathSame not equal " + path1[i] + ", " + path2[i]);
                        return false;
                    }
                    if (path1[i] == 0)
                        break;
                }
                Console.WriteLine("Device: IsPathSame is same");
                return true;
            }
            Console.WriteLine("Device: IsPathSame - path lengths differ");
            return false;
        }

        /// <summary>
        /// The Guid argument is a copy, so the ref in the native call cannot change the caller's
        /// value.
        /// </summary>
        public static UInt32 GetDevCount(Guid guid) 
        {
            return LJWUSB_GetDevCount(ref guid);
        }

        /// <summary>
        /// The device index is not stored, so each index below the current count is looked up and
        /// its path compared with devPath. The first match is opened and claimed comes from open.
        /// The method returns false when no index matches, which includes the case where devPath
        /// was never filled by a successful open.
        /// </summary>
        public Boolean reopen(Guid guid, ref bool claimed)
        {
            Byte[] tempPath = new Byte[260];
            UInt32 num;
            Console.WriteLine("Device: reopen");
            UInt32 deviceCount = LJWUSB_GetDevCount(ref guid);
            for (num = 0; num < deviceCount; num++)
            {
                if (LJWUSB_GetDevicePath(num, ref guid, tempPath))
                {
                    if (IsPathSame(tempPath, devPath))
                    {
                        // open overwrites devWHandle, so the old handle has to be freed first or
                        // it could no longer be released.
                        close();
                        return open(guid, num, ref claimed);
                    }
                }
            }
            return false;
        }
        
        //This perfroms the first step in opening the connection
        public Boolean open(Guid guid, UInt32 devNumber, ref bool claimed)
        {
            bool returnResult = true;
            // Shadows the field; it is copied into this.devPath only after both pipes open, so a
            // failed open keeps the old path.
            byte[] devPath = new byte[260];
            byte pipe0, pipe1;
				
            int tempdevHandle = 0;

            claimed = false;
            Console.WriteLine("Device: open");
            Int32 Open = LJWUSB_OpenDevice(devNumber, ref guid, devPath, ref tempdevHandle);
            if (Open == 0)
            {
                Console.WriteLine("Device: Open failed");
                returnResult = false;
            }
            else if (Open == -1)
            {
                Console.WriteLine("Device: Open failed, already opened");
                claimed = true;
                returnResult = false;
            }
            else
            {
                pipe0 = LJWUSB_PipeOpenPath(Open, 0, 0);
                pipe1 = LJWUSB_PipeOpenPath(Open, 1, 0);
                if (pipe0 == 0 || pipe1 == 0)
                {
                    Console.WriteLine("Device: Open pipe failed");
                    // Stored so that the close below frees the device just opened.
                    this.devHandle = tempdevHandle;
                    this.devWHandle = Open;
                    returnResult = false;
                }
                else
                {
                    this.devHandle = 0;
                    this.devPath = new byte[260];
                    this.localID = -1;
                    this.pipe = new byte[2];

                    this.devHandle = tempdevHandle;
                    this.devWHandle = Open;
                    Array.Copy(devPath, 0, this.devPath, 0, 260);
                    this.localID = -1;

                    this.pipe[0] = pipe0;
                    this.pipe[1] = pipe1;
                    Console.WriteLine("Device: open good");
                    return returnResult;
                }
            }
            //If Failure to Open, close (avoid holding an open device hostage)
            close();
            return returnResult;
        }

        /// <summary>
        /// Sends one 12-byte command carrying codes[0..3], so codes needs at least four bytes, and
        /// a flag byte that is 0x55 when write is true and 0 otherwise. The reply must also be 12
        /// bytes: byte 6 goes to error and bytes 8 to 11 replace codes in place. A short transfer
        /// throws here, and a failed pipe call throws inside write or read.
        /// </summary>
        public void authorizeCodeRW(ref Byte[] codes, bool write, ref int error)
        {
            //End pt 0
            Byte[] writeBuffer = new Byte[12];
            Byte[] readBuffer = new Byte[12];
            writeBuffer[0] = 0;//Checksum8
            writeBuffer[1] = 0xF8;//Command byte
            writeBuffer[2] = 0x03;//Num Data words 
            writeBuffer[3] = 0x37;//Extended command #
            writeBuffer[4] = 0; writeBuffer[5] = 0; writeBuffer[6] = 0; writeBuffer[7] = (byte)(write ? 0x55 : 0x00);
            writeBuffer[8] = codes[0];
            writeBuffer[9] = codes[1];
            writeBuffer[10] = codes[2];
            writeBuffer[11] = codes[3];
            // Checksum8 sums bytes 1 to 5, including the checksum16 just placed in bytes 4 and 5,
            // so every other byte must be set before this call.
            extendedChecksum(ref writeBuffer); //MUST be last
            double byteTransfd = this.write(writeBuffer, 12);
            if (byteTransfd != 12)
                throw (new Exception("Error: did not write all of the buffer(" + byteTransfd + ")"));
            byteTransfd = read(readBuffer, 12);
            if (byteTransfd != 12)
                throw (new Exception("AuthorizeCode Error: did not read all of the buffer (" + byteTransfd + ")"));
            error = readBuffer[6];
            for (int i = 0; i < 4; i++)
                codes[i] = readBuffer[8 + i];
        }

        /// <summary>
        /// Returns the count the native call reports, which may be less than size; a false result
        /// throws with the Win32 last error code and its message.
        /// </summary>
        public virtual UInt32 write(Byte[] buf, UInt32 size)
        {
            UInt32 returnResult = 0;
            if (!LJWUSB_PipeWriteTimeout(this.devWHandle, this.pipe[0], buf, size, ref returnResult, 1000))
                throw (new Exception("Device: write failed\r\nWindows error " + Marshal.GetLastWin32Error() + " : " + (new Win32Exception(Marshal.GetLastWin32Error())).Message));
            return returnResult;
        }

        /// <summary>
        /// Callers use the returned count to tell reply kinds apart.
        /// </summary>
        public virtual UInt32 read(Byte[] buf, UInt32 size)
        {
            UInt32 returnResult = 0;
            if (!LJWUSB_PipeReadTimeout(this.devWHandle, this.pipe[1], buf, size, ref returnResult, 1000))
                throw (new Exception("Device: read failed\r\nWindows error " + Marshal.GetLastWin32Error() + " : " + (new Win32Exception(Marshal.GetLastWin32Error())).Message));
            return returnResult;
        }

        /// <summary>
        /// An exception from the native free is only logged, so close does not throw from it.
        /// </summary>
        public virtual void close()
        {
            try
            {
                if (this.devWHandle != 0 && this.devWHandle != -1)
                {
                    Console.WriteLine("Device: close");
                    LJWUSB_Free(this.devWHandle, ref this.devHandle);
                    this.devWHandle = 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        //Checksum Functions
        public void normalChecksum(ref Byte[] b)
        {
            b[0] = normalChecksum8(b);
        }

        /// <summary>
        /// Example: data bytes summing to 0x0345 give b[4] = 0x45 and b[5] = 0x03, and then byte 0
        /// gets checksum8 of bytes 1 to 5.
        /// </summary>
        public void extendedChecksum(ref Byte[] b)
        {
            Byte[] ba = extendedChecksum16(b);
            b[4] = ba[0];
            b[5] = ba[1];
            b[0] = extendedChecksum8(b);
        }

        //Checksum Functions
        public byte normalChecksum8(Byte[] b)
        {
            // Starts at index 1 so that byte 0, where the result goes, is not summed.
            int i = 1;
            UInt16 data = 0;
            for (; i < b.Length; i++)
            {
                data += b[i];
            }
            // Folds the carry back into the low byte twice; a sum of 496 (0x1F0) gives 496 - 256 +
            // 1 = 241, and the second fold finds no carry.
            UInt16 dataB = (UInt16)(data / 256);
            data = (UInt16)(data - dataB * 256 + dataB);
            dataB = (UInt16)(data / 256);
            return (byte)(data - dataB * 256 + dataB);
        }
        
        // b = bytes array
        public byte[] extendedChecksum16(Byte[] b)
        {
            byte[] array = new byte[2];
            // Sums only the data area from index 6 onward, so header bytes 4 and 5, which receive
            // this result, never affect it; the sum wraps at 65536.
            int i = 6;
            UInt16 data = 0;
            for (; i < b.Length; i++)
            {
                data += b[i];
            }

            array[0] = (byte)(data & 0xFF);
            array[1] = (byte)((data / 256) & 0xFF);

            return array;
        }

        // b = bytes array
        public byte extendedChecksum8(Byte[] b)
        {
            // Covers only header bytes 1 to 5, which must already include checksum16.
            uint i = 1;
            uint data = 0;
            for (; i < 6; i++)
            {
                data += b[i];
            }
            // Same two folds as normalChecksum8; five bytes sum to at most 1275, which folds to
            // 1275 - 1024 + 4 = 255.
            uint dataB = (UInt16)(data / 256);
            data = (UInt16)(data - dataB * 256 + dataB);
            dataB = (UInt16)(data / 256);
            return (byte)(data - dataB * 256 + dataB);

        }
    }
}
