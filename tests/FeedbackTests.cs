/*
 * Checks that Form5's Send SMS writes one line to the file named by SMS_OUTBOX and closes the
 * form; the line holds a number, a tab, then a message naming the chosen usage and protocol.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenraLor;
using Xunit;

public class FeedbackTests
{
	[Fact]
	public void SendSmsPutsTheChosenUsageAndProtocolInTheOutbox()
	{
		string outbox = Path.Combine(Path.GetTempPath(), "FenraLorTestOutbox.txt");
		// Deleting the outbox first means the single expected line can only come from this send.
		File.Delete(outbox);
		Environment.SetEnvironmentVariable("SMS_OUTBOX", outbox);
		Form5 feedback = new Form5();
		feedback.Show();
		ComboBox[] boxes = feedback.Controls.OfType<ComboBox>().ToArray();
		// The combo boxes are told apart by an item each contains, not by their order on the form.
		boxes.First(b => b.Items.Contains("Fault Finding")).SelectedItem = "Live Sensor Reading";
		boxes.First(b => b.Items.Contains("CAN bus")).SelectedItem = "PWM";
		Ui.Click(feedback, "Send SMS");
		Assert.True(Ui.WaitUntil(() => !feedback.Visible));
		Assert.Equal(new[] { "07700900123\tVITAL:From EllaVik SPV: Usage - Live Sensor Reading. Protocol - PWM" }, File.ReadAllLines(outbox));
	}
}
