/*
 * Runs whole sessions and single screens in simulation mode, where the scan and fault screens show
 * generated values rather than a car's. SimulatedSession clicks through StartForm, CommsTest,
 * Form3, the Form5 feedback screen on a first run only, and Form2. AppPrefs.txt beside the
 * assembly records the run marker and the saved adapter address. Tests that delete or write that
 * file therefore set the state the next session reads.
 */
using System;
using System.IO;
using System.Threading;
using System.Drawing;
using FenraLor;
using Xunit;

public class SimulationTests
{
	/// <summary>
	/// The preferences file lives beside the application assembly, the same place AppPrefs reads it
	/// from.
	/// </summary>
	static string Prefs = Path.Combine(Path.GetDirectoryName(typeof(StartForm).Assembly.Location), "AppPrefs.txt");

	static void SimulatedSession(bool bFirstRun)
	{
		StartForm start = new StartForm();
		// Steps run in order; on later runs the Form5 step passes at once through the
		// short-circuit, since that screen does not appear.
		Func<bool>[] steps = {
			() => Ui.Click(start, "Next"),
			() => Ui.Click(Ui.Open<CommsTest>(), "Connect", "Simulate"),
			() => Ui.Click(Ui.Open<Form3>(), "Quit"),
			() => !bFirstRun || Ui.Click(Ui.Open<Form5>(), "Do Not Send"),
			() => Ui.Click(Ui.Open<Form2>(), "Done") };
		Ui.Script(() => start.ShowDialog(), steps);
		// The start form may be either disposed or only hidden once the session ends.
		Assert.True(start.IsDisposed || !start.Visible);
	}

	[Fact]
	public void SessionInSimulationMarksFirstAndLaterRuns()
	{
		string outbox = Path.Combine(Path.GetTempPath(), "FenraLorTestOutbox.txt");
		File.Delete(outbox);
		Environment.SetEnvironmentVariable("SMS_OUTBOX", outbox);
		// With no preferences file, the next session is treated as a first run.
		File.Delete(Prefs);
		SimulatedSession(true);
		Assert.Equal("SS", File.ReadAllText(Prefs).Trim());
		// "Do Not Send" must leave the outbox unwritten.
		Assert.False(File.Exists(outbox));
		SimulatedSession(false);
		Assert.Equal("ST", File.ReadAllText(Prefs).Trim());
	}

	[Fact]
	public void SavedAddressReadsTheSameEachTime()
	{
		AppPrefs ap = new AppPrefs();
		ap.SaveLastBtAddr(Ui.AdapterAddress);
		Assert.Equal(Ui.AdapterAddress, ap.GetLastBtAddr());
		// A second read must give the same address, so reading does not consume or alter the
		// stored value.
		Assert.Equal(Ui.AdapterAddress, ap.GetLastBtAddr());
	}

	[Fact]
	public void SecondConnectScreenWithTheLinkStillOpenKeepsTheSavedAddress()
	{
		ObdAdapter.Adapter car = Ui.Car("--no-ecu");
		// A saved address makes Next connect at once; the adapter without an ECU fails the
		// handshake, and the test answers the Retry and Yes prompts that follow.
		File.WriteAllText(Prefs, Ui.AdapterAddress + "\r\n");
		StartForm start = new StartForm();
		Ui.Script(() => start.ShowDialog(),
			() => Ui.Click(start, "Next"),
			() => Ui.Answer("Retry"),
			() => Ui.Answer("Yes"),
			() => Ui.Click(Ui.Open<CommsTest>(), "Quit"),
			() => Ui.Click(Ui.Open<Form2>(), "Done"));
		car.Stop();
		// Leaving the second connect screen with Quit must not overwrite the saved address.
		Assert.Equal(Ui.AdapterAddress, File.ReadAllText(Prefs).Trim());
	}

	[Fact]
	public void ScanScreenShowsMovingSimulatedValuesAndTheTripInEachUnit()
	{
		int nResult = 0;
		// A BtComms that never connects serves the screen, which generates its own values.
		Form3 scan = new Form3(r => nResult = r, new BtComms(), 3, false);
		scan.Show();
		Assert.True(Ui.WaitUntil(() => Ui.Shown(scan, " rpm") != null && Ui.Shown(scan, " %") != null));
		Assert.InRange(Ui.Number(scan, "rpm"), 1024, 2623);
		Assert.InRange(Ui.Number(scan, "km/h"), 30, 90);
		Assert.InRange(Ui.Number(scan, "°C"), 80, 90);
		string rpm = Ui.Shown(scan, " rpm").Text;
		// The generated values change over time, so the shown rpm must differ from the first
		// reading.
		Assert.True(Ui.WaitUntil(() => Ui.Shown(scan, " rpm").Text != rpm));

		Ui.Click(scan, "Menu", "Next Page");
		Assert.True(Ui.WaitUntil(() => Ui.Shown(scan, " g/s") != null));
		// Page two replaces the engine readings, so rpm is no longer shown.
		Assert.Null(Ui.Shown(scan, " rpm"));

		Ui.Click(scan, "Menu", "Next Page");
		Assert.True(Ui.WaitUntil(() => Ui.Beside(scan, "Distance km") > 0 && Ui.Beside(scan, "Fuel Used l") > 0));
		Assert.True(Ui.WaitUntil(() => Ui.Beside(scan, "Avg Speed km/h") > 0 && Ui.Beside(scan, "Avg Econ km/l") > 0));
		// Lets the average settle before it is checked against the generated 30–90 km/h speed
		// range.
		Thread.Sleep(2000);
		Assert.InRange(Ui.Beside(scan, "Avg Speed km/h"), 30, 90);
		Ui.Click(scan, "Menu", "Reset Trip");
		// Reset Trip restarts the averages, so the average speed falls back below 20.
		Assert.True(Ui.WaitUntil(() => Ui.Beside(scan, "Avg Speed km/h") < 20));
		Ui.Click(scan, "Menu", "Units");
		Assert.True(Ui.WaitUntil(() => Ui.Shown(scan, "Economy l/100km") != null));
		// Units cycles through the unit settings: the first click shows l/100km, and the second
		// shows miles and mpg.
		Ui.Click(scan, "Menu", "Units");
		Assert.True(Ui.WaitUntil(() => Ui.Shown(scan, "Distance miles") != null && Ui.Shown(scan, "Economy mpg") != null));

		Ui.Click(scan, "Quit");
		Assert.True(Ui.WaitUntil(() => !scan.Visible));
		Assert.Equal(1, nResult);
	}

	[Fact]
	public void FaultScreenShowsTheSimulatedMonitorsAndCodes()
	{
		// No link is needed in simulation, so the BtComms is null.
		Form4 faults = new Form4(null, true, false);
		faults.Show();
		Assert.True(Ui.WaitUntil(() => Ui.Shown(faults, "P0160") != null));
		Assert.NotNull(Ui.Shown(faults, "MIL On"));
		// Monitor labels show state by colour: MIS has a green background, AIR grey text, and CAT
		// a background other than green.
		Assert.Equal(Color.Green, Ui.Shown(faults, "MIS").BackColor);
		Assert.Equal(Color.Gray, Ui.Shown(faults, "AIR").ForeColor);
		Assert.NotEqual(Color.Green, Ui.Shown(faults, "CAT").BackColor);
		Assert.NotNull(Ui.Shown(faults, "Activity Detected (Bank 2 Sensor 2)"));

		Ui.Click(faults, "Menu", "Next Code");
		Assert.True(Ui.WaitUntil(() => Ui.Shown(faults, "P0150") != null));
		// Right and Left step between codes, and the pending code P0162 is labelled Pending.
		Ui.Key(faults, System.Windows.Forms.Keys.Right);
		Assert.NotNull(Ui.Shown(faults, "P0162"));
		Assert.NotNull(Ui.Shown(faults, "Pending"));
		Ui.Key(faults, System.Windows.Forms.Keys.Left);
		Assert.NotNull(Ui.Shown(faults, "P0150"));

		Ui.Click(faults, "Done");
		Assert.True(Ui.WaitUntil(() => !faults.Visible));
	}
}
