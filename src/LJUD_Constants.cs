namespace VelleTor
{
	/// <summary>
	/// The UD driver's device, connection, IO type and channel numbers that VelleTor passes to it.
	/// </summary>
	public class LJUD_Constants
	{
		/// <summary>
		/// Size of the arrays that ListAll fills.
		/// </summary>
		public const int MAX_NUM_DEVICES = 128;
		/// <summary>
		/// "Use first found": the programs open the first device found for this local ID.
		/// </summary>
		public const int MUST_ENUM = -1;
		/// <summary>
		/// Connection types, passed on as the programs' preference: 0 USB, 1 Ethernet.
		/// </summary>
		public const int CT_USB = 0;
		public const int CT_ETHERNET = 1;
		/// <summary>
		/// Device types, as LJUD.DEVICE numbers them.
		/// </summary>
		public const int dtU3 = 3;
		public const int dtUE9 = 9;

		public const int IO_GET_CONFIG = 1000;
		public const int IO_RAW_OUT = 1100;
		public const int IO_RAW_IN = 1101;

		public const int LJ_chFIRMWARE_VERSION = 1;
		public const int LJ_chCOMM_FIRMWARE_VERSION = 2;
		public const int LJ_chCONTROL_FIRMWARE_VERSION = 3;
		public const int LJ_chSERIAL_NUMBER = 4;
	}
}
