/*
 * Drives a Bluetooth link to an OBD adapter through a fixed handshake and reports the outcome to
 * the caller as an integer code through the m_tellparent delegate before closing. At start,
 * GeneralUseTimer either reconnects to the address already held in btc or shows steps for picking
 * a device from the Connect menu. ChangeCommState sends each request. btc delivers replies to
 * DataRx, and a background thread started on the first reply hands each one to ProcessRxInBack on
 * the UI thread, where ProcessResponse moves eObdState on before the next request. Reaching
 * eComplete stops that thread and closes the form.
 */
using System;
using System.Collections;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using OpenNETCF.Net;

namespace FenraLor
{
	public class CommsTest : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainCommMenu;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.Label labelCommsText;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItemComPort;
		private System.Windows.Forms.MenuItem menuItemBluetooth;
		private System.Windows.Forms.MenuItem menuItemSim;
		private BtComms btc;
		public TellParentResult m_tellparent;
		/// <summary>
		/// The handshake moves from open port to ATZ and then 0100. A Car-Pal adapter adds ATDP and
		/// at most one follow-up step before eComplete. Only ProcessResponse moves between steps;
		/// Quit and Simulate jump straight to eComplete, which also ends ProcessRx.
		/// </summary>
		private enum ObdState { eOpenPort, eSendATZ, eSend0100, eSendAtdp, eKillKwpKAM, eSetPwmTargetFilter, eComplete };
		private ObdState eObdState;
		/// <summary>
		/// Gate between DataRx and ProcessRx. Only eIdle lets a new reply be queued, eNewRx tells
		/// the thread to hand it on, and eRxProcessing holds until ProcessRxInBack has taken it
		/// from the queue.
		/// </summary>
		private enum eRxState { eIdle, eNewRx, eRxProcessing };
		private eRxState RxState = eRxState.eIdle;
		/// <summary>
		/// Reset by every ChangeCommState call and compared by SecsHaveElapsed.
		/// </summary>
		private System.DateTime mTicks;
		private System.Windows.Forms.Timer GeneralUseTimer;
		private System.Windows.Forms.Timer CommsGuardTimer;
		private int m_nTimerCount = 0;
		/// <summary>
		/// Set to 1 when the Car-Pal banner contains "1.00" and to 2 for any other Car-Pal banner.
		/// In the ATDP step, only version 1 turns a KWP reply into the keep-alive step.
		/// </summary>
		private int m_nCarPalVersion = 0;
		private UIHelper uiHelp;
		private bool m_bShowingWaitDlg = false;
		/// <summary>
		/// Counts consecutive failed 0100 replies. It resets on success, or when the handshake
		/// gives up after the third failure.
		/// </summary>
		private int nEcuRetries = 0;
		
		private FormStartUpECUAccess formStartUp;
		public CommsTest(TellParentResult tellparent, BtComms btc)
		{

			//
			// Required for Windows Form Designer support
			//
			this.m_tellparent = tellparent;
			InitializeComponent();
			// Starting in eOpenPort is what lets the first GeneralUseTimer tick try a connection.
			eObdState = ObdState.eOpenPort;
			this.btc = btc;
			GeneralUseTimer = new System.Windows.Forms.Timer();
			GeneralUseTimer.Tick += new System.EventHandler(this.StartEventProcessor);
			// The timer starts enabled, so StartEventProcessor runs soon after construction.
			// CommsGuardTimer stays off until SendToOBDUnit arms it.
			GeneralUseTimer.Enabled = true;
			CommsGuardTimer = new System.Windows.Forms.Timer();
			CommsGuardTimer.Tick += new System.EventHandler(this.CommsGuardEventProcessor);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainCommMenu = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItemComPort = new System.Windows.Forms.MenuItem();
			this.menuItemBluetooth = new System.Windows.Forms.MenuItem();
			this.menuItemSim = new System.Windows.Forms.MenuItem();
			this.labelCommsText = new System.Windows.Forms.Label();
			// 
			// mainCommMenu
			// 
			this.mainCommMenu.MenuItems.Add(this.menuItem1);
			this.mainCommMenu.MenuItems.Add(this.menuItem2);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Quit";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.MenuItems.Add(this.menuItemComPort);
			this.menuItem2.MenuItems.Add(this.menuItemBluetooth);
			this.menuItem2.MenuItems.Add(this.menuItemSim);
			this.menuItem2.Text = "Connect";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItemComPort
			// 
			this.menuItemComPort.Text = "COM port";
			this.menuItemComPort.Click += new System.EventHandler(this.menuItemComPort_Click);
			// 
			// menuItemBluetooth
			// 
			this.menuItemBluetooth.Text = "Bluetooth";
			this.menuItemBluetooth.Click += new System.EventHandler(this.menuItemBluetooth_Click);
			// 
			// menuItemSim
			// 
			this.menuItemSim.Text = "Simulate";
			this.menuItemSim.Click += new System.EventHandler(this.menuItemSim_Click);
			// 
			// labelCommsText
			// 
			this.labelCommsText.Font = new System.Drawing.Font("Nina", 8F, System.Drawing.FontStyle.Regular);
			this.labelCommsText.Location = new System.Drawing.Point(16, 16);
			this.labelCommsText.Size = new System.Drawing.Size(144, 152);
			this.labelCommsText.Text = "CommsOutput";
			// 
			// CommsTest
			// 
			this.ControlBox = false;
			this.Controls.Add(this.labelCommsText);
			this.MaximizeBox = false;
			this.Menu = this.mainCommMenu;
			this.MinimizeBox = false;
			this.Text = "OBD ECU Access";
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.CommsTest_KeyUp);

		}
		#endregion


		/// <summary>
		/// Set from the ATZ banner. Only when it is true does a good 0100 reply lead on to ATDP
		/// instead of finishing.
		/// </summary>
		private bool bCarPalInUse = false;
		/// <summary>
		/// Carries reply strings from DataRx to ProcessRxInBack. Both sides lock it because they
		/// run on different threads.
		/// </summary>
		private Queue qData = new Queue();
		/// <summary>
		/// Created on the first DataRx call and never replaced. It leaves its loop once eObdState
		/// reaches eComplete.
		/// </summary>
		private Thread m_thdRx;
		/// <summary>
		/// Sends the request for the current state. The first call also shows the wait dialog, and
		/// each exit path closes it through m_bShowingWaitDlg. In eOpenPort or eComplete nothing is
		/// sent.
		/// </summary>
		private void ChangeCommState()
		{
			mTicks = DateTime.Now;

			if (m_bShowingWaitDlg == false)
			{
				formStartUp = new FormStartUpECUAccess();
				formStartUp.Show();
				m_bShowingWaitDlg = true;
			}

			switch (eObdState)
			{
				case ObdState.eSendATZ:
					labelCommsText.Text += "\nInitialising Device";
					SendToOBDUnit("ATZ");
					break;
				case ObdState.eSend0100:
					labelCommsText.Text += "\nAccessing ECU";
					SendToOBDUnit("0100");
					break;
				case ObdState.eSendAtdp:
					SendToOBDUnit("ATDP");
					break;
				case ObdState.eKillKwpKAM:
					SendKwpKamKill();
					break;
				case ObdState.eSetPwmTargetFilter:
					SendToOBDUnit("ATMR6B");
					break;
				case ObdState.eComplete:
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Arms CommsGuardTimer, which ProcessRxInBack disarms when a reply comes in, and calls
		/// ActivateRx on btc ahead of the write.
		/// </summary>
		private void SendToOBDUnit(string str_tx)
		{
            CommsGuardTimer.Enabled = true;
			btc.ActivateRx();
			btc.Write(str_tx);
		}



		private void SendKwpKamKill()
		{  
			byte[] str_tx = new byte[4];
			str_tx[0] = 0x13;
			str_tx[1] = 0x00;
			str_tx[2] = 0x00;
			// Sends the 3 bytes set above and waits for a 3-byte reply.
			btc.Write(str_tx,3,3);
		}
		/// <summary>
		/// Tests one bit of a 32-bit map whose top bit stands for value 1. For 1 the mask is
		/// 0x80000000; for 12 it is 0x80000000 &gt;&gt; 11 = 0x00100000. Zero returns false. C#
		/// takes a uint shift count mod 32, so 33 tests the same bit as 1.
		/// </summary>
		private bool IsPidSupported(uint uiPidMap, byte nPidVal)
		{
			if(nPidVal == 0)
				return false;
		
			bool bRes = false;
			int nShift = nPidVal - 1;
			uint uiPidBit = 0x80000000;

			uiPidBit >>= nShift;

			if((uiPidBit & uiPidMap) > 0)
				bRes = true;

			return(bRes);
		}

		/// <summary>
		/// Checks a reply against the current state and sets the next state. Leaving the state
		/// unchanged makes ProcessRxInBack resend that state's request. Codes sent to the parent
		/// are 2 for ready, 5 for ready on CAN and 80 for giving up.
		/// </summary>
		private void ProcessResponse(string strRecvd)
		{
			switch (eObdState)
			{
				case ObdState.eSendATZ:
					// A banner naming neither adapter leaves the state at eSendATZ, so ATZ is sent
					// again after "Fail" is shown.
					if (-1 != strRecvd.IndexOf("ELM323 v2.0"))
					{
						labelCommsText.Text += "\tOK";
						
						bCarPalInUse = false;
					}
					else if (-1 != strRecvd.IndexOf("Car-Pal"))
					{
						bCarPalInUse = true;
						if (-1 !=strRecvd.IndexOf("1.00"))
						{
							m_nCarPalVersion = 1;
						}
						else
						{
							m_nCarPalVersion = 2;
						}
						labelCommsText.Text += "\tOK";
					}
					else
					{
						labelCommsText.Text += "\tFail";
						return;
					}
					eObdState = ObdState.eSend0100;
					break;

				case ObdState.eSend0100:
					// "41 00" is the OBD-II positive reply to request 0100; a reply containing
					// "OK" is accepted too.
					if ((strRecvd.IndexOf("41 00") != -1) || (strRecvd.IndexOf("OK") != -1))
					{
						labelCommsText.Text += "\t\tOK";
						nEcuRetries = 0;
						// Only a Car-Pal adapter goes on to ATDP; any other adapter finishes here
						// with code 2.
						if (bCarPalInUse == false)
						{
							m_tellparent(2);
							if(m_bShowingWaitDlg)
							{
								formStartUp.Close();
								m_bShowingWaitDlg = false;
							}
							eObdState = ObdState.eComplete;
						}
						else
						{
							eObdState = ObdState.eSendAtdp;
						}
					}
					else
					{
						labelCommsText.Text += "\t\tFail";
						nEcuRetries ++;

                        // Blocks the UI thread for 1 s after the first failure, 2 s after the
                        // second and 3 s after the third. After the third, the handshake reports
                        // 80 and closes.
                        System.Threading.Thread.Sleep(1000 * nEcuRetries);

						//time to bail

						if (nEcuRetries > 2)
						{
							nEcuRetries = 0;
							eObdState = ObdState.eComplete;
                            System.Threading.Thread.Sleep(50);
							m_tellparent(80);
							if(m_bShowingWaitDlg)
							{
								formStartUp.Close();
                                m_bShowingWaitDlg = false;
							}
							Close();
							return;
						}

						// Going back to eSendATZ repeats the handshake from the adapter banner
						// onward.
						eObdState = ObdState.eSendATZ;
					}
					break;

				case ObdState.eSendAtdp:
					if((-1 != strRecvd.IndexOf("KWP"))&&(m_nCarPalVersion ==1)) //kwp proto with early cp without ATMR fixed
					{
						eObdState = ObdState.eKillKwpKAM;
					}
					else if ( (-1 == strRecvd.IndexOf("KWP")) && (-1 != strRecvd.IndexOf("PWM")) && (-1 == strRecvd.IndexOf("VPWM")) )
					{
						eObdState = ObdState.eSetPwmTargetFilter;
					}
					else
					{
						// Any other reply ends the handshake, with 5 when it names CAN and 2
						// otherwise.
						if(-1 != strRecvd.IndexOf("CAN")) //CAN proto
						{	
							m_tellparent(5);
						}
						else//Normal
						{
							m_tellparent(2);
						}
						
						if(m_bShowingWaitDlg)
						{
							formStartUp.Close();
							m_bShowingWaitDlg = false;
						}
						eObdState = ObdState.eComplete;
					}
					break;
				// Both follow-up steps finish on any reply, whatever its text.
				case ObdState.eKillKwpKAM:
				case ObdState.eSetPwmTargetFilter:
					m_tellparent(2);
					if(m_bShowingWaitDlg)
					{
						formStartUp.Close();
						m_bShowingWaitDlg = false;
					}
					eObdState = ObdState.eComplete;
					break;
				default:
					break;
			}
		}			



		/// <summary>
		/// Quit sets eComplete first so ProcessRx leaves its loop. It then stops the start-up
		/// timer, reports code 1, and closes the wait dialog and the form.
		/// </summary>
		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			eObdState = ObdState.eComplete;
            System.Threading.Thread.Sleep(50);
            GeneralUseTimer.Enabled = false;
            System.Threading.Thread.Sleep(50);
            m_tellparent(1); //bail out we want to quit
			if(m_bShowingWaitDlg)
			{
				formStartUp.Close();
				m_bShowingWaitDlg = false;
			}
			Close();
		}
		

		/// <summary>
		/// btc calls this for each received string once BtConnect has registered it; it only queues
		/// and leaves handling to ProcessRx. A string arriving while RxState is not eIdle is not
		/// queued.
		/// </summary>
		public void DataRx(string strDataRx)
		{
			if(RxState == eRxState.eIdle)
			{
				lock(qData)
				{
					qData.Enqueue(strDataRx);
				}
				RxState = eRxState.eNewRx;
			}
			if(m_thdRx == null)
			{
				m_thdRx = new Thread(new ThreadStart(ProcessRx));
				m_thdRx.Start();
			}
		}

		/// <summary>
		/// Runs off the UI thread, so the reply is handled on the UI thread through Invoke, and
		/// the form is closed there once the handshake is complete.
		/// </summary>
		public void ProcessRx()
		{
			// Invoke waits until ProcessRxInBack has finished on the UI thread, so replies are
			// handled one at a time in arrival order.
			EventHandler EvHandler = new EventHandler(ProcessRxInBack);
			while(eObdState != ObdState.eComplete)
			{
				if(RxState == eRxState.eNewRx)
				{
					RxState = eRxState.eRxProcessing;
					labelCommsText.Invoke(EvHandler);
				}
				else
				{
					// Polls every 10 ms while no reply is waiting.
					Thread.Sleep(10);
				}
			}
		}
		
		/// <summary>
		/// Disarms the cancel check and takes the queued reply. It then sends the next request, or
		/// closes the form once ProcessResponse has reached eComplete.
		/// </summary>
		private void ProcessRxInBack(Object o, EventArgs e)
		{			
			string str;
			CommsGuardTimer.Enabled = false;
			lock(qData)
			{
				str = (string)qData.Dequeue();
				// Idle before the next request goes out, so a quick reply to it is queued too.
				RxState = eRxState.eIdle;
			}
			ProcessResponse(str);
			if (eObdState != ObdState.eComplete)
			{
				ChangeCommState();
			}
			else
				Close();
		}

		private void frmCommTest_Closed(object sender, System.EventArgs e)
		{
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
		}

		private void menuItemComPort_Click(object sender, System.EventArgs e)
		{
		}

		public InformBtAddr m_informBta;
		/// <summary>
		/// The selection dialog reports its choice through InformBtAddr into m_strBtAddr. That
		/// address is then used to connect and, on success, to start the handshake at ATZ.
		/// </summary>
		private void menuItemBluetooth_Click(object sender, System.EventArgs e)
		{
			m_informBta = new InformBtAddr(InformBtAddr);
			BtDevSelection dlg = new BtDevSelection(btc.m_bc, m_informBta);
			dlg.ShowDialog();


			bool bRes = false;
			bRes = BtConnect(m_strBtAddr);
			if(bRes)
			{
				labelCommsText.Text = "Located OBD Device\tOK\n";
				eObdState = ObdState.eSendATZ;
				ChangeCommState();
			}
			else
			{
				labelCommsText.Text = "Located OBD Device\tFail\n";
			}
		}

		private bool isMsBtInstalled()
		{
			return(true);
		}
		
		private void menuItemSim_Click(object sender, System.EventArgs e)
		{
			// Setting eComplete makes the receive thread leave its loop, as Quit does.
			eObdState = ObdState.eComplete;
			m_tellparent(3);
			if(m_bShowingWaitDlg)
			{
				formStartUp.Close();
				m_bShowingWaitDlg = false;
			}
			Close();
		}
		
		private void CommsTest_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{

			switch (e.KeyCode)
			{
				case Keys.Left:
					break;
				case Keys.Up:
					break;
				case Keys.Right:
					break;
				case Keys.D1:  
					break;
				case Keys.D2:  
					break;
				default: break;
			}
		}

		/// <summary>
		/// Acts only in eOpenPort. With a stored address whose link is not open, it stops the timer
		/// and reconnects, clearing the address on failure. Otherwise it stops the timer and shows
		/// the steps for choosing a device.
		/// </summary>
		public void StartEventProcessor(System.Object myObject,
			EventArgs myEventArgs)
		{
			if (eObdState == ObdState.eOpenPort) //just starting
			{
				bool bRes = false;
				if(btc.m_strBtAddr != "")
				{
					if(btc.m_bBtOpened == false )
					{
						GeneralUseTimer.Enabled = false;
						GeneralUseTimer.Interval = 200;
						bRes=ConnectToLastGoodDevice();
						if(bRes == false)
						{
							btc.m_strBtAddr = "";
						}
						return;
					}
				}

				if(bRes == false)
				{
					
					GeneralUseTimer.Enabled = false;
					menuItemBluetooth.Enabled = isMsBtInstalled();
					labelCommsText.Text = "Please follow these steps:\n\n1)Turn on your vehicle's ignition.";
					labelCommsText.Text += "\n2)Connect your OBD Bluetooth\nTransmitter to the vehicle.";
					labelCommsText.Text += "\n3)Choose \"Connect\" from the menu below and choose\n\"2 Bluetooth\"";
				}
			}
		}

		/// <summary>
		/// While the wait dialog is up, checks its user_cancelled flag on each tick. When the flag
		/// is set, it stops itself and runs the Quit handler, which reports code 1.
		/// </summary>
		public void CommsGuardEventProcessor(System.Object myObject,
			EventArgs myEventArgs)
		{
			if(m_bShowingWaitDlg)
			{
				if(formStartUp.user_cancelled)
				{
					CommsGuardTimer.Enabled = false;
					this.Invoke(new EventHandler(menuItem1_Click));	
				}
			}
		}
		
		/// <summary>
		/// Returns true once more than secs seconds have passed since mTicks and restarts the count
		/// at that moment. With secs 2, a call 2.5 s after the last request gives true and a call 1
		/// s later gives false.
		/// </summary>
		private bool SecsHaveElapsed(int secs)
		{
			if(DateTime.Now.Subtract(mTicks).TotalSeconds > secs)
			{
				mTicks = DateTime.Now;
				return true;
			}
			return false;
		}
		
		private int nTimeoutCount = 0;

		/// <summary>
		/// Reuses the address held in btc. On success it starts the handshake at ATZ; on failure it
		/// shows the same steps as StartEventProcessor.
		/// </summary>
		private bool ConnectToLastGoodDevice()
		{
			bool bRes= false;

			bRes = BtConnect(btc.m_strBtAddr);
			if(bRes)
			{
				labelCommsText.Text = "Located OBD Device\tOK\n";
				eObdState = ObdState.eSendATZ;
				ChangeCommState();
			}
			else
			{
				labelCommsText.Text = "Failed to located prior OBD Device\n\n";
				labelCommsText.Text = "Please follow these steps:\n\n1)Turn on your vehicle's ignition.";
				labelCommsText.Text += "\n2)Connect your OBD Bluetooth\nTransmitter to the vehicle.";
				labelCommsText.Text += "\n3)Choose \"Connect\" from the menu below and choose\n\"2 Bluetooth\"";
			}
			return bRes;
		}

		public System.Guid ServiceGuid;
		private string m_strBtAddr;
		/// <summary>
		/// Registers DataRx as btc's receive callback before connecting, so replies reach this
		/// form, then connects with ServiceGuid and opens the stream. Either failure closes the
		/// wait dialog, shows a message and returns false. Only a successful connect stores the
		/// address in btc.
		/// </summary>
		private bool BtConnect(string strBtaddr)
		{
			
			bool bRes = false;

			btc.datarcvd = new DataRx(DataRx);

			try
			{
				
				btc.m_bc.Connect(new BluetoothEndPoint(BluetoothAddress.Parse(strBtaddr),ServiceGuid));    
				btc.m_strBtAddr = strBtaddr;
				bRes = true;      
			}
			catch
			{
				if(m_bShowingWaitDlg)
				{
					formStartUp.Close();
					m_bShowingWaitDlg = false;
				}
				MessageBox.Show("Failed to open Bluetooth connection.","Error",MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
			}


			if(bRes)
			{
				if(btc.OpenBluetooth() == false)
				{
					if(m_bShowingWaitDlg)
					{
						formStartUp.Close();
						m_bShowingWaitDlg = false;
					}
					MessageBox.Show("Failed to open Bluetooth stream.\n\nMake sure your Bluetooth radio is switched ON on this device and make sure the OBD Bluetooth transmitter paired to this device and ready.","Error",MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
					bRes = false;
				}
			}
			return(bRes);
		}

		/// <summary>
		/// Callback given to BtDevSelection; it only records the chosen address for
		/// menuItemBluetooth_Click.
		/// </summary>
		public void InformBtAddr(string strBtA)
		{
			m_strBtAddr = strBtA;
		}
	}
}
