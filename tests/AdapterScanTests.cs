/*
 * Drives the scan screen (Form3) and the fault screen (Form4) against the adapter started by
 * Ui.Car, checking both what the screens show and which requests reach the car. Each test first
 * connects through Ui.Handshake, then reads the shared car's Received log after working a screen.
 * Each test closes the link and stops the car at the end, so the next Connect starts fresh. The
 * tests cover live values across pages, PIDs the car does not serve, fault codes per protocol, a
 * confirmed ECU reset and an adapter that falls silent mid-scan.
 */
using System;
using System.Linq;
using System.Threading;
using FenraLor;
using Xunit;

public class AdapterScanTests
{
	/// <summary>
	/// Replaced by every Connect call; tests read its Received log of requests after driving a
	/// screen.
	/// </summary>
	static ObdAdapter.Adapter car;

	/// <summary>Reaches the ECU through the connect screen, as StartForm does.</summary>
	static BtComms Connect(params string[] args)
	{
		car = Ui.Car(args);
		BtComms btc = new BtComms();
		// The handshake result varies with the adapter and protocol, so any value from 2 to 5
		// counts as a successful connection.
		Assert.InRange(Ui.Handshake(btc), 2, 5);
		return btc;
	}

	[Fact]
	public void ScanScreenShowsTheCarsValuesAndStopsAskingForAnUnservedPid()
	{
		// 0C=0FA0 makes the car answer engine speed with 0x0FA0 = 4000, which the screen shows as
		// 4000 / 4 = 1000 rpm; the empty answer for 0F makes that PID unserved.
		BtComms btc = Connect("--pid", "0C=0FA0", "--pid", "0F=");
		int nResult = 0;
		// The callback records the result the screen reports when it closes.
		Form3 scan = new Form3(r => nResult = r, btc, 2, false);
		scan.Show();
		Assert.True(Ui.WaitUntil(() => Ui.Shown(scan, "1000 rpm") != null && Ui.Shown(scan, "60 km/h") != null && Ui.Shown(scan, "50 °C") != null));
		Ui.Click(scan, "Menu", "Next Page");
		Assert.True(Ui.WaitUntil(() => Ui.Shown(scan, "4.00 g/s") != null && Ui.Shown(scan, "20 %") != null));
		// After another second on the page, PID 0F must still have been requested only once, so a
		// PID that got no answer is not asked again.
		Thread.Sleep(1000);
		Assert.Equal(1, car.Received.Count(r => r == "010F"));
		Ui.Click(scan, "Menu", "Next Page");
		Assert.True(Ui.WaitUntil(() => Ui.Beside(scan, "Speed km/h") == 60 && Ui.Beside(scan, "Distance km") > 0 && Ui.Beside(scan, "Fuel Used l") > 0));
		Ui.Click(scan, "Quit");
		Assert.True(Ui.WaitUntil(() => !scan.Visible));
		btc.Close();
		car.Stop();
		// Quitting normally reports 1.
		Assert.Equal(1, nResult);
	}

	[Fact]
	public void TripFiguresAreDashesWithoutSpeedAndAirFlow()
	{
		// With vehicle speed (0D) and air flow (10) unserved, the trip figures have nothing to be
		// computed from.
		BtComms btc = Connect("--pid", "0D=", "--pid", "10=");
		Form3 scan = new Form3(r => { }, btc, 2, false);
		scan.Show();
		Ui.Click(scan, "Menu", "Next Page");
		Ui.Click(scan, "Menu", "Next Page");
		Assert.True(Ui.WaitUntil(() => car.Received.Contains("010D") && car.Received.Contains("0110")));
		// Gives the trip page time to redraw after those two requests fail.
		Thread.Sleep(500);
		Assert.True(Ui.WaitUntil(() => Ui.Shown(scan, "Trip Computer") != null));
		// NaN is what Ui.Beside returns when the label beside the caption shows dashes rather than
		// a number.
		Assert.True(double.IsNaN(Ui.Beside(scan, "Distance km")));
		Assert.True(double.IsNaN(Ui.Beside(scan, "Fuel Used l")));
		Ui.Click(scan, "Quit");
		Assert.True(Ui.WaitUntil(() => !scan.Visible));
		btc.Close();
		car.Stop();
	}

	[Theory]
	[InlineData("ISO 9141-2", false, "P0300,P0420", "P0171", "P0300", "P0420")]
	[InlineData("ISO 15765-4 (CAN 11/500)", true, "P0300,P0420", "P0171", "P0300", "P0420")]
	[InlineData("ISO 15765-4 (CAN 11/500)", true, "", "C0123", "C0123", "C0123")]
	[InlineData("ISO 14230-4 (KWP FAST)", false, "", "", "P0000", "P0000")]
	public void FaultScreenShowsTheCarsCodes(string protocol, bool bCan, string stored, string pending, string first, string second)
	{
		// The MIL is lit only when there are stored codes, matching the MIL On/Off text checked
		// below.
		BtComms btc = Connect("--protocol", protocol, "--stored", stored, "--pending", pending, "--mil", stored == "" ? "off" : "on");
		Form4 faults = new Form4(btc, false, bCan);
		faults.Show();
		Assert.True(Ui.WaitUntil(() => Ui.Shown(faults, first) != null));
		Assert.NotNull(Ui.Shown(faults, stored == "" ? "MIL Off" : "MIL On"));
		// Counts the stored codes: "P0300,P0420" gives 2, and "" gives 0 because
		// RemoveEmptyEntries drops the single empty piece.
		Assert.NotNull(Ui.Shown(faults, "MIL Codes found: " + stored.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length));
		if (first == "P0000")
			Assert.NotNull(Ui.Shown(faults, "No stored or pending fault codes were found"));
		// Down moves to the next code; with only one code, C0123 stays shown, and with none, P0000
		// stays shown.
		Ui.Key(faults, System.Windows.Forms.Keys.Down);
		Assert.NotNull(Ui.Shown(faults, second));
		Ui.Click(faults, "Done");
		Assert.True(Ui.WaitUntil(() => !faults.Visible));
		btc.Close();
		car.Stop();
	}

	[Fact]
	public void ResetEcuClearsTheCodesOnlyWhenConfirmed()
	{
		BtComms btc = Connect();
		Form4 faults = new Form4(btc, false, false);
		// Counts 0101 requests, so the test can show that polling went on after the reset was
		// refused.
		Func<int> cycles = () => car.Received.Count(r => r == "0101");
		int nCyclesAtNo = 0;
		// Each step runs once the previous one has succeeded; after "No", two more 0101 requests
		// must arrive before Reset is tried again and confirmed.
		Ui.Script(() => faults.ShowDialog(),
			() => Ui.Shown(faults, "P0300") != null && Ui.Click(faults, "Menu", "Reset ECU"),
			() => Ui.Answer("No") && (nCyclesAtNo = cycles()) > 0,
			() => cycles() > nCyclesAtNo + 1 && Ui.Shown(faults, "P0300") != null && Ui.Click(faults, "Menu", "Reset ECU"),
			() => Ui.Answer("Yes"),
			() => Ui.Answer("OK"),
			() => Ui.Shown(faults, "P0000") != null && Ui.Shown(faults, "MIL Off") != null && Ui.Click(faults, "Done"));
		btc.Close();
		car.Stop();
		// The clear-codes request (mode 04) must have been sent exactly once, for the confirmed
		// reset only.
		Assert.Equal(1, car.Received.Count(r => r == "04"));
	}

	[Fact]
	public void AdapterFallingSilentDuringAScanReports80()
	{
		BtComms btc = Connect();
		int nResult = 0;
		Form3 scan = new Form3(r => nResult = r, btc, 2, false);
		scan.Show();
		Assert.True(Ui.WaitUntil(() => Ui.Shown(scan, " rpm") != null));
		// Stopping the car mid-scan must close the screen within 9 seconds with result 80.
		car.Stop();
		Assert.True(Ui.WaitUntil(() => !scan.Visible, 9000));
		Assert.Equal(80, nResult);
		btc.Close();
	}
}
