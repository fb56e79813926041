using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace FenraLor
{
	/// <summary>
	/// The scan screen: pages of live values read from the ECU one PID at a time, one page shown
	/// at a time, and a trip computer page. Reports 1 on Quit and 80 when the adapter falls silent.
	/// </summary>
	public class Form3 : System.Windows.Forms.Form
	{
		private const int nSensorPages = 2;
		private const int nTripPage = 3;

		/// <summary>
		/// The simulated ECU: for each PID, the centre and swing of the first data byte it answers
		/// with. The byte moves on a slow wave; a second byte moves faster.
		/// </summary>
		private static readonly int[,] simEcu = {
			{ 0x0C, 0x1C, 0x0C }, { 0x0D, 60, 30 }, { 0x05, 125, 5 }, { 0x04, 100, 50 },
			{ 0x0F, 65, 5 }, { 0x10, 0x06, 0x03 }, { 0x11, 60, 30 }, { 0x07, 131, 3 } };

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItemNextPage;
		private System.Windows.Forms.MenuItem menuItemFaults;
		private System.Windows.Forms.MenuItem menuItemUnits;
		private System.Windows.Forms.MenuItem menuItemResetTrip;
		private System.Windows.Forms.Label labelPage;
		private System.Windows.Forms.Timer PollTimer;

		private UIHelper uiHelp;
		public TellParentResult m_tellparent;
		private BtComms mybtc;
		private bool m_bSimulation;
		private bool m_bUseCan;
		private ArrayList sensors = new ArrayList();
		private TripData tripData = new TripData();
		private int nPage = 1;
		private int nNextSensor = 0;
		private VehicleSensor polledSensor;
		private bool bRxOutstanding = false;
		private bool bFaultsRequested = false;
		private int nCurrentSpeed = 0;
		private DateTime simStart = DateTime.Now;

		private void ModUI(Label lbl)
		{
			lbl.Location = new Point(uiHelp.ScaleX(lbl.Location.X), uiHelp.ScaleY(lbl.Location.Y));
			lbl.Size = new Size(uiHelp.ScaleX(lbl.Size.Width), uiHelp.ScaleY(lbl.Size.Height));
		}

		/// <summary>
		/// nDlgRes is CommsTest's result: 3 means simulate, 2 or 5 that the ECU was reached
		/// through btc.
		/// </summary>
		public Form3(TellParentResult tellparent, BtComms btc, int nDlgRes, bool bCan)
		{
			m_tellparent = tellparent;
			mybtc = btc;
			m_bSimulation = (nDlgRes == 3);
			m_bUseCan = bCan;
			uiHelp = new UIHelper();

			InitializeComponent();
			ModUI(labelPage);

			AddSensor(0x0C, 1, 0, true, "Engine Speed");
			AddSensor(0x0D, 1, 1, false, "Vehicle Speed");
			AddSensor(0x05, 1, 2, false, "Coolant Temperature");
			AddSensor(0x04, 1, 3, false, "Engine Load");
			AddSensor(0x0F, 2, 0, false, "Intake Air Temperature");
			AddSensor(0x10, 2, 1, true, "Air Flow Rate");
			AddSensor(0x11, 2, 2, false, "Throttle Position");
			AddSensor(0x07, 2, 3, false, "Long Term Fuel Trim");

			tripData.CurrSpdTitle = NewLabel(4, 24, 100, 16, 8F);
			tripData.CurrSpdValue = NewLabel(104, 24, 72, 16, 8F);
			tripData.AveSpdTitle = NewLabel(4, 44, 100, 16, 8F);
			tripData.AveSpdValue = NewLabel(104, 44, 72, 16, 8F);
			tripData.DistTitle = NewLabel(4, 64, 100, 16, 8F);
			tripData.DistValue = NewLabel(104, 64, 72, 16, 8F);
			tripData.TimeTitle = NewLabel(4, 84, 100, 16, 8F);
			tripData.TimeValue = NewLabel(104, 84, 72, 16, 8F);
			tripData.CurrFuelTitle = NewLabel(4, 104, 100, 16, 8F);
			tripData.CurrFuelValue = NewLabel(104, 104, 72, 16, 8F);
			tripData.AveFuelTitle = NewLabel(4, 124, 100, 16, 8F);
			tripData.AveFuelValue = NewLabel(104, 124, 72, 16, 8F);
			tripData.TotalFuelTitle = NewLabel(4, 144, 100, 16, 8F);
			tripData.TotalFuelValue = NewLabel(104, 144, 72, 16, 8F);
			tripData.RecordStartTime();
			ShowPage();

			if (!m_bSimulation)
				mybtc.datarcvd = new DataRx(F3DataRx);

			PollTimer = new System.Windows.Forms.Timer();
			PollTimer.Tick += new System.EventHandler(this.PollEventProcessor);
			PollTimer.Interval = 100;
			PollTimer.Enabled = true;
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItemNextPage = new System.Windows.Forms.MenuItem();
			this.menuItemFaults = new System.Windows.Forms.MenuItem();
			this.menuItemUnits = new System.Windows.Forms.MenuItem();
			this.menuItemResetTrip = new System.Windows.Forms.MenuItem();
			this.labelPage = new System.Windows.Forms.Label();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			this.mainMenu1.MenuItems.Add(this.menuItem2);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Quit";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.MenuItems.Add(this.menuItemNextPage);
			this.menuItem2.MenuItems.Add(this.menuItemFaults);
			this.menuItem2.MenuItems.Add(this.menuItemUnits);
			this.menuItem2.MenuItems.Add(this.menuItemResetTrip);
			this.menuItem2.Text = "Menu";
			// 
			// menuItemNextPage
			// 
			this.menuItemNextPage.Text = "Next Page";
			this.menuItemNextPage.Click += new System.EventHandler(this.menuItemNextPage_Click);
			// 
			// menuItemFaults
			// 
			this.menuItemFaults.Text = "Fault Codes";
			this.menuItemFaults.Click += new System.EventHandler(this.menuItemFaults_Click);
			// 
			// menuItemUnits
			// 
			this.menuItemUnits.Text = "Units";
			this.menuItemUnits.Click += new System.EventHandler(this.menuItemUnits_Click);
			// 
			// menuItemResetTrip
			// 
			this.menuItemResetTrip.Text = "Reset Trip";
			this.menuItemResetTrip.Click += new System.EventHandler(this.menuItemResetTrip_Click);
			// 
			// labelPage
			// 
			this.labelPage.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Bold);
			this.labelPage.ForeColor = System.Drawing.SystemColors.Highlight;
			this.labelPage.Location = new System.Drawing.Point(8, 4);
			this.labelPage.Size = new System.Drawing.Size(160, 16);
			this.labelPage.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// Form3
			// 
			this.ControlBox = false;
			this.Controls.Add(this.labelPage);
			this.MaximizeBox = false;
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = "Live Data";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form3_KeyDn);
		}
		#endregion

		private Label NewLabel(int x, int y, int w, int h, float fontSize)
		{
			Label lbl = new Label();
			lbl.Font = new Font("Nina", fontSize, FontStyle.Regular);
			lbl.Location = new Point(x, y);
			lbl.Size = new Size(w, h);
			ModUI(lbl);
			Controls.Add(lbl);
			return lbl;
		}

		private void AddSensor(byte pid, int page, int posn, bool bExtra, string title)
		{
			Label lblTitle = NewLabel(8, 24 + posn * 36, 160, 14, 8F);
			Label lblValue = NewLabel(8, 38 + posn * 36, 160, 20, 12F);
			lblTitle.Text = title;
			lblValue.Text = "--";
			sensors.Add(new VehicleSensor(pid, page, posn, bExtra, lblTitle, lblValue));
		}

		private Label[] TripLabels()
		{
			return new Label[] { tripData.CurrSpdTitle, tripData.CurrSpdValue, tripData.AveSpdTitle,
				tripData.AveSpdValue, tripData.DistTitle, tripData.DistValue, tripData.TimeTitle,
				tripData.TimeValue, tripData.CurrFuelTitle, tripData.CurrFuelValue,
				tripData.AveFuelTitle, tripData.AveFuelValue, tripData.TotalFuelTitle, tripData.TotalFuelValue };
		}

		private void ShowPage()
		{
			if (nPage == nTripPage)
				labelPage.Text = "Trip Computer";
			else
				labelPage.Text = "Live Data " + nPage + "/" + nSensorPages;
			foreach (VehicleSensor vs in sensors)
			{
				vs.TitleLabel.Visible = (vs.PageNumber == nPage);
				vs.ValueLabel.Visible = (vs.PageNumber == nPage);
			}
			foreach (Label lbl in TripLabels())
				lbl.Visible = (nPage == nTripPage);
			UpdateTripPage();
		}

		/// <summary>
		/// The trip page asks for the PIDs that feed the trip computer: speed, air flow and fuel
		/// trim.
		/// </summary>
		private bool IsPolledOnPage(VehicleSensor vs)
		{
			if (nPage == nTripPage)
				return (vs.PidValue == 0x0D) || (vs.PidValue == 0x10) || (vs.PidValue == 0x07);
			return vs.PageNumber == nPage;
		}

		/// <summary>
		/// The next enabled sensor of the shown page, in turn; null when none is left.
		/// </summary>
		private VehicleSensor NextSensor()
		{
			for (int i = 0; i < sensors.Count; i++)
			{
				int n = (nNextSensor + i) % sensors.Count;
				VehicleSensor vs = (VehicleSensor)sensors[n];
				if (vs.Enabled && IsPolledOnPage(vs))
				{
					nNextSensor = (n + 1) % sensors.Count;
					return vs;
				}
			}
			return null;
		}

		/// <summary>
		/// Sends one request at a time. A request for the fault screen waits here until the last
		/// reply is in, so no reply of this screen reaches Form4.
		/// </summary>
		public void PollEventProcessor(Object myObject, EventArgs myEventArgs)
		{
			if (bRxOutstanding)
				return;
			if (bFaultsRequested)
			{
				ShowFaultCodes();
				return;
			}
			polledSensor = NextSensor();
			if (polledSensor == null)
				return;

			string sCmd = "01" + polledSensor.PidValue.ToString("X2");
			bRxOutstanding = true;
			if (m_bSimulation)
			{
				F3DataRx(SimulateTx(sCmd));
			}
			else
			{
				mybtc.ActivateRx();
				try
				{
					mybtc.Write(sCmd);
				}
				catch (System.IO.IOException)
				{
					// A link that has gone fails the write; BtComms' guard timer, armed before
					// the write, then reports the silent adapter.
				}
			}
		}

		/// <summary>
		/// Called from the comms layer's reader thread (or its guard timer) with a whole reply;
		/// the reply is handled on the UI thread.
		/// </summary>
		public void F3DataRx(string strDataRx)
		{
			BeginInvoke(new DataRx(ProcessReply), new object[] { strDataRx });
		}

		private void ProcessReply(string strRecvd)
		{
			bRxOutstanding = false;
			// BtComms' guard timer delivers "" when the adapter stays silent.
			if (strRecvd == "")
			{
				PollTimer.Enabled = false;
				m_tellparent(80);
				Close();
				return;
			}

			strRecvd = strRecvd.Replace(" ", "");
			VehicleSensor vs = polledSensor;
			if (strRecvd.IndexOf("NODATA") != -1)
			{
				// The ECU does not serve this PID: it is not asked for again.
				vs.Enabled = false;
				vs.ValueLabel.Text = "--";
				if (vs.PidValue == 0x0D)
					tripData.DistanceIsSupported = false;
				if (vs.PidValue == 0x10)
					tripData.FuelConsumptionIsSupported = false;
			}
			else
			{
				int nPos = strRecvd.IndexOf("41" + vs.PidValue.ToString("X2"));
				if (nPos != -1)
				{
					int a = Int32.Parse(strRecvd.Substring(nPos + 4, 2), NumberStyles.HexNumber);
					int b = 0;
					if (vs.BExtraData)
						b = Int32.Parse(strRecvd.Substring(nPos + 6, 2), NumberStyles.HexNumber);
					vs.ValueLabel.Text = DecodeValue(vs.PidValue, a, b);
				}
			}
			UpdateTripPage();
		}

		/// <summary>
		/// Turns the data bytes A and B of a mode 01 reply into the shown value, and feeds the
		/// trip computer with speed, air flow and fuel trim.
		/// </summary>
		private string DecodeValue(byte pid, int a, int b)
		{
			switch (pid)
			{
				case 0x04:
				case 0x11:
					return (a * 100 / 255) + " %";
				case 0x05:
				case 0x0F:
					return (a - 40) + " °C";
				case 0x07:
					float ltft = (a - 128) * 100.0f / 128;
					tripData.AddLTFTValue(ltft);
					return ltft.ToString("0.0") + " %";
				case 0x0C:
					return ((256 * a + b) / 4) + " rpm";
				case 0x0D:
					nCurrentSpeed = a;
					tripData.AddSpeed(a);
					tripData.DistanceIsSupported = true;
					return a + " km/h";
				case 0x10:
					double maf = (256 * a + b) / 100.0;
					tripData.AddAirFlow(maf);
					tripData.FuelConsumptionIsSupported = true;
					return maf.ToString("0.00") + " g/s";
			}
			return "--";
		}

		/// <summary>
		/// Trip figures in the units of MetricUnits: 0 km and km/l, 1 km and l/100km, 2 miles
		/// and mpg. Figures that need a PID the ECU does not serve show "--".
		/// </summary>
		private void UpdateTripPage()
		{
			if (nPage != nTripPage)
				return;
			int nUnits = tripData.MetricUnits;
			bool bMiles = (nUnits == (int)TripData.eTripUnits.eImperial);
			string sSpeed = bMiles ? "mph" : "km/h";
			string[] sEconomy = { "km/l", "l/100km", "mpg" };
			tripData.CurrSpdTitle.Text = "Speed " + sSpeed;
			tripData.AveSpdTitle.Text = "Avg Speed " + sSpeed;
			tripData.DistTitle.Text = "Distance " + (bMiles ? "miles" : "km");
			tripData.TimeTitle.Text = "Trip Time";
			tripData.CurrFuelTitle.Text = "Economy " + sEconomy[nUnits];
			tripData.AveFuelTitle.Text = "Avg Econ " + sEconomy[nUnits];
			tripData.TotalFuelTitle.Text = "Fuel Used " + (bMiles ? "gal" : "l");

			bool bDist = tripData.DistanceIsSupported;
			bool bEcon = bDist && tripData.FuelConsumptionIsSupported;
			TimeSpan t = TimeSpan.FromMilliseconds(tripData.TotalTripTime);
			double[] currEcon = { tripData.GetKmPerLitre, tripData.GetLitrePer100km, tripData.GetMilesPerGallon };
			double[] aveEcon = { tripData.GetAverageKmPerLitre, tripData.GetAverageLitrePer100km, tripData.GetAverageMilesPerGallon };

			tripData.CurrSpdValue.Text = bDist ? (bMiles ? nCurrentSpeed / 1.609 : nCurrentSpeed).ToString("0") : "--";
			tripData.AveSpdValue.Text = bDist ? (bMiles ? tripData.AverageSpeedInMpH : tripData.AverageSpeedInKmH).ToString("0.0") : "--";
			tripData.DistValue.Text = bDist ? (bMiles ? tripData.TotalTripDistanceInMiles : tripData.TotalTripDistanceInKm).ToString("0.000") : "--";
			tripData.TimeValue.Text = bDist ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds) : "--";
			tripData.CurrFuelValue.Text = bEcon ? currEcon[nUnits].ToString("0.0") : "--";
			tripData.AveFuelValue.Text = bEcon ? aveEcon[nUnits].ToString("0.0") : "--";
			tripData.TotalFuelValue.Text = tripData.FuelConsumptionIsSupported ? (bMiles ? tripData.GetFuelUsedInGallons : tripData.GetFuelUsedInLitres).ToString("0.000") : "--";
		}

		/// <summary>
		/// Replies in the adapter's format for the simulated ECU, moving over time.
		/// </summary>
		private string SimulateTx(string strCmd)
		{
			double t = DateTime.Now.Subtract(simStart).TotalSeconds;
			for (int i = 0; i < simEcu.GetLength(0); i++)
			{
				if (strCmd != "01" + simEcu[i, 0].ToString("X2"))
					continue;
				int a = simEcu[i, 1] + (int)(simEcu[i, 2] * Math.Sin(t / 8 + i));
				int b = (int)(t * 50) & 0xFF;
				return "41 " + strCmd.Substring(2) + " " + a.ToString("X2") + " " + b.ToString("X2") + " \r\r>";
			}
			return "NO DATA\r\r>";
		}

		/// <summary>
		/// Form4 takes the comms link over while it is shown; polling stops and the link is taken
		/// back afterwards.
		/// </summary>
		private void ShowFaultCodes()
		{
			bFaultsRequested = false;
			PollTimer.Enabled = false;
			Form4 faults = new Form4(mybtc, m_bSimulation, m_bUseCan);
			faults.ShowDialog();
			faults.Dispose();
			if (!m_bSimulation)
				mybtc.datarcvd = new DataRx(F3DataRx);
			PollTimer.Enabled = true;
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			PollTimer.Enabled = false;
			m_tellparent(1);
			Close();
		}

		private void menuItemNextPage_Click(object sender, System.EventArgs e)
		{
			nPage = (nPage % nTripPage) + 1;
			ShowPage();
		}

		private void menuItemFaults_Click(object sender, System.EventArgs e)
		{
			bFaultsRequested = true;
		}

		private void menuItemUnits_Click(object sender, System.EventArgs e)
		{
			tripData.MetricUnits = (tripData.MetricUnits + 1) % 3;
			UpdateTripPage();
		}

		private void menuItemResetTrip_Click(object sender, System.EventArgs e)
		{
			tripData.Reset();
			UpdateTripPage();
		}

		private void Form3_KeyDn(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Up:
				case Keys.Left:
					nPage = ((nPage + nTripPage - 2) % nTripPage) + 1;
					ShowPage();
					break;
				case Keys.Right:
				case Keys.Down:
					menuItemNextPage_Click(sender, e);
					break;
			}
		}
	}
}
