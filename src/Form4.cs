/*
 * Shows a vehicle ECU's monitor status, warning-lamp state and fault codes, read over a BtComms
 * link or, in simulation mode, from canned replies. A timer starts each read cycle, which sends
 * "0101", then "03", then "07" through SendFaultCmd. Each finished reply is queued in qData,
 * handed to ProcessF4RxBack on the UI thread, and parsed by ProcessFaults, which fills an
 * EcuFaults object and advances fltLoopState. When a cycle completes, ConfigureScreen splits the
 * code strings into arrays and redraws, and the timer starts the next cycle about a second later.
 * Closing and the "04" clear command are requested through flags that the loop checks between
 * replies.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using OpenNETCF.Net.Bluetooth;

namespace FenraLor
{
	public class Form4 : System.Windows.Forms.Form
	{
		#region Constant and private Data
		/// <summary>
		/// Caps how many stored and how many pending codes are kept. Codes beyond 15 in either list
		/// are dropped silently.
		/// </summary>
		const int nMAXDTCCODES = 15;
		/// <summary>
		/// Read by the receive thread's loop condition. Setting it to eStop lets that thread's
		/// while loop end.
		/// </summary>
		private enum eThreadsStates
		{
			eRunning		= 0,
			eStop			= 1
		}
		eThreadsStates	threadState = eThreadsStates.eRunning;

		/// <summary>
		/// eSuspendRequested is set when the user asks to leave while a cycle is still running. The
		/// timer or the next reply then closes the form instead of sending another command.
		/// </summary>
		private enum eEcuAccessLoopState
		{
			eLooping = 0,
			eSuspendRequested = 1
		};

		/// <summary>
		/// A normal cycle runs eIdle, eGet0101, eGet03, eGet07, then eComplete. eReset04 is entered
		/// only from the clear-codes dialog and also ends in eComplete.
		/// </summary>
		private enum eFaultLoopState
		{
			eIdle = 0,
			eGet0101,
			eGet03,
			eGet07,
			eReset04,
			eComplete
		};

		/// <summary>
		/// Parsed 16-bit code values, filled from index 0. Only the first nPendingCount or
		/// nStoredCount entries are meaningful.
		/// </summary>
		int [] pendingFaults = new int[nMAXDTCCODES];
		int [] storedFaults = new int[nMAXDTCCODES];
		int nPendingCount = 0;
		int nStoredCount = 0;
		/// <summary>
		/// Runs across both lists: stored codes come first, at 0 to nStoredCount-1, and pending
		/// codes follow.
		/// </summary>
		int	nCurrentDTCIndex = 0;
		eEcuAccessLoopState accessLoopState = eEcuAccessLoopState.eLooping;
		eFaultLoopState fltLoopState = eFaultLoopState.eIdle;
		#endregion

		#region Private/Public Data
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.Label labelDTCCode;
		private System.Windows.Forms.Label labelCodeDescription;
		private System.Windows.Forms.Label CodeTypeLabel;
		private EcuFaults m_ecufault;
		private Thread		m_thdRx;
		private System.Windows.Forms.Label GenericOrEnhanced;
		private System.Windows.Forms.Label labelMisFire;
		private System.Windows.Forms.Label labelFuel;
		private System.Windows.Forms.Label labelCCM;
		private System.Windows.Forms.Label labelCAT;
		private System.Windows.Forms.Label labelHCA;
		private System.Windows.Forms.Label labelEVA;
		private System.Windows.Forms.Label labelAIR;
		private System.Windows.Forms.Label labelACR;
		private System.Windows.Forms.Label labelO2S;
		private System.Windows.Forms.Label labelHTR;
		private System.Windows.Forms.Label labelEGR;
		private System.Windows.Forms.Label labelCodesFound;
		private System.Windows.Forms.Label labelCodeIndex;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.Label labelMilSts;
		/// <summary>
		/// Shared between the receive callback, the polling thread and the simulation path. Every
		/// access locks SyncRoot.
		/// </summary>
		private Queue qData = new Queue();
		private FormStartUpECUAccess formStartUp;
		/// <summary>
		/// Rescales a label's designer position and size through uiHelp, so layout fits the current
		/// screen.
		/// </summary>
		private void ModUI(Label lbl)
		{
			lbl.Location = new Point(uiHelp.ScaleX(lbl.Location.X), uiHelp.ScaleY(lbl.Location.Y));
			lbl.Size		 = new Size(uiHelp.ScaleX(lbl.Size.Width), uiHelp.ScaleY(lbl.Size.Height));
		}
		UIHelper		uiHelp;
		bool			m_bSimulation;
		bool			m_bUseCan;
		BtComms		mybtc;
		/// <summary>
		/// Once the simulated clear has run, the simulated replies switch to the zeroed set.
		/// </summary>
		bool			bSimWasReset = false;
		System.Windows.Forms.Timer StartTimer;
		System.Windows.Forms.Timer SimulateTimer;
		/// <summary>
		/// Static, so partial text is shared by all instances until a '&gt;' arrives. It starts
		/// null, and C# string concatenation treats null as empty.
		/// </summary>
		static string 	strF4RxRecvd;
		EventHandler	ehSimulate = null;
		/// <summary>
		/// Set by the Reset ECU menu item when a cycle is busy. The next reply then opens the
		/// confirmation dialog instead of sending the next command.
		/// </summary>
		bool			bResetPending = false;

		#endregion

		public Form4(BtComms btc, bool bSim, bool bCan)
		{
			m_bUseCan = bCan;
			uiHelp = new UIHelper();

			// ModUI must run after InitializeComponent, because it reads the designer locations
			// and sizes.
			InitializeComponent();

			ModUI(GenericOrEnhanced);
			ModUI(labelMisFire);
			ModUI(labelFuel);
			ModUI(labelCCM);
			ModUI(labelCAT);
			ModUI(labelHCA);
			ModUI(labelEVA);
			ModUI(labelAIR);
			ModUI(labelACR);
			ModUI(labelO2S);
			ModUI(labelHTR);
			ModUI(labelEGR);
			ModUI(labelCodesFound);
			ModUI(labelCodeIndex);
			ModUI(labelMilSts);
			ModUI(labelDTCCode);
			ModUI(labelCodeDescription);
			ModUI(CodeTypeLabel);
			menuItem5.Enabled = false;

			m_bSimulation = bSim;


			// Start the thread for receiving data after connecting with the
			// remote device.
			m_ecufault = new EcuFaults();
			
			// Live mode registers F4DataRx as the receive callback and starts a thread that polls
			// the queue. Simulation mode instead relies on a stopped timer that SimulateTx enables
			// after each queued reply.
			if (!m_bSimulation)
			{
				mybtc = btc;
				mybtc.datarcvd = new DataRx(F4DataRx);
				mybtc.ActivateRx();

				m_thdRx = new Thread(new ThreadStart(ProcessF4Rx));
				m_thdRx.Start();

			}
			else
			{
				SimulateTimer	= new System.Windows.Forms.Timer();
				SimulateTimer.Tick+=new System.EventHandler(this.SimulateRxEventProcessor);
				SimulateTimer.Interval=150; 
				SimulateTimer.Enabled=false; //stopped

			}
		
			// Fires 300 ms after construction to start the first cycle; TimerEventProcessor
			// disables it again before acting.
			StartTimer = new System.Windows.Forms.Timer();
			StartTimer.Tick+=new System.EventHandler(this.TimerEventProcessor);
			StartTimer.Interval=300;
			StartTimer.Enabled=true; 
		}

		~Form4()
		{
			//relinquish threads first.
			{
				// Stops the polling thread's loop. The short sleep gives that thread time to see
				// the flag.
				threadState = eThreadsStates.eStop;
				Thread.Sleep(50);
				StartTimer.Enabled = false;
			}
		}

		/// <summary>
		/// Unsupported monitors are gray on white, and completed ones are black on green. A
		/// supported but incomplete monitor swaps between an orange and a white background on each
		/// call, so it flashes once per refresh cycle.
		/// </summary>
		void ColorMonitor(System.Windows.Forms.Label lbl,bool bSupprt, bool bComplete)
		{
			Color c;
			Color b ;
				
			if (bSupprt)
			{
				if (bComplete)
				{
					c = Color.Black;
					b = Color.Green;
				}
				else
				{
					c = Color.Black;
					if (System.Drawing.Color.Orange == lbl.BackColor)
					{
						b = Color.White;
						c = Color.Orange;
					}
					else
					{
						b = Color.Orange;
						c = Color.White;
					}
					
				}
			}
			else
			{
				c = Color.Gray;
				b = Color.White;
			}

			lbl.BackColor = b;
			lbl.ForeColor = c;
		}
		void UpdateIM_Monitor()
		{
			if (m_ecufault.MilIsOn)
			{
				labelMilSts.ForeColor = Color.Red;
				labelMilSts.Text = "MIL On";
			}
			else
			{
				labelMilSts.ForeColor = Color.Blue;
				labelMilSts.Text = "MIL Off";
			}

			ColorMonitor(labelMisFire,m_ecufault.MisFireSupported,m_ecufault.MisFireCompleted);
			ColorMonitor(labelFuel,m_ecufault.FuelSupported,m_ecufault.FuelCompleted);
			ColorMonitor(labelCCM,m_ecufault.CCMSupported,m_ecufault.CCMCompleted);
			ColorMonitor(labelCAT,m_ecufault.CATSupported,m_ecufault.CATCompleted);
			ColorMonitor(labelHCA,m_ecufault.HCMSupported,m_ecufault.HCMCompleted);
			ColorMonitor(labelEVA,m_ecufault.EVASupported,m_ecufault.EVACompleted);
			ColorMonitor(labelAIR,m_ecufault.AIRSupported,m_ecufault.AIRCompleted);
			ColorMonitor(labelACR,m_ecufault.ACRSupported,m_ecufault.ACRCompleted);
			ColorMonitor(labelO2S,m_ecufault.O2SSupported,m_ecufault.O2SCompleted);
			ColorMonitor(labelHTR,m_ecufault.HTRSupported,m_ecufault.HTRCompleted);
			ColorMonitor(labelEGR,m_ecufault.EGRSupported,m_ecufault.EGRCompleted);

			// ReportedDTCFaults is the lamp code count from the "0101" reply, which can differ
			// from the number of codes actually listed.
			labelCodesFound.Text = "MIL Codes found: " + m_ecufault.ReportedDTCFaults.ToString();
		}


		void ConfigureScreen()
		{
			int i;

			UpdateIM_Monitor();
			//do pending codes first.

			nPendingCount = 0;
			for (i = 0;i < nMAXDTCCODES;i++)
				pendingFaults[i] = 0;

			// Strings of two characters or fewer are treated as holding no codes. In CAN mode the
			// first two characters are dropped before splitting.
			if (m_ecufault.PendingDTCs.Length > 2)
			{
				string sTemp;

				if (m_bUseCan)
					m_ecufault.PendingDTCs = m_ecufault.PendingDTCs.Remove (0, 2);
				
				// Consumes the string four hex digits at a time and skips "0000" padding. For
				// example, "01600000" yields one code, 0x0160, and any tail shorter than four
				// characters is ignored. Because the string itself is shortened, it is left nearly
				// empty afterwards.
				while (m_ecufault.PendingDTCs.Length >= 4)
				{
					sTemp = m_ecufault.PendingDTCs.Substring(0,4);
					m_ecufault.PendingDTCs = m_ecufault.PendingDTCs.Remove(0,4);

					if (sTemp != "0000" && nPendingCount < nMAXDTCCODES)
					{
						pendingFaults[nPendingCount] = Int32.Parse(sTemp,NumberStyles.HexNumber); 
						nPendingCount++;
					}
				
				}
			}

			nStoredCount = 0;
			for (i = 0;i < nMAXDTCCODES;i++)
				storedFaults[i] = 0;

			if (m_ecufault.StoredDTCs.Length > 2)
			{
				string sTemp;

				if (m_bUseCan)
					m_ecufault.StoredDTCs = m_ecufault.StoredDTCs.Remove (0, 2);

				while (m_ecufault.StoredDTCs.Length >= 4)
				{
					sTemp = m_ecufault.StoredDTCs.Substring(0,4);
					m_ecufault.StoredDTCs = m_ecufault.StoredDTCs.Remove(0,4);

					if (sTemp != "0000" && nStoredCount < nMAXDTCCODES)
					{
						storedFaults[nStoredCount] = Int32.Parse(sTemp,NumberStyles.HexNumber); 
						nStoredCount++;
					}
				}
			}

			// Next Code is useful only when at least two codes exist.
			if (nStoredCount + nPendingCount <= 1)
			{
				menuItem4.Enabled=false;  //disable "next" button
			}
			else
			{
				menuItem4.Enabled=true;  //enable "next" button
			}

			if (nStoredCount + nPendingCount == 0)
			{
				labelDTCCode.Text="P0000";
				labelCodeDescription.Text = "No stored or pending fault codes were found";
				CodeTypeLabel.Text = "";
				GenericOrEnhanced.Text = "Generic";
				labelCodeIndex.Text = "";
			}
			else
			{		
				ShowCurrentFault();
			}
		}
		/// <summary>
		/// Handles three cases. If a suspend was requested, it closes the form. If the loop is
		/// idle, it shows the startup form and begins the first cycle. If the last cycle is
		/// complete, it begins a refresh cycle. While a cycle is mid-way, it does nothing and the
		/// timer keeps ticking.
		/// </summary>
		public void TimerEventProcessor(Object myObject,EventArgs myEventArgs) 
		{

			if (accessLoopState == eEcuAccessLoopState.eSuspendRequested)
			{
				StartTimer.Enabled = false;
				Invoke(new EventHandler (this.FaultsLoopSusEvent));
			}
			else 
				if ((accessLoopState == eEcuAccessLoopState.eLooping) &&  
				(fltLoopState == eFaultLoopState.eIdle))
				{
					StartTimer.Enabled = false;
					formStartUp = new FormStartUpECUAccess();
					formStartUp.Show();

					Invoke(new EventHandler (this.FaultLoopStartEvent));
				}
				else
					if  ((accessLoopState == eEcuAccessLoopState.eLooping) && (fltLoopState == eFaultLoopState.eComplete))
					{
						StartTimer.Enabled = false;
						Invoke(new EventHandler (this.FaultLoopStartEvent));
					}
		}

		/// <summary>
		/// Gathers fragments until the '&gt;' prompt is present. It then strips every space, so
		/// that hex bytes can be found by IndexOf and cut with fixed offsets, and queues the whole
		/// reply.
		/// </summary>
		public void F4DataRx(string strDataRx)
		{
			//accumulate characters until we see the end of reply marker
			strF4RxRecvd += strDataRx;//temporalily accumulate the string
			if (strF4RxRecvd.IndexOf('>') == -1)
				return;
			//replace all the spaces in the returned values
			int ndx = 0;
			while (ndx != -1)
			{
				ndx = strF4RxRecvd.IndexOf(' ');
				if (ndx == -1)  break;
				strF4RxRecvd = strF4RxRecvd.Remove(ndx, 1);
			}

			lock (qData.SyncRoot)
			{
				qData.Enqueue (strF4RxRecvd);
				strF4RxRecvd = "";
			}
		}

		/// <summary>
		/// Polls the queue every 10 ms. Control.Invoke runs ProcessF4RxBack on the UI thread and
		/// blocks until it returns, so replies are parsed on the UI thread one at a time.
		/// </summary>
		private void ProcessF4Rx()
		{
			EventHandler ehProcessRx = new EventHandler(this.ProcessF4RxBack);
			bool bDataRcvd = false;

			while (threadState == eThreadsStates.eRunning)
			{
				bDataRcvd = false;
				lock (qData.SyncRoot)
				{
					if (qData.Count > 0)
						bDataRcvd = true;
				}

				if (!bDataRcvd)
				{
					Thread.Sleep(10);
				}
				else
				{
					Invoke(ehProcessRx);
				}

			}
		}
		/// <summary>
		/// Handles one queued reply in either mode. It parses the reply, then chooses the next
		/// step: close on a suspend request, open the reset dialog if one is pending, send the next
		/// command if the cycle is unfinished, or redraw and rearm the timer for a 1 s refresh once
		/// it is complete.
		/// </summary>
		void ProcessF4RxBack(object o,EventArgs e)
		{
			bool bDataRcvd = false;
			string str;

			lock (qData.SyncRoot)
			{
				if (qData.Count > 0)
					bDataRcvd = true;
			}

			str = "";
			if (bDataRcvd)
			{
				lock (qData.SyncRoot)
				{
					str = (string) qData.Dequeue();
				}
			}
				 
			if (accessLoopState == eEcuAccessLoopState.eSuspendRequested)
				Invoke(new EventHandler (this.FaultsLoopSusEvent));
			else
			{
				ProcessFaults(str);//process the current response

				if (bResetPending)
				{
					Invoke(new EventHandler (this.ResetEcuEvent));
				}
				else
				{
					if (fltLoopState != eFaultLoopState.eComplete)//while search incomplete
					{
						if (threadState == eThreadsStates.eRunning)
						{
							if (accessLoopState == eEcuAccessLoopState.eSuspendRequested)
								Invoke(new EventHandler (this.FaultsLoopSusEvent));
							else
								if (!SendFaultCmd())
									return;
						}
					}
					else
					{
						ConfigureScreen();
						StartTimer.Interval = 1000;
						StartTimer.Enabled = true;
					}
				}
			}
		}
		/// <summary>
		/// Clears the flag first, so that a reply arriving later does not reopen the dialog. Yes
		/// sends "04". No marks the cycle complete and starts a fresh one at once.
		/// </summary>
		private void ResetEcuEvent(object sender, System.EventArgs e)
		{
			bResetPending = false;
			//ask if its ok to reset the vehicle ECU
			DialogResult dlgRes;
			string s;  
			s = "This will clear the ECU of all stored fault data.";
			s +="\n\nAre you sure you want to do this?";
			s +="\n\n\tMore information:";
			s +="\nYou have requested to clear the following information from the vehicle ECU:";
			s +="\n Clear number of diagnostic trouble codes";
			s +="\n Clear diagnostic trouble codes";
			s +="\n Clear trouble code for frame data";
			s +="\n Clear all frame data";
			s +="\n Clear status of system monitoring tests";
			s +="\n Clear onboard monitoring test results";
			s +="\n Clear distance travelled while MIL is activated.";

			dlgRes = MessageBox.Show ( s, "Clearing ECU Data",
				MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

			if (DialogResult.Yes == dlgRes)
			{
				fltLoopState = eFaultLoopState.eReset04;
				SendFaultCmd();
			}
			else
			{
				accessLoopState = eEcuAccessLoopState.eLooping;
				fltLoopState = eFaultLoopState.eComplete;
				StartTimer.Enabled = false;
				Invoke(new EventHandler (this.FaultLoopStartEvent));
			}
		}

		/// <summary>
		/// Starts a cycle by sending "0101". Its reply drives the rest of the chain through
		/// ProcessF4RxBack.
		/// </summary>
		private void FaultLoopStartEvent(object sender, System.EventArgs e)
		{
			fltLoopState = eFaultLoopState.eGet0101;
			SendFaultCmd();
		}

		private void FaultsLoopSusEvent(object sender, System.EventArgs e)
		{
			FaultsLoopSuspended();
		}

		/// <summary>
		/// Stops the polling thread, stops the refresh timer, and closes the form with an OK
		/// result.
		/// </summary>
		private void FaultsLoopSuspended()
		{
			threadState = eThreadsStates.eStop;
			Thread.Sleep(50);

			StartTimer.Enabled = false;
			DialogResult = DialogResult.OK;
			Close();
		}

		void ShowCurrentFault()
		{
			int fc;
			bool isStored = true;

			labelCodeDescription.Text = "Searching DTC database. Please wait...";

			// Wraps the index back to 0 if the lists have shrunk since the last refresh.
			if (nCurrentDTCIndex >= (nPendingCount + nStoredCount))
				nCurrentDTCIndex = 0;

			if (nCurrentDTCIndex < nStoredCount)
			{
				fc = storedFaults[nCurrentDTCIndex];
			}
			else
			{
				isStored = false;
				fc = pendingFaults[nCurrentDTCIndex - nStoredCount];
			}

			int nTmp = nCurrentDTCIndex + 1;
			labelCodeIndex.Text = nTmp.ToString() + ":";

			// The top two bits choose the letter, and the low 14 bits give the four hex digits.
			// For example, 0x4123 gives ndx 1 and "0123", so "C0123", while 0x0160 gives "P0160".
			int ndx = ((fc >> 14) & 3);
			fc = fc & 0x3FFF;
			String sTemp = fc.ToString("X");
			if (sTemp.Length == 1)
				sTemp = "000" + sTemp;
			else
				if (sTemp.Length == 2)
					sTemp = "00" + sTemp;
				else
					if (sTemp.Length == 3)
						sTemp = "0" + sTemp;
					else
						sTemp = sTemp.Substring(0,4);

			bool isGeneric = true;
			// A leading '0' digit marks the code as generic; any other first digit shows it as
			// enhanced.
			if (sTemp.Substring(0, 1) != "0")
				isGeneric = false;

			if (isGeneric)
			{
				GenericOrEnhanced.Text = "Generic";
			}
			else
			{
				GenericOrEnhanced.Text = "Enhanced";
			}
			labelDTCCode.Text = "PCBU".Substring(ndx, 1) + sTemp;
			labelCodeDescription.Text = GetDescription(labelDTCCode.Text);

			if (isStored)
			{
				CodeTypeLabel.Text="Stored";
			}
			else
			{
				CodeTypeLabel.Text="Pending";
			}
		}
		/// <summary>
		/// Scans DTC-Generic.txt in the executable's folder for a line that starts with the code
		/// followed by a tab, and returns the text after the tab. The file is opened and read for
		/// every code shown. If it cannot be opened, a prompt to load it is returned.
		/// </summary>
		string GetDescription(string dtc)
		{
			string rootDir = Path.GetDirectoryName (Assembly.GetExecutingAssembly().Location);
			// The file containing the description.  Should be sitting in the same directory we are in.
			string sFilename = Path.Combine(rootDir, "DTC-Generic.txt");
			StreamReader sr = null;

			try
			{
				sr = new StreamReader (sFilename);
			}
			catch
			{
				return "Load the DTC file (DTC-Generic.txt) for descriptions of trouble codes.";
			}

			string line;
			bool fFound = false;
			string sFind = dtc + "\t";

			while ((line = sr.ReadLine()) != null)
			{
				if (line.StartsWith(sFind))
				{
					fFound = true;
					break;
				}
			}

			sr.Close();

			if (fFound)
			{
				return line.Substring(sFind.Length);
			}
			else
			{
				return "Please see appropriate service manual for manufacturer defined trouble codes.";
			}
		}
		private string ProcessFaults(string strRecvd)
		{
			int nPos;
			//clean out any nodata errors - substitute zeroed data
				
			if ((nPos = strRecvd.IndexOf("NODATA")) != -1)
			{
				if (eFaultLoopState.eGet03 == fltLoopState)
				{
					strRecvd = "43000000000000";
				}
				else
					if (eFaultLoopState.eGet07 == fltLoopState)
				{
					strRecvd = "47000000000000";
				}

			}
			// For the "0101" reply, the first byte after "4101" holds the lamp flag in bit 7 and
			// the code count in the low 7 bits. For example, 0x83 means lamp on and 3 codes. The
			// next byte gives support bits in its low three bits and completion bits in bits 4 to
			// 6. The following two bytes map eight more monitors bit by bit. In the last byte a
			// set bit makes Completed false.
			if (eFaultLoopState.eGet0101 == fltLoopState)
			{
				nPos = strRecvd.IndexOf("4101");
				if (nPos != -1)
				{
					string strTemp;
					Int32 iTemp;
					strTemp = strRecvd.Substring (nPos + 4, 2);
					iTemp = Int32.Parse(strTemp,NumberStyles.HexNumber); 
					if ((iTemp & 0x80) == 0x80)
						m_ecufault.MilIsOn = true;
					else
						m_ecufault.MilIsOn = false;
					m_ecufault.ReportedDTCFaults = iTemp & 0x7F;
					
					strTemp = strRecvd.Substring (nPos + 6, 2);
					iTemp = Int32.Parse(strTemp,NumberStyles.HexNumber); 
					m_ecufault.MisFireSupported = (((iTemp & 0x01) == 1)?true:false);
					m_ecufault.MisFireCompleted = (((iTemp & 0x10) == 0x10)?true:false);

					m_ecufault.FuelSupported = (((iTemp & 0x02) == 2)?true:false);
					m_ecufault.FuelCompleted = (((iTemp & 0x20) == 0x20)?true:false);

					m_ecufault.CCMSupported = (((iTemp & 0x04) == 4)?true:false);
					m_ecufault.CCMCompleted = (((iTemp & 0x40) == 0x40)?true:false);

					strTemp = strRecvd.Substring (nPos + 8, 2);
					iTemp = Int32.Parse(strTemp,NumberStyles.HexNumber); 

					m_ecufault.CATSupported = (((iTemp & 0x01) == 1)?true:false);
					m_ecufault.HCMSupported = (((iTemp & 0x02) == 2)?true:false);
					m_ecufault.EVASupported = (((iTemp & 0x04) == 4)?true:false);
					m_ecufault.AIRSupported = (((iTemp & 0x08) == 8)?true:false);
					m_ecufault.ACRSupported = (((iTemp & 0x10) == 0x10)?true:false);
					m_ecufault.O2SSupported = (((iTemp & 0x20) == 0x20)?true:false);
					m_ecufault.HTRSupported = (((iTemp & 0x40) == 0x40)?true:false);
					m_ecufault.EGRSupported = (((iTemp & 0x80) == 0x80)?true:false);

					strTemp = strRecvd.Substring (nPos + 10, 2);
					iTemp = Int32.Parse(strTemp,NumberStyles.HexNumber); 
					m_ecufault.CATCompleted = (((iTemp & 0x01) == 1)?false:true);
					m_ecufault.HCMCompleted = (((iTemp & 0x02) == 2)?false:true);
					m_ecufault.EVACompleted = (((iTemp & 0x04) == 4)?false:true);
					m_ecufault.AIRCompleted = (((iTemp & 0x08) == 8)?false:true);
					m_ecufault.ACRCompleted = (((iTemp & 0x10) == 0x10)?false:true);
					m_ecufault.O2SCompleted = (((iTemp & 0x20) == 0x20)?false:true);
					m_ecufault.HTRCompleted = (((iTemp & 0x40) == 0x40)?false:true);
					m_ecufault.EGRCompleted = (((iTemp & 0x80) == 0x80)?false:true);

                    fltLoopState = eFaultLoopState.eGet03;
				}
			}
			else
				if (fltLoopState == eFaultLoopState.eReset04)
				{
					// Any reply containing "44" is taken as confirmation of the clear, and the
					// cycle is marked complete.
					nPos = strRecvd.IndexOf("44");
					if (nPos != -1)
					{
						MessageBox.Show ( "The ECU has been cleared of all stored fault data.","ECU Reset",
							MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

						fltLoopState = eFaultLoopState.eComplete;
					}
				}
				else
					if (fltLoopState == eFaultLoopState.eGet03)
					{
						nPos = strRecvd.IndexOf("43");
						if (nPos != -1)
						{
							string strReplyParms = "00";
							// Keeps the text after the two-character reply header, minus the last
							// three characters. For example, with "43" at position 0 in a
							// 17-character reply, Substring(2, 12) is stored. Replies of five
							// characters or fewer store "00".
							if ((strRecvd.IndexOf("NODATA") == -1)	//if there was data
								&& (strRecvd.Length > (nPos+5)))
								strReplyParms = strRecvd.Substring (nPos + 2, strRecvd.Length - (nPos+5));

							m_ecufault.StoredDTCs = strReplyParms;

							fltLoopState = eFaultLoopState.eGet07;
						}
					}
					else
						if (fltLoopState == eFaultLoopState.eGet07)
						{
						
							nPos = strRecvd.IndexOf("47");
							if (nPos != -1)
							{
								string strReplyParms = "00";
								if ((strRecvd.IndexOf("NODATA") == -1)	//if there was data
									&& (strRecvd.Length > (nPos+5)))
									strReplyParms = strRecvd.Substring (nPos + 2, strRecvd.Length - (nPos+5));

								m_ecufault.PendingDTCs = strReplyParms;
                                // Hides the startup form once the first full read is in, since
                                // "07" is the last request of a cycle.
                                formStartUp.Hide();
				
								fltLoopState = eFaultLoopState.eComplete;
							}
						}
						else
						{
							// Reached when a reply arrives while the state is eIdle or eComplete.
							MessageBox.Show ( "Unknown DTC Fault processing data received. \nContact software supplier and provide the error (log.txt) file",
								"ECU Data Error");
						}

			return "";
		}

		/// <summary>
		/// Maps the current state to its command string, and sends nothing for eIdle or eComplete.
		/// A suspend request closes the form instead. In live mode ActivateRx is called again
		/// before each Write.
		/// </summary>
		private bool SendFaultCmd()
		{
			if (accessLoopState == eEcuAccessLoopState.eSuspendRequested)
			{
				Invoke(new EventHandler (this.FaultsLoopSusEvent));
				return false;
			}
			string sTemp="";  
			if (fltLoopState == eFaultLoopState.eGet0101) sTemp="0101";
			if (fltLoopState == eFaultLoopState.eGet03) sTemp="03"; 
			if (fltLoopState == eFaultLoopState.eReset04) sTemp="04"; 
			if (fltLoopState == eFaultLoopState.eGet07) sTemp="07";
			if (sTemp == "")
				return false;

			if (!m_bSimulation)
			{
				mybtc.ActivateRx();
				mybtc.Write(sTemp);
			}
			else
			{
				SimulateTx(sTemp);
			}

			return (false);
		}

		/// <summary>
		/// Queues a fixed reply for each command and enables SimulateTimer, so that the reply is
		/// handled 150 ms later, much like a real one. After "04", later replies switch to the
		/// zeroed set.
		/// </summary>
		void SimulateTx(string strFaultCmd)
		{
			string strTemp = "";
			switch(strFaultCmd)
			{
				case "0101":
					if (bSimWasReset)
						strTemp = "410100777777"; //testing values 412 01 00777777
					else
						strTemp = "410184377733"; //testing values
					break;
				case "03":
					if (bSimWasReset)
						strTemp = "43000000000000"; //testing values
					else
						strTemp = "43016001500000"; //testing values
					break;
				case "04":					  
					bSimWasReset=true;
					strTemp="44";

					break;
				case "07":
					if (bSimWasReset)
						strTemp = "47000000000000"; //testing values
					else
						strTemp="47016201510000"; //testing values 47 0162 0151 0000 
					break;
			}

			lock (qData.SyncRoot)
			{
				qData.Enqueue (strTemp);
			}

			SimulateTimer.Enabled=true;
		}
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent(){
			ResourceManager resources = new ResourceManager(typeof(Form4));
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.labelDTCCode = new System.Windows.Forms.Label();
			this.labelCodeDescription = new System.Windows.Forms.Label();
			this.CodeTypeLabel = new System.Windows.Forms.Label();
			this.GenericOrEnhanced = new System.Windows.Forms.Label();
			this.labelMisFire = new System.Windows.Forms.Label();
			this.labelFuel = new System.Windows.Forms.Label();
			this.labelCCM = new System.Windows.Forms.Label();
			this.labelCAT = new System.Windows.Forms.Label();
			this.labelHCA = new System.Windows.Forms.Label();
			this.labelEVA = new System.Windows.Forms.Label();
			this.labelAIR = new System.Windows.Forms.Label();
			this.labelACR = new System.Windows.Forms.Label();
			this.labelO2S = new System.Windows.Forms.Label();
			this.labelHTR = new System.Windows.Forms.Label();
			this.labelEGR = new System.Windows.Forms.Label();
			this.labelMilSts = new System.Windows.Forms.Label();
			this.labelCodesFound = new System.Windows.Forms.Label();
			this.labelCodeIndex = new System.Windows.Forms.Label();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			this.mainMenu1.MenuItems.Add(this.menuItem2);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Done";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.MenuItems.Add(this.menuItem3);
			this.menuItem2.MenuItems.Add(this.menuItem5);
			this.menuItem2.MenuItems.Add(this.menuItem4);
			this.menuItem2.Text = "Menu";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Text = "Reset ECU";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Text = "Freeze Frame";
			// 
			// menuItem4
			// 
			this.menuItem4.Text = "Next Code";
			this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
			// 
			// labelDTCCode
			// 
			this.labelDTCCode.Font = new System.Drawing.Font("Nina", 18F, System.Drawing.FontStyle.Bold);
			this.labelDTCCode.ForeColor = System.Drawing.SystemColors.Highlight;
			this.labelDTCCode.Location = new System.Drawing.Point(40, 72);
			this.labelDTCCode.Size = new System.Drawing.Size(80, 28);
			this.labelDTCCode.Text = "Wait..";
			this.labelDTCCode.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelCodeDescription
			// 
			this.labelCodeDescription.Font = new System.Drawing.Font("Courier New", 10F, System.Drawing.FontStyle.Regular);
			this.labelCodeDescription.Location = new System.Drawing.Point(0, 112);
			this.labelCodeDescription.Size = new System.Drawing.Size(176, 72);
			this.labelCodeDescription.Text = "Reading fault codes from ECU, please wait.";
			// 
			// CodeTypeLabel
			// 
			this.CodeTypeLabel.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.CodeTypeLabel.ForeColor = System.Drawing.SystemColors.Highlight;
			this.CodeTypeLabel.Location = new System.Drawing.Point(120, 72);
			this.CodeTypeLabel.Size = new System.Drawing.Size(56, 16);
			this.CodeTypeLabel.Text = "Pending";
			// 
			// GenericOrEnhanced
			// 
			this.GenericOrEnhanced.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.GenericOrEnhanced.ForeColor = System.Drawing.SystemColors.Highlight;
			this.GenericOrEnhanced.Location = new System.Drawing.Point(120, 88);
			this.GenericOrEnhanced.Size = new System.Drawing.Size(56, 16);
			this.GenericOrEnhanced.Text = "Enhanced";
			// 
			// labelMisFire
			// 
			this.labelMisFire.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelMisFire.Size = new System.Drawing.Size(28, 16);
			this.labelMisFire.Text = "MIS";
			this.labelMisFire.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelFuel
			// 
			this.labelFuel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelFuel.Location = new System.Drawing.Point(28, 0);
			this.labelFuel.Size = new System.Drawing.Size(28, 16);
			this.labelFuel.Text = "FUE";
			this.labelFuel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelCCM
			// 
			this.labelCCM.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelCCM.Location = new System.Drawing.Point(56, 0);
			this.labelCCM.Size = new System.Drawing.Size(28, 16);
			this.labelCCM.Text = "CCM";
			this.labelCCM.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelCAT
			// 
			this.labelCAT.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelCAT.Location = new System.Drawing.Point(0, 16);
			this.labelCAT.Size = new System.Drawing.Size(28, 16);
			this.labelCAT.Text = "CAT";
			this.labelCAT.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelHCA
			// 
			this.labelHCA.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelHCA.Location = new System.Drawing.Point(28, 16);
			this.labelHCA.Size = new System.Drawing.Size(28, 16);
			this.labelHCA.Text = "HCA";
			this.labelHCA.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelEVA
			// 
			this.labelEVA.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelEVA.Location = new System.Drawing.Point(56, 16);
			this.labelEVA.Size = new System.Drawing.Size(28, 16);
			this.labelEVA.Text = "EVA";
			this.labelEVA.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelAIR
			// 
			this.labelAIR.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelAIR.Location = new System.Drawing.Point(84, 16);
			this.labelAIR.Size = new System.Drawing.Size(28, 16);
			this.labelAIR.Text = "AIR";
			this.labelAIR.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelACR
			// 
			this.labelACR.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelACR.Location = new System.Drawing.Point(0, 32);
			this.labelACR.Size = new System.Drawing.Size(28, 16);
			this.labelACR.Text = "ACR";
			this.labelACR.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelO2S
			// 
			this.labelO2S.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelO2S.Location = new System.Drawing.Point(28, 32);
			this.labelO2S.Size = new System.Drawing.Size(28, 16);
			this.labelO2S.Text = "O2S";
			this.labelO2S.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelHTR
			// 
			this.labelHTR.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelHTR.Location = new System.Drawing.Point(56, 32);
			this.labelHTR.Size = new System.Drawing.Size(28, 16);
			this.labelHTR.Text = "HTR";
			this.labelHTR.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelEGR
			// 
			this.labelEGR.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelEGR.Location = new System.Drawing.Point(84, 32);
			this.labelEGR.Size = new System.Drawing.Size(28, 16);
			this.labelEGR.Text = "EGR";
			this.labelEGR.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelMilSts
			// 
			this.labelMilSts.Font = new System.Drawing.Font("Nina", 14F, System.Drawing.FontStyle.Bold);
			this.labelMilSts.ForeColor = System.Drawing.Color.Gray;
			this.labelMilSts.Location = new System.Drawing.Point(120, 0);
			this.labelMilSts.Size = new System.Drawing.Size(56, 48);
			this.labelMilSts.Text = "MIL --";
			this.labelMilSts.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelCodesFound
			// 
			this.labelCodesFound.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelCodesFound.Location = new System.Drawing.Point(8, 48);
			this.labelCodesFound.Size = new System.Drawing.Size(112, 14);
			this.labelCodesFound.Text = "MIL Codes found:";
			// 
			// labelCodeIndex
			// 
			this.labelCodeIndex.Font = new System.Drawing.Font("Nina", 12F, System.Drawing.FontStyle.Regular);
			this.labelCodeIndex.ForeColor = System.Drawing.SystemColors.Highlight;
			this.labelCodeIndex.Location = new System.Drawing.Point(0, 76);
			this.labelCodeIndex.Size = new System.Drawing.Size(28, 28);
			this.labelCodeIndex.Text = "-";
			this.labelCodeIndex.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// Form4
			// 
			this.ControlBox = false;
			this.Controls.Add(this.labelCodeIndex);
			this.Controls.Add(this.labelCodesFound);
			this.Controls.Add(this.labelMilSts);
			this.Controls.Add(this.labelEVA);
			this.Controls.Add(this.labelAIR);
			this.Controls.Add(this.labelACR);
			this.Controls.Add(this.labelO2S);
			this.Controls.Add(this.labelHTR);
			this.Controls.Add(this.labelEGR);
			this.Controls.Add(this.labelCAT);
			this.Controls.Add(this.labelHCA);
			this.Controls.Add(this.labelCCM);
			this.Controls.Add(this.labelFuel);
			this.Controls.Add(this.labelMisFire);
			this.Controls.Add(this.GenericOrEnhanced);
			this.Controls.Add(this.CodeTypeLabel);
			this.Controls.Add(this.labelCodeDescription);
			this.Controls.Add(this.labelDTCCode);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = "I/M MONITOR STATUS";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form4_KeyDn);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form4_Closing);
			this.Load += new System.EventHandler(this.Form4_Load);
			this.Closed += new System.EventHandler(this.Form4_Closed);

		}
		#endregion

		/// <summary>
		/// Done closes at once between cycles. During a cycle it only requests a suspend, which the
		/// timer or the next reply carries out.
		/// </summary>
		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			if  ((accessLoopState == eEcuAccessLoopState.eLooping) && (fltLoopState == eFaultLoopState.eComplete))
			{
				Invoke(new EventHandler (this.FaultsLoopSusEvent)); 
				return;
			}

			accessLoopState = eEcuAccessLoopState.eSuspendRequested;
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Opens the clear dialog now only between cycles. Otherwise the pending flag makes
		/// ProcessF4RxBack open it after the current reply.
		/// </summary>
		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			bResetPending=true;

			if ((accessLoopState == eEcuAccessLoopState.eLooping ) && (fltLoopState == eFaultLoopState.eComplete))
				Invoke(new EventHandler (this.ResetEcuEvent)); 
		}
		void ShowNextFault()
		{
			int totFaults = nPendingCount + nStoredCount;

			// With no codes the "no codes" text stays as it is.
			if (totFaults == 0)
				return;
			nCurrentDTCIndex ++;
			if (nCurrentDTCIndex >= totFaults)
				nCurrentDTCIndex = 0;

			ShowCurrentFault();

		}
		/// <summary>
		/// Steps back through the combined list and wraps from 0 to the last code. With one code or
		/// none it resets the index and returns without redrawing.
		/// </summary>
		void ShowLastFault()
		{
			int totFaults = nPendingCount + nStoredCount;

			if (totFaults <= 1)
			{
				nCurrentDTCIndex = 0;
				return;
			}
			else
				if (nCurrentDTCIndex == 0)
			{
				nCurrentDTCIndex = totFaults-1;
			}
			else
				nCurrentDTCIndex--;

			ShowCurrentFault();

		}
		private void menuItem4_Click(object sender, System.EventArgs e)
		{
			ShowNextFault();
		}

		/// <summary>
		/// One-shot: the timer disables itself, then hands the simulated reply to ProcessF4RxBack
		/// on the UI thread.
		/// </summary>
		public void SimulateRxEventProcessor(Object myObject,EventArgs myEventArgs) 
		{
			SimulateTimer.Enabled = false;

			if (ehSimulate == null)
				ehSimulate = new EventHandler (this.ProcessF4RxBack);
			Invoke(ehSimulate); 
		}

		private void Form4_Load(object sender, System.EventArgs e)
		{
		
		}

		private void Form4_KeyDn(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch(e.KeyCode)
			{
				case Keys.Up:
				case Keys.Left:
					ShowLastFault();
					break;
				case Keys.Right:
				case Keys.Down:
					ShowNextFault();
					break;
			}
		}

		private void Form4_Closed(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Same rule as Done: close directly between cycles, otherwise set the suspend flag for the
		/// loop to act on.
		/// </summary>
		private void Form4_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if ((accessLoopState == eEcuAccessLoopState.eLooping ) && (fltLoopState == eFaultLoopState.eComplete))
			{
				Invoke(new EventHandler (this.FaultsLoopSusEvent)); 
				return;
			}

			accessLoopState = eEcuAccessLoopState.eSuspendRequested;
		}
	}
}
