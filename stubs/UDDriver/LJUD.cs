// Stand-in for the UD driver (namespace LabJack.LabJackUD, class LJUD), which does not exist here.
// It holds only the members VelleTor calls and no device of its own: each call is answered by the
// device stand-in (stubs/DeviceSim) over loopback TCP, on the port in VELLETOR_SIM_PORT (default 52399).
// Errors throw, as the callers' catch blocks expect.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace LabJack.LabJackUD
{
	public class LJUD
	{
		public enum DEVICE { U3 = 3, UE9 = 9 }
		public enum CONNECTION { USB = 0, ETHERNET = 1 }
		public enum CHANNEL { BOOTLOADER_VERSION = 5, HARDWARE_VERSION = 6 }

		// The IO types and channels this replacement understands; VelleTor's LJUD_Constants holds the same numbers.
		const int IO_GET_CONFIG = 1000, IO_RAW_OUT = 1100, IO_RAW_IN = 1101;
		static readonly string[] configNames = { "", "firmware", "comm", "control", "serial", "bootloader", "hardware" };

		static readonly object simLock = new object();
		static TcpClient sim;
		static StreamReader simIn;
		static readonly Dictionary<int, List<int>> requests = new Dictionary<int, List<int>>();
		static readonly Dictionary<string, double> results = new Dictionary<string, double>();

		public static double GetDriverVersion()
		{
			// Fixed in this stub; the real driver returns the version of the UD driver that is
			// installed.
			return 2.01;
		}

		public static void ListAll(DEVICE deviceType, CONNECTION connectionType, ref int numFound, int[] serialNumbers, int[] localIDs, double[] addresses)
		{
			numFound = 0;
			foreach (string device in Ask("LIST " + deviceType).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] parts = device.Split(':');
				serialNumbers[numFound] = (int)uint.Parse(parts[0]);
				localIDs[numFound] = int.Parse(parts[1]);
				numFound++;
			}
		}

		public static void OpenLabJack(DEVICE deviceType, CONNECTION connectionType, string address, bool firstFound, ref int handle)
		{
			handle = int.Parse(Ask("UDOPEN " + deviceType + " " + connectionType + " " + address + " " + firstFound));
		}

		public static void eGet(int handle, int ioType, int channel, ref double value, int x1)
		{
			// Only config reads pass here; the real eGet takes many more IO types.
			if (ioType != IO_GET_CONFIG || channel <= 0 || channel >= configNames.Length)
				throw new Exception("Invalid IO type or channel " + ioType + ", " + channel);
			value = double.Parse(Ask("CONFIG " + handle + " " + configNames[channel]), CultureInfo.InvariantCulture);
		}

		public static void eGet(int handle, int ioType, int channel, ref double value, byte[] x1)
		{
			if (ioType == IO_RAW_OUT)
			{
				Ask("WRITE " + handle + " " + BitConverter.ToString(x1, 0, (int)value).Replace("-", ""));
			}
			else if (ioType == IO_RAW_IN)
			{
				string reply = Ask("READ " + handle);
				int count = Math.Min(reply.Length / 2, (int)value);
				for (int i = 0; i < count; i++)
					x1[i] = Convert.ToByte(reply.Substring(2 * i, 2), 16);
				value = count;
			}
			else
				throw new Exception("Invalid IO type " + ioType);
		}

		public static void AddRequest(int handle, int ioType, int channel, double value, int x1, double userData)
		{
			if (ioType != IO_GET_CONFIG)
				throw new Exception("Invalid IO type " + ioType);
			lock (requests)
			{
				if (!requests.ContainsKey(handle))
					requests[handle] = new List<int>();
				requests[handle].Add(channel);
			}
		}

		public static void AddRequest(int handle, int ioType, CHANNEL channel, double value, int x1, double userData)
		{
			AddRequest(handle, ioType, (int)channel, value, x1, userData);
		}

		public static void GoOne(int handle)
		{
			List<int> channels;
			lock (requests)
			{
				if (!requests.TryGetValue(handle, out channels))
					throw new Exception("No requests for handle " + handle);
				requests.Remove(handle);
			}
			foreach (int channel in channels)
			{
				double value = 0;
				eGet(handle, IO_GET_CONFIG, channel, ref value, 0);
				lock (results)
					results[handle + " " + channel] = value;
			}
		}

		public static void GetResult(int handle, int ioType, int channel, ref double value)
		{
			lock (results)
			{
				if (ioType != IO_GET_CONFIG || !results.TryGetValue(handle + " " + channel, out value))
					throw new Exception("No result for handle " + handle + ", channel " + channel);
			}
		}

		public static void GetResult(int handle, int ioType, CHANNEL channel, ref double value)
		{
			GetResult(handle, ioType, (int)channel, ref value);
		}

		/// <summary>
		/// Sends one request line to the device stand-in and returns its reply line. A reply that
		/// starts with ERR throws. A broken connection (the stand-in restarted) is opened again once.
		/// </summary>
		static string Ask(string request)
		{
			lock (simLock)
			{
				string reply = null;
				for (int attempt = 0; reply == null; attempt++)
				{
					try
					{
						if (sim == null)
						{
							string port = Environment.GetEnvironmentVariable("VELLETOR_SIM_PORT");
							sim = new TcpClient("127.0.0.1", string.IsNullOrEmpty(port) ? 52399 : int.Parse(port));
							simIn = new StreamReader(sim.GetStream(), Encoding.ASCII);
						}
						byte[] line = Encoding.ASCII.GetBytes(request + "\n");
						sim.GetStream().Write(line, 0, line.Length);
						reply = simIn.ReadLine();
					}
					catch (Exception e)
					{
						if (attempt > 0)
							throw new Exception("Device stand-in not reachable: " + e.Message);
					}
					if (reply == null)
					{
						if (sim != null)
							sim.Close();
						sim = null;
						if (attempt > 0)
							throw new Exception("Device stand-in closed the connection");
					}
				}
				if (reply.StartsWith("ERR"))
					throw new Exception(reply.Substring(3).Trim());
				return reply;
			}
		}
	}
}
