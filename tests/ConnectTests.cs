/*
 * Exercises the connection path: the handshake that BtComms runs against the adapter from Ui.Car,
 * the CommsTest connect screen with its Simulate and Bluetooth choices, and device selection from
 * the list Ui.Devices sets up. It also tests the raw BtComms link against a plain TCP listener
 * registered through Ui.Devices, so the test reads and writes the adapter's side of the link
 * directly. Each test closes the link and stops the car or listener so later tests can reuse the
 * address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FenraLor;
using OpenNETCF.Net;
using Xunit;

public class ConnectTests
{
	/// <summary>
	/// Each row pairs an adapter identity and protocol with its handshake result and last request:
	/// ELM323 ends at 0100, Car-Pal on CAN ends at ATDP with result 5, on PWM at ATMR6B, and v1.00
	/// on KWP with a binary request logged as b130000.
	/// </summary>
	[Theory]
	[InlineData("ELM323 v2.0", "ISO 9141-2", 2, "0100")]
	[InlineData("Car-Pal v2.00", "ISO 15765-4 (CAN 11/500)", 5, "ATDP")]
	[InlineData("Car-Pal v2.00", "SAE J1850 PWM", 2, "ATMR6B")]
	[InlineData("Car-Pal v1.00", "ISO 14230-4 (KWP FAST)", 2, "b130000")]
	public void SavedAdapterIsConnectedAtOnceAndTheHandshakeFitsItsProtocol(string id, string protocol, int nResult, string lastRequest)
	{
		ObdAdapter.Adapter car = Ui.Car("--id", id, "--protocol", protocol);
		BtComms btc = new BtComms();
		try
		{
			Assert.Equal(nResult, Ui.Handshake(btc));
			Assert.Equal("ATZ", car.Received.First());
			Assert.Equal(lastRequest, car.Received.Last());
			Assert.True(btc.m_bBtOpened);
		}
		finally
		{
			// Runs even when an assertion fails, so a failed row does not leave the link or car
			// running for the next row.
			btc.Close();
			car.Stop();
		}
	}

	[Fact]
	public void SimulateChosenDuringTheHandshakeEndsIt()
	{
		ObdAdapter.Adapter car = Ui.Car("--no-ecu");
		BtComms btc = new BtComms();
		// A known address lets the connect screen start the handshake without a device choice.
		btc.m_strBtAddr = Ui.AdapterAddress;
		int nResult = 0;
		CommsTest comtest = new CommsTest(r => nResult = r, btc);
		// Simulate is clicked once 0100 has been sent, while the handshake is still waiting on an
		// ECU that never answers.
		Ui.Script(() => comtest.ShowDialog(),
			() => car.Received.Contains("0100") && Ui.Click(comtest, "Connect", "Simulate"));
		// The thread that took the adapter's replies ends with the screen, before the ECU answers.
		Thread receiver = (Thread)typeof(CommsTest).GetField("m_thdRx", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(comtest);
		// The receiving thread must end within 500 ms of the screen closing.
		Assert.True(Ui.WaitUntil(() => !receiver.IsAlive, 500));
		comtest.Dispose();
		btc.Close();
		car.Stop();
		// Choosing Simulate reports 3.
		Assert.Equal(3, nResult);
	}

	[Fact]
	public void FirstRunChoosesTheAdapterFromTheBondedOrDiscoveredDevices()
	{
		Ui.Devices(Ui.AdapterAddress + ",OBDII,1,no");
		BtDevSelection none = new BtDevSelection(new BtComms().m_bc, a => { });
		Assert.False(none.Menu.MenuItems[1].MenuItems[1].Enabled);
		none.Dispose();

		ObdAdapter.Adapter car = Ui.Car();
		// Device entries are address, name, port and a yes/no flag; only the entry marked yes is
		// listed at first (nListed 1), and Find More adds the headset, giving 2.
		Ui.Devices(Ui.AdapterAddress + ",OBDII," + car.Port + ",yes", "00126F0A1B2D,Headset,1,no");
		BtComms btc = new BtComms();
		// An empty address makes the Bluetooth choice open device selection instead of connecting
		// directly.
		btc.m_strBtAddr = "";
		int nResult = 0, nListed = 0;
		CommsTest comtest = new CommsTest(r => nResult = r, btc);
		Ui.Script(() => comtest.ShowDialog(),
			() => Ui.Click(Ui.Open<CommsTest>(), "Connect", "Bluetooth"),
			() => (nListed = Ui.Open<BtDevSelection>()?.Controls.OfType<ComboBox>().First().Items.Count ?? 0) > 0,
			() => Ui.Click(Ui.Open<BtDevSelection>(), "Menu", "Find More"),
			() => Ui.Open<BtDevSelection>().Controls.OfType<ComboBox>().First().Items.Count == 2,
			() => Ui.Click(Ui.Open<BtDevSelection>(), "Menu", "Connect"));
		btc.Close();
		car.Stop();
		Assert.Equal(1, nListed);
		Assert.Equal(2, nResult);
		// The chosen device's address is kept on the BtComms.
		Assert.Equal(Ui.AdapterAddress, btc.m_strBtAddr);
	}

	[Fact]
	public void AnEcuThatNeverAnswersGivesResult80AfterThreeTries()
	{
		ObdAdapter.Adapter car = Ui.Car("--no-ecu");
		BtComms btc = new BtComms();
		Assert.Equal(80, Ui.Handshake(btc));
		btc.Close();
		car.Stop();
		// Three tries of 0100 with no answer end the handshake with 80.
		Assert.Equal(3, car.Received.Count(r => r == "0100"));
	}

	[Fact]
	public void LinkDeliversWholeTextRepliesBinaryRepliesAndSilence()
	{
		// Port 0 lets the system pick a free port, which is then registered as the adapter's port.
		TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
		peer.Start();
		Ui.Devices(Ui.AdapterAddress + ",OBDII," + ((IPEndPoint)peer.LocalEndpoint).Port + ",yes");
		BtComms btc = new BtComms();
		List<string> replies = new List<string>();
		btc.datarcvd = r => { lock (replies) replies.Add(r); };
		btc.m_bc.Connect(new BluetoothEndPoint(BluetoothAddress.Parse(Ui.AdapterAddress), btc.ServiceGuid));
		Assert.True(btc.OpenBluetooth());
		NetworkStream s = peer.AcceptTcpClient().GetStream();
		byte[] buf = new byte[16];
		int n;

		btc.ActivateRx();
		// Text requests go out with a carriage return added, as the 5 bytes "0100\r" read below
		// show.
		btc.Write("0100");
		for (n = 0; n < 5; )
			n += s.Read(buf, n, 5 - n);
		Assert.Equal("0100\r", Encoding.ASCII.GetString(buf, 0, 5));
		s.Write(Encoding.ASCII.GetBytes("41 00 BE"), 0, 8);
		Thread.Sleep(100);
		// A reply split across two writes 100 ms apart must still reach datarcvd as one string.
		s.Write(Encoding.ASCII.GetBytes(" 1F B8 10 \r\r>"), 0, 13);
		Assert.True(Ui.WaitUntil(() => replies.Count == 1));
		Assert.Equal("41 00 BE 1F B8 10 \r\r>", replies[0]);

		// Only the three bytes 13 00 00 reach the peer, as the read below confirms.
		btc.Write(new byte[] { 0x13, 0x00, 0x00, 0x00 }, 3, 3);
		for (n = 0; n < 3; )
			n += s.Read(buf, n, 3 - n);
		Assert.Equal(new byte[] { 0x13, 0x00, 0x00 }, buf.Take(3));
		s.Write(new byte[] { 0x13, 0x00 }, 0, 2);
		Thread.Sleep(100);
		s.Write(new byte[] { 0x00 }, 0, 1);
		Assert.True(Ui.WaitUntil(() => replies.Count == 2));
		// Binary replies are delivered as "b" plus two hex digits per byte, so 13 00 00 becomes
		// "b130000", even when the bytes arrive in two writes.
		Assert.Equal("b130000", replies[1]);

		// A binary reply longer than the 8 bytes kept is delivered as its first 8.
		btc.Write(new byte[] { 0x13, 0x00, 0x00 }, 3, 3);
		for (n = 0; n < 3; )
			n += s.Read(buf, n, 3 - n);
		s.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, 0, 10);
		Assert.True(Ui.WaitUntil(() => replies.Count == 3));
		Assert.Equal("b0102030405060708", replies[2]);

		btc.ActivateRx();
		btc.Write("0101");
		// With no answer, an empty reply is delivered once the guard timer expires, within 9
		// seconds.
		Assert.True(Ui.WaitUntil(() => replies.Count == 4, 9000));
		Assert.Equal("", replies[3]);

		// A reply that comes after the guard timer gave up is dropped, and the next one still
		// arrives.
		s.Write(Encoding.ASCII.GetBytes("41 01 00 \r\r>"), 0, 12);
		// Gives the late reply time to arrive and be dropped before the next request is armed.
		Thread.Sleep(200);
		btc.ActivateRx();
		btc.Write("0100");
		s.Write(Encoding.ASCII.GetBytes("41 00 BE \r\r>"), 0, 12);
		Assert.True(Ui.WaitUntil(() => replies.Count == 5));
		Assert.Equal("41 00 BE \r\r>", replies[4]);
		btc.Close();
		peer.Stop();
	}
}
