// Stand-in for the U3 and UE9 devices that VelleTor reads and programs: no device exists here.
// It holds the devices of a device list file (stubs/devices.txt by default), answers every packet the
// project's device classes send, and keeps each device's mode, flash and versions while it runs.
// Its clients are the two library stand-ins (stubs/usb for LabJackWUSB.dll, stubs/UDDriver for the UD
// driver), one text line each way over loopback TCP, on the port in VELLETOR_SIM_PORT (default 52399).
// A UE9 with ip= also answers its packets, unframed, on that address at TCP port 52360.
// Authorization codes are stored and returned as given, never computed.
//
// Device list, one device a line:  U3 serial localID firmware bootloader hardware [options]
//                                  UE9 serial localID comm control bootloader hardware [options]
// options: ip=127.0.0.N, codes=a,b,c,d, intermediate (U3 in intermediate mode, UE9 control in flash mode)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceSim
{
	public class SimDevice
	{
		public string type, ip, path;
		public uint serial;
		public int localID;
		// versions in hundredths: 130 is 1.30
		public int firmware, comm, control, bootloader, hardware;
		public byte[] codes = new byte[4];
		// U3: intermediate mode; UE9: control in flash mode
		public bool intermediate;
		public byte[] flash = new byte[0x20000], boot = new byte[0x10000];
		public bool[] written = new bool[0x20000], bootWritten = new bool[0x10000];
		public MemoryStream commFile = new MemoryStream();
	}

	public class Simulator
	{
		static readonly Dictionary<uint, string> usbTypes = new Dictionary<uint, string> { { 0x2F11CBBE, "U3" }, { 537909792, "UE9" } };
		public const int UE9_PORT = 52360;

		readonly List<SimDevice> devices = new List<SimDevice>();
		readonly Dictionary<int, SimDevice> handles = new Dictionary<int, SimDevice>();
		readonly Dictionary<int, byte[]> replies = new Dictionary<int, byte[]>();
		readonly List<TcpListener> listeners = new List<TcpListener>();
		readonly List<Socket> clients = new List<Socket>();
		int nextHandle = 1;

		public Simulator(string deviceList)
		{
			foreach (string raw in File.ReadAllLines(deviceList))
			{
				string[] f = raw.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (f.Length == 0 || f[0].StartsWith("#"))
					continue;
				SimDevice d = new SimDevice { type = f[0].ToUpper(), serial = uint.Parse(f[1]), localID = int.Parse(f[2]) };
				int n = d.type == "U3" ? 6 : 7;
				if (d.type == "U3")
				{
					d.firmware = Version(f[3]); d.bootloader = Version(f[4]); d.hardware = Version(f[5]);
				}
				else
				{
					d.comm = Version(f[3]); d.control = Version(f[4]); d.bootloader = Version(f[5]); d.hardware = Version(f[6]);
				}
				foreach (string option in f.Skip(n))
				{
					if (option.StartsWith("ip="))
						d.ip = option.Substring(3);
					else if (option.StartsWith("codes="))
						d.codes = option.Substring(6).Split(',').Select(byte.Parse).ToArray();
					else if (option == "intermediate")
						d.intermediate = true;
				}
				d.path = "/sim/usb/" + d.type + "/" + d.serial;
				devices.Add(d);
				handles[1000 + devices.Count - 1] = d;
			}
		}

		static int Version(string text)
		{
			return (int)Math.Round(double.Parse(text, CultureInfo.InvariantCulture) * 100);
		}

		/// <summary>Listens for the library stand-ins on loopback and for each UE9 on its IP address.</summary>
		public void Start(int port)
		{
			Listen(new IPEndPoint(IPAddress.Loopback, port), ServeClient);
			foreach (SimDevice d in devices.Where(d => d.ip != null))
			{
				SimDevice ue9 = d;
				Listen(new IPEndPoint(IPAddress.Parse(d.ip), UE9_PORT), s => ServeUE9(s, ue9));
			}
		}

		public void Stop()
		{
			lock (listeners)
			{
				foreach (TcpListener l in listeners)
					l.Stop();
				foreach (Socket s in clients)
					s.Close();
				listeners.Clear();
			}
		}

		void Listen(IPEndPoint at, Action<Socket> serve)
		{
			TcpListener listener = new TcpListener(at);
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listener.Start();
			lock (listeners)
				listeners.Add(listener);
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						Socket s = listener.AcceptSocket();
						lock (listeners)
							clients.Add(s);
						new Thread(() => { try { serve(s); } catch (Exception) { } s.Close(); }) { IsBackground = true }.Start();
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
		}

		void ServeClient(Socket s)
		{
			StreamReader input = new StreamReader(new NetworkStream(s), Encoding.ASCII);
			string line;
			while ((line = input.ReadLine()) != null)
			{
				string reply;
				try
				{
					lock (devices)
						reply = Answer(line.Split(' '));
				}
				catch (Exception e)
				{
					reply = "ERR " + e.Message;
				}
				s.Send(Encoding.ASCII.GetBytes(reply + "\n"));
			}
		}

		/// <summary>Reads the UE9's packets from the stream, each as long as its header says, and answers each.</summary>
		void ServeUE9(Socket s, SimDevice d)
		{
			byte[] header = new byte[4];
			while (Fill(s, header, 0, 4))
			{
				int length = (header[1] == 0xF8 || header[1] == 0x78) ? 6 + 2 * header[2] : 4;
				byte[] packet = new byte[length];
				Array.Copy(header, packet, 4);
				if (!Fill(s, packet, 4, length - 4))
					return;
				lock (devices)
					s.Send(Reply(d, packet));
			}
		}

		static bool Fill(Socket s, byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				int n = s.Receive(buffer, offset, count, SocketFlags.None);
				if (n <= 0)
					return false;
				offset += n;
				count -= n;
			}
			return true;
		}

		string Answer(string[] r)
		{
			switch (r[0])
			{
				case "COUNT":
					return UsbDevices(r[1]).Count.ToString();
				case "PATH":
					return UsbDevice(r[1], r[2]).path;
				case "OPEN":
					SimDevice opened = UsbDevice(r[1], r[2]);
					handles[nextHandle] = opened;
					return nextHandle++ + " " + opened.path;
				case "FREE":
					handles.Remove(int.Parse(r[1]));
					replies.Remove(int.Parse(r[1]));
					return "OK";
				case "WRITE":
					byte[] packet = new byte[r[2].Length / 2];
					for (int i = 0; i < packet.Length; i++)
						packet[i] = Convert.ToByte(r[2].Substring(2 * i, 2), 16);
					replies[int.Parse(r[1])] = Reply(Handle(r[1]), packet);
					return "OK";
				case "READ":
					byte[] reply;
					if (!replies.TryGetValue(int.Parse(r[1]), out reply))
						throw new Exception("read timed out");
					replies.Remove(int.Parse(r[1]));
					return BitConverter.ToString(reply).Replace("-", "");
				case "LIST":
					return string.Join(" ", devices.Where(d => d.type == r[1]).Select(d => d.serial + ":" + d.localID));
				case "UDOPEN":
					return UDOpen(r[1], r[2], r[3], r[4] == "True");
				case "CONFIG":
					return Config(Handle(r[1]), r[2]);
			}
			throw new Exception("unknown request " + r[0]);
		}

		List<SimDevice> UsbDevices(string guidData1)
		{
			string type;
			usbTypes.TryGetValue(uint.Parse(guidData1), out type);
			return devices.Where(d => d.type == type).ToList();
		}

		SimDevice UsbDevice(string guidData1, string index)
		{
			List<SimDevice> found = UsbDevices(guidData1);
			int i = int.Parse(index);
			if (i >= found.Count)
				throw new Exception("no device " + index);
			return found[i];
		}

		SimDevice Handle(string handle)
		{
			SimDevice d;
			if (!handles.TryGetValue(int.Parse(handle), out d))
				throw new Exception("unknown handle " + handle);
			return d;
		}

		/// <summary>The UD driver's open: USB by serial number or local ID (or the first found), Ethernet by IP address.</summary>
		string UDOpen(string type, string connection, string address, bool firstFound)
		{
			int index = devices.FindIndex(d => d.type == type && (connection == "ETHERNET" ? d.ip == address
				: firstFound || d.serial.ToString() == address || d.localID.ToString() == address));
			if (index < 0)
				throw new Exception("no " + type + " found at " + address);
			if (devices[index].intermediate)
				throw new Exception("the " + type + " is in intermediate/flash mode");
			return (1000 + index).ToString();
		}

		static string Config(SimDevice d, string name)
		{
			if (d.intermediate)
				throw new Exception("the " + d.type + " is in intermediate/flash mode");
			int value;
			switch (name)
			{
				case "serial": return d.serial.ToString();
				case "firmware": value = d.type == "U3" ? d.firmware : d.control; break;
				case "bootloader": value = d.bootloader; break;
				case "hardware": value = d.hardware; break;
				case "comm": if (d.type != "UE9") goto default; value = d.comm; break;
				case "control": if (d.type != "UE9") goto default; value = d.control; break;
				default: throw new Exception("unknown channel " + name + " for the " + d.type);
			}
			return (value / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
		}

		/// <summary>The device's reply to one packet.</summary>
		public static byte[] Reply(SimDevice d, byte[] p)
		{
			if (p.Length == 4 && p[1] == 0x99)
			{
				// reset: a U3 starts its new firmware in normal mode
				if (d.type == "U3")
				{
					d.intermediate = false;
					TakeVersion(d.flash, d.written, 0x2000, ref d.firmware);
				}
				return (byte[])p.Clone();
			}
			byte command = p.Length > 3 ? p[3] : (byte)0;
			byte[] r = new byte[8];
			r[1] = 0xF8; r[2] = 0x01; r[3] = command;
			bool u3 = d.type == "U3";
			if (p[1] == 0x78 && command == 0x01)
			{
				// UE9 comm config
				r = new byte[38];
				r[1] = 0x78; r[2] = 0x10; r[3] = 0x01;
				r[8] = (byte)d.localID;
				uint serial = d.serial - 0x10000000;
				r[28] = (byte)serial; r[29] = (byte)(serial >> 8); r[30] = (byte)(serial >> 16);
				r[34] = (byte)(d.hardware % 100); r[35] = (byte)(d.hardware / 100);
				r[36] = (byte)(d.comm % 100); r[37] = (byte)(d.comm / 100);
			}
			else if (p[1] == 0x78 && command == 0x10)
			{
				// UE9 comm upgrade page: [6],[7] page, [8] size, [9] 1 on the last page, data from [10]
				r = new byte[10];
				r[1] = 0x78; r[2] = 0x02; r[3] = 0x10; r[6] = p[6]; r[7] = p[7];
				if (p[6] == 0 && p[7] == 0)
					d.commFile.SetLength(0);
				d.commFile.Write(p, 10, Math.Min((int)p[8], p.Length - 10));
				if (p[9] == 1)
				{
					byte[] file = d.commFile.ToArray();
					if (file.Length > 0x2001)
						d.comm = file[0x2000] * 100 + file[0x2001];
					r[9] = 5;
				}
			}
			else if (command == 0x08 && u3)
			{
				if (d.intermediate)
				{
					r[3] = 0x22;
					int hw = d.hardware;
					r[6] = (byte)(hw == 120 ? 0x99 : hw == 121 ? 0x55 : 0x5A);
					r[7] = (byte)(hw == 120 ? 0x66 : hw == 121 ? 0xAA : 0xA5);
				}
				else
				{
					r = new byte[38];
					r[1] = 0xF8; r[2] = 0x10; r[3] = 0x08;
					r[9] = (byte)(d.firmware % 100); r[10] = (byte)(d.firmware / 100);
					r[11] = (byte)(d.bootloader % 100); r[12] = (byte)(d.bootloader / 100);
					r[13] = (byte)(d.hardware % 100); r[14] = (byte)(d.hardware / 100);
					BitConverter.GetBytes(d.serial).CopyTo(r, 15);
					r[21] = (byte)d.localID;
				}
			}
			else if (command == 0x08)
			{
				// UE9 control config
				r = new byte[24];
				r[1] = 0xF8; r[2] = 0x09; r[3] = 0x08;
				if (!d.intermediate)
				{
					r[9] = (byte)(d.control % 100); r[10] = (byte)(d.control / 100);
				}
				r[11] = (byte)(d.bootloader % 100); r[12] = (byte)(d.bootloader / 100);
			}
			else if (command == 0x22)
			{
				// mode switch: CC 33 enters intermediate/flash mode, BB 44 leaves it
				d.intermediate = p[6] == 0xCC;
				if (u3)
				{
					Array.Copy(p, 4, r, 4, 4);
				}
				else if (!d.intermediate)
				{
					TakeVersion(d.flash, d.written, 0x2000, ref d.control);
					TakeVersion(d.boot, d.bootWritten, 0, ref d.bootloader);
				}
			}
			else if (command == 0x20 || command == 0x24)
			{
				int size = u3 ? 512 : 1024;
				Erase(command == 0x20 ? d.flash : d.boot, command == 0x20 ? d.written : d.bootWritten, p[6] * size, size);
			}
			else if (command == 0x21 || command == 0x25)
			{
				int size = u3 ? 32 : 128, offset = p[6] * size * (u3 ? 16 : 8) + p[7] * size;
				bool toBoot = command == 0x25;
				Array.Copy(p, toBoot ? 10 : 8, toBoot ? d.boot : d.flash, offset, size);
				for (int i = 0; i < size; i++)
					(toBoot ? d.bootWritten : d.written)[offset + i] = true;
			}
			else if (command == 0x37)
			{
				// authorization code: [7] 0x55 writes [8..11] first
				if (p[7] == 0x55)
					Array.Copy(p, 8, d.codes, 0, 4);
				r = new byte[12];
				r[1] = 0xF8; r[2] = 0x03; r[3] = 0x37;
				d.codes.CopyTo(r, 8);
			}
			else if (command != 0x23)
			{
				r[6] = 1;
			}
			Checksum(r);
			return r;
		}

		static void Erase(byte[] memory, bool[] written, int start, int size)
		{
			for (int i = start; i < start + size; i++)
			{
				memory[i] = 0xFF;
				written[i] = false;
			}
		}

		/// <summary>Two written bytes (major, minor) become the version, once.</summary>
		static void TakeVersion(byte[] memory, bool[] written, int at, ref int version)
		{
			if (written[at] && written[at + 1])
				version = memory[at] * 100 + memory[at + 1];
			written[at] = written[at + 1] = false;
		}

		/// <summary>The extended checksum, as Device.extendedChecksum computes it.</summary>
		static void Checksum(byte[] b)
		{
			int sum16 = 0;
			for (int i = 6; i < b.Length; i++)
				sum16 += b[i];
			b[4] = (byte)sum16;
			b[5] = (byte)(sum16 >> 8);
			int sum8 = 0;
			for (int i = 1; i < 6; i++)
				sum8 += b[i];
			sum8 = (sum8 & 0xFF) + (sum8 >> 8);
			b[0] = (byte)((sum8 & 0xFF) + (sum8 >> 8));
		}

		public static void Main(string[] args)
		{
			string port = Environment.GetEnvironmentVariable("VELLETOR_SIM_PORT");
			Simulator simulator = new Simulator(args.Length > 0 ? args[0] : "stubs/devices.txt");
			simulator.Start(string.IsNullOrEmpty(port) ? 52399 : int.Parse(port));
			Console.WriteLine("Device stand-in ready: " + simulator.devices.Count + " devices");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
