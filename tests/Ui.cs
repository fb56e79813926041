using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenraLor;
using Xunit;

/// <summary>
/// Drives the program's forms as a user would: menu clicks, keys, and reading what is shown.
/// </summary>
static class Ui
{
	/// <summary>
	/// Runs `run`, which shows forms modally, while a timer carries out the steps in turn; a step
	/// returns false until it can act. Past a minute every open form is closed, so `run` ends, and
	/// the script fails.
	/// </summary>
	public static void Script(Action run, params Func<bool>[] steps)
	{
		int next = 0;
		Stopwatch sw = Stopwatch.StartNew();
		System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
		t.Interval = 50;
		t.Tick += delegate
		{
			if (next >= 0 && next < steps.Length && steps[next]())
				next++;
			else if (next >= 0 && sw.Elapsed.TotalSeconds > 60)
			{
				next = -1;
				foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
					f.Close();
			}
		};
		t.Enabled = true;
		try
		{
			run();
		}
		finally
		{
			t.Dispose();
		}
		Assert.Equal(steps.Length, next);
	}

	/// <summary>Pumps messages until cond holds; false once ms have passed.</summary>
	public static bool WaitUntil(Func<bool> cond, int ms = 10000)
	{
		Stopwatch sw = Stopwatch.StartNew();
		while (!cond())
		{
			if (sw.ElapsedMilliseconds > ms)
				return false;
			Application.DoEvents();
			Thread.Sleep(10);
		}
		return true;
	}

	/// <summary>The newest shown form of type T, or null.</summary>
	public static T Open<T>() where T : Form
	{
		return Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible);
	}

	/// <summary>
	/// Clicks the menu item at the path, such as "Menu", "Next Code", from the form's message
	/// queue, so a dialog it opens does not hold up the caller. False while f is null.
	/// </summary>
	public static bool Click(Form f, params string[] path)
	{
		if (f == null)
			return false;
		Menu menu = f.Menu;
		foreach (string text in path)
			menu = menu.MenuItems.Cast<MenuItem>().First(i => i.Text == text);
		f.BeginInvoke(new MethodInvoker(((MenuItem)menu).PerformClick));
		return true;
	}

	/// <summary>Clicks the button of an open message box; false while none is open.</summary>
	public static bool Answer(string button)
	{
		Form box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm");
		if (box == null)
			return false;
		Button b = box.Controls.OfType<Button>().First(x => x.Text == button);
		box.BeginInvoke(new MethodInvoker(b.PerformClick));
		return true;
	}

	public static void Key(Form f, Keys key)
	{
		typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(f, new object[] { new KeyEventArgs(key) });
	}

	/// <summary>The shown label (or other control) whose text ends with the suffix, or null.</summary>
	public static Control Shown(Form f, string suffix)
	{
		return f.Controls.Cast<Control>().FirstOrDefault(c => c.Visible && c.Text.EndsWith(suffix));
	}

	/// <summary>The number shown to the right of the label with that title.</summary>
	public static double Beside(Form f, string title)
	{
		Control t = Shown(f, title);
		double d;
		if (t == null || !double.TryParse(f.Controls.Cast<Control>().First(c => c.Visible && c.Top == t.Top && c.Left > t.Left).Text, out d))
			return double.NaN;
		return d;
	}

	public const string AdapterAddress = "00126F0A1B2C";

	/// <summary>
	/// Starts the adapter stand-in on a free loopback port with the car's state in args, and
	/// lists it, bonded, in the Bluetooth devices file.
	/// </summary>
	public static ObdAdapter.Adapter Car(params string[] args)
	{
		ObdAdapter.Adapter car = new ObdAdapter.Adapter(args.Concat(new[] { "--port", "0" }).ToArray());
		car.Start();
		Devices(AdapterAddress + ",OBDII," + car.Port + ",yes");
		return car;
	}

	public static void Devices(params string[] lines)
	{
		string file = Path.Combine(Path.GetTempPath(), "FenraLorTestDevices.txt");
		File.WriteAllLines(file, lines);
		Environment.SetEnvironmentVariable("BT_DEVICES", file);
	}

	/// <summary>
	/// Runs the connect screen with the saved adapter; its result. As under a debugger on Windows,
	/// a control touched from a thread other than its own throws meanwhile.
	/// </summary>
	public static int Handshake(BtComms btc)
	{
		int nResult = 0;
		btc.m_strBtAddr = AdapterAddress;
		CommsTest comtest = new CommsTest(r => nResult = r, btc);
		Control.CheckForIllegalCrossThreadCalls = true;
		try
		{
			Script(() => comtest.ShowDialog());
		}
		finally
		{
			Control.CheckForIllegalCrossThreadCalls = false;
		}
		return nResult;
	}

	public static int Number(Form f, string unit)
	{
		return (int)double.Parse(Shown(f, " " + unit).Text.Split(' ')[0]);
	}
}
