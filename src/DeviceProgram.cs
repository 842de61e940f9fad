using System;
using System.IO;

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
            return 114; //Could not start programming (version # error)
        }

        public virtual void close()
        {
        }
    }
}
