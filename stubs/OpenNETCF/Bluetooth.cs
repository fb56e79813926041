// Stand-in for OpenNETCF's Bluetooth classes, with only the members FenraLor calls.
// The radio is replaced by loopback TCP. The file named by the BT_DEVICES environment variable
// (else BtDevices.txt beside this assembly) lists the devices in range, one a line:
//   address (12 hex digits),name,loopback port,yes|no (bonded)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using OpenNETCF.Net.Bluetooth;

namespace OpenNETCF.Net
{
	public class BluetoothAddress
	{
		private long address;

		public BluetoothAddress(long address)
		{
			this.address = address;
		}

		public static BluetoothAddress Parse(string s)
		{
			return new BluetoothAddress(Convert.ToInt64(s, 16));
		}

		public override string ToString()
		{
			return address.ToString("X12");
		}
	}

	public class BluetoothEndPoint
	{
		public BluetoothEndPoint(BluetoothAddress address, Guid service)
		{
			Address = address;
		}

		public BluetoothAddress Address { get; private set; }
	}
}

namespace OpenNETCF.Net.Bluetooth
{
	public enum RadioMode { Connectable }

	public class BluetoothRadio
	{
		private static BluetoothRadio primary = new BluetoothRadio();

		public static BluetoothRadio PrimaryRadio { get { return primary; } }
		public RadioMode Mode { get; set; }
	}

	public class BluetoothDeviceInfo
	{
		public string DeviceName { get; private set; }
		public BluetoothAddress DeviceID { get; private set; }
		internal int Port;
		internal bool Bonded;

		internal static List<BluetoothDeviceInfo> InRange()
		{
			string file = Environment.GetEnvironmentVariable("BT_DEVICES");
			if (string.IsNullOrEmpty(file))
				file = Path.Combine(Path.GetDirectoryName(typeof(BluetoothDeviceInfo).Assembly.Location), "BtDevices.txt");
			List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();
			if (!File.Exists(file))
				return devices;
			foreach (string line in File.ReadAllLines(file))
			{
				string[] f = line.Split(',');
				if (f.Length < 4 || line.StartsWith("#"))
					continue;
				BluetoothDeviceInfo dev = new BluetoothDeviceInfo();
				dev.DeviceID = BluetoothAddress.Parse(f[0].Trim());
				dev.DeviceName = f[1].Trim();
				dev.Port = int.Parse(f[2].Trim());
				dev.Bonded = f[3].Trim().ToLower() == "yes";
				devices.Add(dev);
			}
			return devices;
		}
	}
}

namespace OpenNETCF.Net.Sockets
{
	public class BluetoothClient
	{
		private TcpClient client;

		public BluetoothDeviceInfo[] BondedDevices
		{
			get { return BluetoothDeviceInfo.InRange().FindAll(d => d.Bonded).ToArray(); }
		}

		public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices)
		{
			List<BluetoothDeviceInfo> devices = BluetoothDeviceInfo.InRange();
			return devices.GetRange(0, Math.Min(maxDevices, devices.Count)).ToArray();
		}

		/// <summary>
		/// Throws a SocketException, as the radio would, when the address is not in range or
		/// nothing answers on the device's port.
		/// </summary>
		public void Connect(BluetoothEndPoint ep)
		{
			BluetoothDeviceInfo dev = BluetoothDeviceInfo.InRange().Find(d => d.DeviceID.ToString() == ep.Address.ToString());
			if (dev == null)
				throw new SocketException((int)SocketError.HostUnreachable);
			Close();
			client = new TcpClient();
			client.Connect("127.0.0.1", dev.Port);
		}

		public Stream GetStream()
		{
			if (client == null)
				throw new InvalidOperationException("Not connected");
			return new LinkStream(client.Client);
		}

		public void Close()
		{
			if (client != null)
				client.Close();
			client = null;
		}
	}

	/// <summary>
	/// A serial link whose far end has gone fails its reads, as the radio's stream does, rather
	/// than reading nothing for ever.
	/// </summary>
	internal class LinkStream : NetworkStream
	{
		public LinkStream(Socket socket) : base(socket, false) { }

		public override int Read(byte[] buffer, int offset, int count)
		{
			int n = base.Read(buffer, offset, count);
			if (n == 0)
				throw new IOException("The Bluetooth link was lost");
			return n;
		}
	}
}
