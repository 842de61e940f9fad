using System;
using System.IO;
using LabJack.LabJackUD;

namespace VelleTor
{
    /** @brief Low level communication and functionality with the hardware.
     */
    public class DeviceProgram
    {
        public int localID;

        public string errorMsg;
        /// <summary>
        /// Text added to a message when selecting by local ID fails and the first-found option
        /// could work instead.
        /// </summary>
        public string firstFoundRetryMsg = "Select the \"Use First Found\" connection option and Program again.";
        public bool isProgramming;
        /// <summary>
        /// The UD driver's handle of the same device, which VelleTor passes to eGet and AddRequest.
        /// </summary>
        public int handle;

        protected Object sender;

        /// <summary>
        /// Default for subclasses that do not support connecting: returns code 3, "Unable to
        /// connect".
        /// </summary>
        public virtual int connect()
        {
            return 3; //Unable to connect
        }
        
        /// <summary>
        /// Default for subclasses that do not override it: returns code 114, so programming never
        /// starts.
        /// </summary>
        public virtual int program(FileInfo programFile, Object sender)
        {
            return ErrorCode.ERR_TYPE; //Could not start programming (version # error)
        }

        public virtual void close()
        {
        }

        /// <summary>
        /// Gets the UD driver's handle once the device is open: over USB by the serial number the
        /// device reported, over Ethernet by IP address. A failed UD open is only logged, because a
        /// U3 left in intermediate mode answers no UD query and is still programmed.
        /// </summary>
        protected void openUD(LJUD.DEVICE deviceType, bool ethernet, string address)
        {
            try
            {
                LJUD.OpenLabJack(deviceType, ethernet ? LJUD.CONNECTION.ETHERNET : LJUD.CONNECTION.USB, address, false, ref handle);
            }
            catch (Exception e)
            {
                Console.WriteLine("DeviceProgram: UD open failed: " + e.Message);
            }
        }
    }
}
