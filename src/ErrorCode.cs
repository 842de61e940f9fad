/*
 * Turns the program's numeric status codes into the messages shown to the user and names the codes
 * that other classes compare against. Every toString call stores its argument in the static
 * lastError, whether or not a case exists for it. Codes fall in bands: 1 to 19 for connection and
 * file errors, 100 to 132 for programming results and failures, 140 to 172 for mismatched upgrade
 * files and unknown hardware versions, 200 for success, 660 to 671 for authorization and
 * prerequisite versions, and then 700, 4000 and 9999.
 */
using System;

namespace VelleTor
{
    public class ErrorCode
    {
        /// <summary>
        /// Shared by all callers; each toString call sets it and each constructor call resets it to
        /// 0, so creating any ErrorCode clears the last code recorded anywhere.
        /// </summary>
        public static int lastError;

        // The named codes VelleTor compares with; each has its text in toString.
        public const int NOERROR = 0;
        /// <summary>
        /// RESET holds 100, whose text is "Programming done", so code that tests for RESET is
        /// testing for completed programming.
        /// </summary>
        public const int RESET = 100;
        public const int COULD_NOT_READ_VERSION = 101;
        public const int BAD_TEST = 102;
        public const int BAD_FILENAME = 103;
        public const int DONTPROGRAM = 104;
        public const int COULD_NOT_CONNECT_AFTER_RESET = 107;
        /// <summary>
        /// 114 is the value DeviceProgram.program returns when a subclass does not override it.
        /// </summary>
        public const int ERR_TYPE = 114;
        public const int COULD_NOT_READ_FILENAME = 117;
        public const int SERIAL_READ_ERR = 118;
        public const int BAD_FILENAME_U3 = 119;
        /// <summary>
        /// Only 120 of the multiple-device codes has a name; 121 to 123 have texts but must be used
        /// by value.
        /// </summary>
        public const int MULTIPLE_DEVICES_FOUND = 120;
        /// <summary>
        /// 200 is the success text, while 100 to 102 and 107 report completion with a problem
        /// attached.
        /// </summary>
        public const int GOOD_FIRMWARE = 200;
        public const int AUTHENTICATION_FAIL = 660;
        public const int DEVICENOTAUTHORIZED = 661;
        public const int AUTHENTICATION_FAIL_U3 = 670;
        public const int AUTHENTICATION_FAIL_UE9 = 671;
        /// <summary>
        /// Catch-all code whose text says it is not expected to appear.
        /// </summary>
        public const int UNEXPECTED_ERROR = 9999;

        public ErrorCode()
        {
            lastError = 0;
        }

        /// <summary>
        /// The switch works on the raw value. Gaps such as 20, 109 or 127 fall to the default text,
        /// so a new code needs its own case below and, if other code compares with it, a constant
        /// above.
        /// </summary>
        public static string toString(int error)
        {
            lastError = error;
            switch (error)
            {
                // 0 reads "Working...", so NOERROR is shown as a status still in progress and not
                // as success.
                case 0: return "Working...";
                case 1: return "Unable to make Socket";
                case 2: return "Unable to close Socket";
                // 3 is the value DeviceProgram.connect returns when a subclass does not override
                // it.
                case 3: return "Error : Unable to connect";
                case 4: return "Write Timed Out";
                case 5: return "Read Timed Out";
                case 6: return "CheckSum Error";
                case 7: return "File Open Error";
                case 8: return "File Read Error";
                case 9: return "Bad File Type";
                case 10: return "Non Valid Write Buffer";
                case 11: return "Send command error";
                case 12: return "Receive response error";
                case 13: return "IP Address error";
                case 14: return "Couldn't create file";
                case 15: return "Error upgrading";
                case 16: return "Wrong file created";
                case 17: return "Read Error (Bad checksum)";
                case 18: return "Unknown error";
                case 19: return "Programming failure";
                case 100: return "Programming done";
                case 101: return "Programming done : Could not read version #";
                case 102: return "Programming done : Version #'s do not match";
                case 103: return "Could not read version # (incorrect filename)";
                case 104: return "Programming Cancelled";
                case 105: return "Programming Cancelled (problem with upgrade file)";
                case 106: return "Programming Aborted (problem with upgrade file)";
                case 107: return "Programming done : Could not reconnect to device";
                case 108: return "Programming Cancelled (Incorrect intended device in upgrade file)";
			    case 110: return "Error : Could not enter flash mode";
			    case 111: return "Error : Problem during programming (try again)";
    			case 112: return "Error : Problem during programming";
    			case 113: return "Error : Could not start programming";
	    		case 114: return "Error : Could not start programming (version # error)";
		    	case 115: return "Error : Could not start programming (File open error)";
			    case 116: return "Error : Could not start programming (File read error)";
                case 117: return "Error : Could not start programming (Could not read version # from filename)";
			    case 118: return "Error : Could not start programming (Serial # error)";
			    case 119: return "Error : Could not start programming (Bad file name)";
				// Codes 120 to 123 ask the user to disconnect other devices and differ in what
				// made the choice ambiguous: first found, the same local ID, or the same IP
				// address.
				case 120: return "Error : Multiple devices are connected by USB with \"Use first found\" set.  Disconnect the other devices from your computer that you are not upgrading or specify a local ID, and try again.";
				case 121: return "Error : Multiple devices are connected by USB with the same local ID.  Disconnect the other devices from your computer with the same local ID that you are not upgrading and try again.";
				case 122: return "Error : Multiple devices are connected by USB.  Disconnect the other devices from your computer that you are not upgrading, and try again.";
			    case 123: return "Error : Multiple devices detected with the same IP address.  Disconnect the other devices with the same IP address from your network or change the IP addresses, and try again.";
                case 124: return "Error : Could not start programming (Control in flash mode)";
                case 125: return "Error : Problem during programming (error erasing page)";
                case 126: return "Error : Problem during programming (error writing block)";
				case 128: return "Error : Problem during bootloader programming.";
			    case 130: return "Error : Problem creating image from upgrade file";
			    case 131: return "Error : Upgrade file does not contain appropriate data for U3 hardware versions 1.21 - 1.29";
                case 132: return "Error : Upgrade file contains inappropriate data for U3 hardware versions 1.30 - 1.37";
                case 140: return "Error : U3Afirmware upgrade files are for hardware versions 1.20 and below only.  Please use a U3Bfirmware upgrade file.";
                case 141: return "Error : U3Afirmware upgrade files are for hardware versions 1.20 and below only.  Please use a U3Cfirmware upgrade file.";
                case 150: return "Error : U3Bfirmware upgrade files are for hardware versions 1.21 - 1.29 only.  Please use a U3Afirmware upgrade file. ";
                case 151: return "Error : U3Bfirmware upgrade files are for hardware versions 1.21 - 1.29 only.  Please use a U3Cfirmware upgrade file. ";
                case 160: return "Error : U3Cfirmware upgrade files are for hardware versions 1.30 - 1.37 only.  Please use a U3Afirmware upgrade file.";
                case 161: return "Error : U3Cfirmware upgrade files are for hardware versions 1.30 - 1.37 only.  Please use a U3Bfirmware upgrade file.";
                case 170: return "Unknown UE9 hardware version.  Please download and install the latest version of the UD driver for the latest VelleTor version.";
                case 171: return "Unknown U3 hardware version.  Please download and install the latest version of the UD driver for the latest VelleTor version.";
                case 172: return "Unknown U6 hardware version.  Please download and install the latest version of the UD driver for the latest VelleTor version.";
                case 200: return "Programming Successful";
                // 660 and 661 report an authorization or serial number problem before programming,
                // and 662 and 663 report the same problems after programming has succeeded.
                case 660: return "Unauthorized device.  Please contact Example Instruments at https://support.example/contact for assistance.";
                case 661: return "Invalid device serial number.  Please contact Example Instruments at https://support.example/contact for assistance.";
                case 662: return "Programming was successful, but the device is unauthorized.  Please contact Example Instruments at https://support.example/contact for assistance.";
                case 663: return "Programming was successful, but the device has an invalid serial number.  Please contact Example Instruments at https://support.example/contact for assistance.";
                case 670: return "To upgrade to this Firmware version, you must first upgrade your U3 Firmware version to 1.36.";
                case 671: return "To upgrade to this Control version you must first upgrade your UE9 Control version to 1.78.";
                case 700: return "Unable to set the factory default values.";
                // 4000 yields an empty string, so a caller that displays it shows no text.
                case 4000: return "";
                case 9999: return "Non specific error (should not see)";
                // Every value without a case, negatives included, gets this text.
                default: return "Non-Valid Error";
            }
        }

    }
}
