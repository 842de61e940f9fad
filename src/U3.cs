/*
 * Finds and identifies a U3 among devices listed under one GUID, relying on the Device base class
 * for opening, reading, writing and checksums. open steps through device indices and keeps either
 * the first that opens or the one whose local ID matches. getDeviceInfo sends a fixed 26-byte
 * command and decodes the reply. A full reply yields versions, local ID and serial number, while a
 * short reply marks bootloader-only mode. reopen reconnects and refreshes this info without
 * clearing the cached fields first.
 */
using System;

namespace VelleTor
{
    /// <summary>
    /// Provides specialized interaction with the U3.
    /// </summary>
    public class U3 : Device 
    {
        /// <summary>
        /// This GUID is used by Windows for USB HID drivers.
        /// </summary>
        public static Guid GUID = new Guid(0x2F11CBBE, 0x0C16, 0x4EB2, 0x8C, 0x80, 0x23, 0xB5, 0x80, 0x89, 0xA4, 0xF9);

        /// <summary>
        /// Versions are decoded as major plus minor/100 and stay 0 until a full reply arrives,
        /// apart from hwVersion, which the short reply also sets.
        /// </summary>
        public double fwVersion;
        public double blVersion;
        public double hwVersion;
        public bool inIntermediate;
        

        public U3()
        {
            inIntermediate = false;
            fwVersion = 0;
            hwVersion = 0;
            blVersion = 0;            
        }

        public bool reopen(ref bool claimed)
        {
            if (reopen(GUID, ref claimed))
            {
                // Passing false keeps the earlier cached values if this exchange fails, rather
                // than resetting them first.
                if (!getDeviceInfo(false))
                {
                    System.Console.WriteLine("U3: reopen - get dev info failed");
                    return false;
                }
                return true;
            }
            else
                return false;
 
        }

        /// <summary>
        /// Opens the first U3 found, or the U3 with the given local ID.
        /// </summary>
        public bool open(uint localID, bool firstFound, ref bool claimed)
        {
            //Getting number of u3s
            uint numDevices = Device.GetDevCount(GUID);
            

            // Every successful return clears claimed, so it only matters when no device matched.
            // It becomes true if any attempt reported a claim.
            claimed = false;
            bool claimedException = false;

            //try to open each U3
            for (uint i = 0; i < numDevices; i++)
            {                
                // A device that opens but cannot be identified, or has the wrong local ID, is
                // closed so that the next index can be tried.
                if (open(GUID, i, ref claimedException) == true)
                {
                    // In first-found mode the result of getDeviceInfo is ignored, so a device that
                    // answers badly is still returned as opened.
                    if (firstFound == true)
                    {
                        getDeviceInfo();
                        claimed = false;
                        return true;
                    }

                    if (getDeviceInfo() == true)
                    {
                        if (this.localID == localID)
                        {
                            claimed = false;
                            return true;
                        }
                        else
                        {
                            close();
                        }
                    }
                    else
                    {
                        close();
                    }
                }
                if (claimedException == true)
                    claimed = true;
            }
            return false;
        }

        public bool getDeviceInfo()
        {
            return getDeviceInfo(true);
        }

        public bool getDeviceInfo(bool updateAll)
        {
            //all feature reports should be 38 bytes long (1 for ID, 38 for data)
            //can't read 39 bytes though, 38 is max data allowed
            byte[] resp = new byte[38];
            byte[] buffer = new byte[26];

            byte[] extChecksum = new byte[3];
            uint aRead = 0;

            if (updateAll == true)
            {
                // Clearing first means a failed query leaves localID at -1 and the serial number
                // at 0 rather than at older values.
                inIntermediate = false;
                fwVersion = 0;
                hwVersion = 0;
                blVersion = 0;
                localID = -1;
                serialNumber = 0;
            }

            //8 byte command length
            buffer[1] = 0xF8;
            // Bytes 1 to 3 form the command header. A valid full reply must carry 248, 16 and 8 in
            // those positions.
            buffer[2] = 0x0A;
            buffer[3] = 0x08;
            for (int i = 6; i < 26; i++)
                buffer[i] = 0x00;

            extendedChecksum(ref buffer);

            write(buffer, 26);
            // The number of bytes read picks the parse: 38 means full info, 8 means bootloader
            // mode, and any other count fails.
            aRead = read(resp, 38);

            //SHOULD GET 38 RETURN
            if (aRead == 38)
            {
                // The received checksum bytes at 0, 4 and 5 are saved, then recomputed in place
                // over resp. Any difference rejects the reply.
                extChecksum[0] = resp[0];
                extChecksum[1] = resp[4];
                extChecksum[2] = resp[5];
                extendedChecksum(ref resp);
                if (extChecksum[0] != resp[0] || extChecksum[1] != resp[4] || extChecksum[2] != resp[5])
                    return false;              

                if (resp[1] != 248 || resp[2] != 16 || resp[3] != 8)
                    return false;

                System.Console.WriteLine("U3 HW Variations:  " + Convert.ToBoolean(resp[37]));

                inIntermediate = false;
                localID = resp[21];
                // For example, byte 10 = 1 and byte 9 = 20 give 1.20.
                fwVersion = resp[10] + resp[9] / 100.0;
                blVersion = resp[12] + resp[11] / 100.0;
                hwVersion = resp[14] + resp[13] / 100.0;

                // The serial number is little-endian in bytes 15 to 18, so the bytes 0x78, 0x56,
                // 0x34 and 0x12 give 0x12345678.
                serialNumber = ((uint)resp[18] << 24) + ((uint)resp[17] << 16) + ((uint)resp[16] << 8) + ((uint)resp[15]);



                
                return true;
            }

            //SHOULD BE IN INTERMEDIATE (BOOTLOADER ONLY CONFIGURATION) AND 8 BYTE RESPONSE
            if (aRead == 8)
            {
                extChecksum[0] = resp[0];
                extChecksum[1] = resp[4];
                extChecksum[2] = resp[5];
                extendedChecksum(ref resp);
                if (extChecksum[0] != resp[0] || extChecksum[1] != resp[4] || extChecksum[2] != resp[5])
                    return false;

                if (resp[3] != 0x22)
                    return false;

                // This flag is set before the signature check, so an unknown signature returns
                // false but leaves inIntermediate true.
                inIntermediate = true;

                if (resp[6] == 0x99 && resp[7] == 0x66)
                {
                    System.Console.WriteLine("in intermediate mode");
                    hwVersion = 1.20;
                }
                else if (resp[6] == 0x55 && resp[7] == 0xAA)
                {
                    System.Console.WriteLine("In intermediate mode for u3b");
                    hwVersion = 1.21;
                }
                else if (resp[6] == 0x5A && resp[7] == 0xA5)
                {
                    System.Console.WriteLine("In intermediate mode for u3c");
                    hwVersion = 1.30;
                }
                else
                    return false;

                return true;
            }
            return false;
        }

    }
}
