/*
 * Specializes Device for one device type with a fixed USB interface GUID, adding version, local ID
 * and serial fields that getDeviceInfo fills from a configuration reply. open walks every device
 * index, opens each through the base class and reads its info. It keeps the first device or the
 * one whose local ID matches and closes the rest. reopen finds the same path again and refreshes
 * the info without clearing the old values.
 */
using System;

namespace VelleTor
{
    /** @brief Class for accessing the U6 device on local system.
     *
     */
    public class U6 : Device
    {
        //Format: typedef struct _GUID  {DWORD Data1;WORD Data2;WORD Data3;BYTE Data4[8];} GUID; 
        public static Guid GUID = new Guid((UInt32)2728356156, 41054, 17802, 183, 211, 106, 69, 94, 154, 84, 0);

        /// <summary>
        /// Each version is major + minor / 100, built from two reply bytes.
        /// </summary>
        public double fwVersion;
        public double blVersion;
        public double hwVersion;
        /// <summary>
        /// Set when the 8-byte reply carries the intermediate-mode pair; only hwVersion changes
        /// with it.
        /// </summary>
        public bool inIntermediate;

        public U6()
        {
            fwVersion = 0.0;
            blVersion = 0.0;
            hwVersion = 0.0;
            inIntermediate = false;
        }
        
        /// <summary>
        /// getDeviceInfo(false) keeps the earlier values, so after an intermediate-mode reply the
        /// versions and serial from the previous read remain.
        /// </summary>
        public Boolean reopen(ref bool claimed)
        {
            claimed = false;
            Boolean opened = reopen(U6.GUID, ref claimed);
            if (opened)
            {
                Boolean got = getDeviceInfo(false);
                if (!got)
                {
                    Console.WriteLine("U6: reopen - get dev info failed");
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }    
        }
        
        
        /// <summary>
        /// Indexes are tried in order and the first accepted device is returned. A localID of -1,
        /// left when the info read fails, is compared as a long and so never equals the UInt32
        /// argument. claimed ends true only when no device was accepted and some index reported
        /// being already opened.
        /// </summary>
        public Boolean open(UInt32 localID, Boolean firstFound, ref bool claimed)
        {
            UInt32 count = U6.GetDevCount(U6.GUID);
            claimed = false;
            for (UInt32 i = 0; i < count; i++)
            {
                bool tempClaimed = false;
                if (base.open(U6.GUID, i, ref tempClaimed))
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
            if (updateAll)
            {
                this.inIntermediate = false;
                this.fwVersion = 0.0;
                this.hwVersion = 0.0;
                this.blVersion = 0.0;
                this.localID = -1;
                this.serialNumber = 0;
            }

            // 26 bytes is the 6-byte header plus 0x0A data words of 2 bytes each; a full reply is
            // 38 bytes.
            Byte[] inBuffer = new Byte[26], outBuffer = new Byte[38];
            UInt32 byteTransferred = 0;

            Console.WriteLine("Check if in intermediate mode");
            inBuffer[1] = 0xF8;  //Command byte
            inBuffer[2] = 0x0A;  //Number of data words
            inBuffer[3] = 0x08;  //Extended command number

            for (int j = 6; j < 26; j++)
            {
                inBuffer[j] = 0x00;
            }

            extendedChecksum(ref inBuffer);

            // The written count is not checked; a failed pipe call throws instead.
            write(inBuffer, 26);

            // The reply length picks the case: 38 is a configuration reply, 8 is a short reply,
            // and any other length returns false.
            byteTransferred = read(outBuffer, 38);
            if (byteTransferred == 38)
            {
                this.inIntermediate = false;
                this.localID = outBuffer[21];
                // Example: 1 in byte 10 and 45 in byte 9 give 1.45.
                this.fwVersion = outBuffer[10] + outBuffer[9] / 100.0;
                this.blVersion = outBuffer[12] + outBuffer[11] / 100.0;
                this.hwVersion = outBuffer[14] + outBuffer[13] / 100.0;
                // Little-endian in bytes 15 to 18: the bytes 0x78, 0x56, 0x34 and 0x12 give
                // 0x12345678.
                this.serialNumber = ((UInt32)outBuffer[18] << 24) + ((UInt32)outBuffer[17] << 16) + ((UInt32)outBuffer[16] << 8) + (UInt32)outBuffer[15];
                return true;
            }
            else if (byteTransferred == 8)
            {
                if (outBuffer[3] != 0x22)//Errored Command
                    throw (new Exception("U6_Config read (8) wrong command bytes"));
                else if (outBuffer[6] == 0xa6 && outBuffer[7] == 0x6a) //Intermediate Mode
                {
                    Console.WriteLine("in intermediate mode");
                    this.inIntermediate = true;
                    this.hwVersion = 2;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
    }
}
