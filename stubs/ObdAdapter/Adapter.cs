// Stand-in for the OBD-II adapter (ELM323 or Car-Pal) and the car behind it: a device, so it is
// not rebuilt, only answered for. It listens on a loopback port and answers as the adapter does:
// no echo, hex bytes separated by spaces, every reply ending in "\r\r>". The car's state comes
// from the command line:
//   --port N          loopback port (default 35000; 0 picks a free one)
//   --id TEXT         the ATZ reply (default "ELM323 v2.0"; a Car-Pal gives e.g. "Car-Pal v1.00")
//   --protocol TEXT   the ATDP reply (default "ISO 9141-2"; a CAN one sends a count byte in 03/07)
//   --mil on|off      the malfunction lamp (default on)
//   --stored CODES    stored codes, comma separated (default P0300,P0420; "" for none)
//   --pending CODES   pending codes (default P0171)
//   --monitors HEX    the last three data bytes of the 0101 reply (default 376520)
//   --pid XX=HEX      the data bytes of mode 01 PID XX; "XX=" answers NO DATA for it
//   --no-ecu          the ECU does not answer: every OBD request gets NO DATA after a second
// Stopping it (Ctrl-C, or Stop() in-process) is how the link goes quiet.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObdAdapter
{
	public class Adapter
	{
		public int Port = 35000;
		public string Id = "ELM323 v2.0";
		public string Protocol = "ISO 9141-2";
		public bool Mil = true;
		public List<int> Stored = ParseCodes("P0300,P0420");
		public List<int> Pending = ParseCodes("P0171");
		public string Monitors = "376520";
		public bool EcuAnswers = true;
		public SortedDictionary<int, string> Pids = new SortedDictionary<int, string> {
			{ 0x04, "66" }, { 0x05, "5A" }, { 0x07, "82" }, { 0x0C, "1AF8" },
			{ 0x0D, "3C" }, { 0x0F, "41" }, { 0x10, "0190" }, { 0x11, "33" } };
		/// <summary>Every request received, in order; a binary one as "b" and its bytes in hex.</summary>
		public List<string> Received = new List<string>();

		private TcpListener listener;
		private TcpClient client;

		public Adapter(string[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				string v = (i + 1 < args.Length) ? args[i + 1] : "";
				switch (args[i])
				{
					case "--port": Port = int.Parse(v); i++; break;
					case "--id": Id = v; i++; break;
					case "--protocol": Protocol = v; i++; break;
					case "--mil": Mil = (v == "on"); i++; break;
					case "--stored": Stored = ParseCodes(v); i++; break;
					case "--pending": Pending = ParseCodes(v); i++; break;
					case "--monitors": Monitors = v; i++; break;
					case "--pid":
						string[] kv = v.Split('=');
						int pid = Convert.ToInt32(kv[0], 16);
						if (kv[1] == "")
							Pids.Remove(pid);
						else
							Pids[pid] = kv[1];
						i++;
						break;
					case "--no-ecu": EcuAnswers = false; break;
					default: throw new ArgumentException("Unknown option " + args[i]);
				}
			}
		}

		/// <summary>"P0300,C0123" to 0x0300 and 0x4123: the letter is the top two bits.</summary>
		private static List<int> ParseCodes(string codes)
		{
			List<int> list = new List<int>();
			foreach (string c in codes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
				list.Add(("PCBU".IndexOf(char.ToUpper(c[0])) << 14) | Convert.ToInt32(c.Substring(1), 16));
			return list;
		}

		public static void Main(string[] args)
		{
			Adapter adapter = new Adapter(args);
			adapter.Start();
			Console.WriteLine("OBD adapter \"{0}\", protocol \"{1}\", on 127.0.0.1:{2}", adapter.Id, adapter.Protocol, adapter.Port);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, Port);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Thread serve = new Thread(Serve);
			serve.IsBackground = true;
			serve.Start();
		}

		public void Stop()
		{
			listener.Stop();
			TcpClient c = client;
			if (c != null)
				c.Close();
		}

		private void Serve()
		{
			try
			{
				while (true)
				{
					client = listener.AcceptTcpClient();
					try
					{
						Talk(client.GetStream());
					}
					catch (IOException) { }
					catch (ObjectDisposedException) { }
					client.Close();
				}
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
		}

		private void Talk(NetworkStream s)
		{
			StringBuilder line = new StringBuilder();
			int b;
			while ((b = s.ReadByte()) != -1)
			{
				if (b == '\r')
				{
					string cmd = line.ToString().ToUpperInvariant();
					line.Length = 0;
					Log(cmd);
					byte[] reply = Encoding.ASCII.GetBytes(Answer(cmd) + "\r\r>");
					s.Write(reply, 0, reply.Length);
				}
				else if (b < 0x20 && b != '\n' && line.Length == 0)
				{
					// The Car-Pal's 3-byte keep-alive kill: the same 3 bytes come back.
					byte[] msg = { (byte)b, (byte)s.ReadByte(), (byte)s.ReadByte() };
					Log("b" + BitConverter.ToString(msg).Replace("-", ""));
					s.Write(msg, 0, msg.Length);
				}
				else if (b != ' ' && b != '\n')
				{
					line.Append((char)b);
				}
			}
		}

		private void Log(string cmd)
		{
			lock (Received)
				Received.Add(cmd);
			Console.WriteLine("<- " + cmd);
		}

		private static string Spaced(string hex)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i + 1 < hex.Length; i += 2)
				sb.Append(hex.Substring(i, 2)).Append(' ');
			return sb.ToString();
		}

		/// <summary>
		/// Mode 03 or 07: codes three to a frame, padded with 00 00; on CAN a count byte first.
		/// With no codes the ECU does not answer.
		/// </summary>
		private string Codes(string mode, List<int> codes)
		{
			if (codes.Count == 0)
				return "NO DATA";
			StringBuilder sb = new StringBuilder();
			for (int f = 0; f < codes.Count; f += 3)
			{
				sb.Append(f == 0 ? "" : "\r").Append(mode).Append(' ');
				if (Protocol.Contains("CAN"))
					sb.Append(codes.Count.ToString("X2")).Append(' ');
				for (int i = f; i < f + 3; i++)
					sb.Append(Spaced(i < codes.Count ? codes[i].ToString("X4") : "0000"));
			}
			return sb.ToString();
		}

		public string Answer(string cmd)
		{
			if (cmd == "ATZ")
				return Id;
			if (cmd == "ATDP")
				return Protocol;
			if (cmd.StartsWith("AT"))
				return "OK";
			if (!EcuAnswers)
			{
				// The adapter searches the protocols for a while before it gives up.
				Thread.Sleep(1000);
				return "NO DATA";
			}
			switch (cmd)
			{
				case "0100":
					uint map = 0;
					foreach (int pid in Pids.Keys)
						if (pid >= 1 && pid <= 32)
							map |= 0x80000000u >> (pid - 1);
					return "41 00 " + Spaced(map.ToString("X8"));
				case "0101":
					return "41 01 " + Spaced(((Mil ? 0x80 : 0) | Stored.Count).ToString("X2") + Monitors);
				case "03":
					return Codes("43", Stored);
				case "07":
					return Codes("47", Pending);
				case "04":
					Stored.Clear();
					Pending.Clear();
					Mil = false;
					return "44";
			}
			string data;
			if (cmd.Length == 4 && cmd.StartsWith("01") && Pids.TryGetValue(Convert.ToInt32(cmd.Substring(2), 16), out data))
				return "41 " + cmd.Substring(2) + " " + Spaced(data);
			return "NO DATA";
		}
	}
}
