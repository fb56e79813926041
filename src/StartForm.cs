/*
 * Start screen and entry point; its Next command runs the whole session in ProcessSPVScan. That
 * loop shows CommsTest and reads the result code sent back through the TellParentResult delegate
 * into m_nDlgRes. It records the Bluetooth address or a marker in AppPrefs, then opens Form3 when
 * the ECU is ready or simulated, or offers a retry on a comms error. It repeats until the code is
 * quit, then shows Form5 on a first run and Form2 before closing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FenraLor
{
	/// <summary>
	/// Summary description for StartForm.
	/// </summary>
	public class StartForm : System.Windows.Forms.Form
	{
		#region ReSx
		/// <summary>
		/// Result codes passed through TellParentResult. CommsTest sends 1, 2, 3, 5 and 80, and
		/// m_nDlgRes holds the latest one.
		/// </summary>
		private const int nDlgResNone =		0;
		
		private const int nDlgResQuit =		1;
		private const int nDlgResECU_OK =	2;
		private const int nDlgResECU_OK_CAN =	5;
		private const int nDlgResSimulate =	3;
		private const int nDlgResComPort =	4;
		  
		private const int nDlgResSensor1 =	11;
		private const int nDlgResSensor2 =	12;
		private const int nDlgResSensor3 =	13;
		private const int nDlgResSensor4 =	14;
		   
		private const int nDlgResFaults =	21;
		private const int nDlgResClearAll = 22;
		  
		private const int nDlgResOptions =	30;
		  
		private const int nDlgResCommsError =	80;
		#endregion
		
		private System.Windows.Forms.MainMenu mainMenuStart;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label3;
		private UIHelper uiHelp;

		/// <summary>
		/// Rescales a control's position and size through uiHelp. It needs uiHelp and the controls
		/// to exist, so it runs after InitializeComponent.
		/// </summary>
		void ModUI(Label lbl)
	    {
            lbl.Location = new System.Drawing.Point(uiHelp.ScaleX(lbl.Location.X), uiHelp.ScaleY(lbl.Location.Y));
		    lbl.Size = new System.Drawing.Size(uiHelp.ScaleX(lbl.Size.Width), uiHelp.ScaleY(lbl.Size.Height));
	    }

        void ModUI(PictureBox lbl)
        {
            lbl.Location = new System.Drawing.Point(uiHelp.ScaleX(lbl.Location.X), uiHelp.ScaleY(lbl.Location.Y));
            lbl.Size = new System.Drawing.Size(uiHelp.ScaleX(lbl.Size.Width), uiHelp.ScaleY(lbl.Size.Height));
        }

		
		/// <summary>
		/// Set when the stored value is the first-run marker "00", and again when a first run
		/// chooses Simulate. It adds Form5 at the end of the session.
		/// </summary>
		private bool bRequestTextInfo = false;
		private int m_nDlgRes = nDlgResNone;
		public TellParentResult m_tellme;
		/// <summary>
		/// Once a CAN result has been seen, this stays true for the rest of the session and is
		/// passed to every later Form3.
		/// </summary>
		private bool bCanProtocolDetected = false ;

		public StartForm()
		{
			//
			// Required for Windows Form Designer support
			//
			uiHelp = new UIHelper();
			InitializeComponent();
			ModUI(label1);
			ModUI(pictureBox1);
			ModUI(label2);
			ModUI(label3);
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(StartForm));
			this.mainMenuStart = new System.Windows.Forms.MainMenu();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.label3 = new System.Windows.Forms.Label();
			// 
			// mainMenuStart
			// 
			this.mainMenuStart.MenuItems.Add(this.menuItem3);
			this.mainMenuStart.MenuItems.Add(this.menuItem4);
			// 
			// menuItem3
			// 
			this.menuItem3.Text = "Next";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Text = "Done";
			this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Size = new System.Drawing.Size(144, 40);
			this.label1.Text = "Wireless Automotive Diagnostics";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.label2.Location = new System.Drawing.Point(16, 64);
			this.label2.Size = new System.Drawing.Size(32, 16);
			this.label2.Text = "with";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(40, 88);
			this.pictureBox1.Size = new System.Drawing.Size(96, 64);
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.label3.Location = new System.Drawing.Point(104, 160);
			this.label3.Size = new System.Drawing.Size(72, 16);
			this.label3.Text = "Version 1.2";
			this.label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// StartForm
			// 
			this.Controls.Add(this.label3);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Menu = this.mainMenuStart;
			this.Text = "EllaVik";

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[MTAThread]
		static void Main() 
		{
			Application.Run(new StartForm());
		}

		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			ProcessSPVScan();
		}
		private void menuItem4_Click(object sender, System.EventArgs e)
		{
			Close();
		}
		
		public void TellParentResult(int nRes)
		{
			m_nDlgRes = nRes;
		}

		public void ProcessSPVScan()
		{
			m_tellme = new TellParentResult(TellParentResult);
			BtComms btc = new BtComms();

			AppPrefs ap = new AppPrefs();
			bool bLastBtAddrSaved=false;
			string strPrevBtAddr;
			string strLastBtAddr = ap.GetLastBtAddr();
			// "00" marks a first run, and "01", "SS" and "ST" are markers written further down, so
			// none of the four is used as an address.
			if(strLastBtAddr == "00")
			{
				bRequestTextInfo = true; //"first time" here
			}

			if((strLastBtAddr == "00")||(strLastBtAddr == "01")||(strLastBtAddr == "SS")||(strLastBtAddr == "ST"))
				strPrevBtAddr = "";
			else
				strPrevBtAddr = strLastBtAddr;

			btc.m_strBtAddr = strPrevBtAddr;

			CommsTest comtest = null;
			Form3 scanOptions = null;

			m_nDlgRes = nDlgResNone;
			DialogResult dlgResBad;
			while (m_nDlgRes != nDlgResQuit)
			{
				// Reset before each CommsTest. A window closed without reporting leaves 0, which
				// opens neither dialog and loops again.
				m_nDlgRes = nDlgResNone;
				comtest = new CommsTest(m_tellme,btc);		
				comtest.ShowDialog();
				comtest.Dispose();


				// An open link saves its address once per session. Otherwise "SS" or "ST" records
				// a simulated run, with "SS" only when the stored value was "00", and "01" records
				// a run without a link.
				if(btc.m_bBtOpened)
				{
					if(bLastBtAddrSaved == false)
						ap.SaveLastBtAddr(btc.m_strBtAddr);
					bLastBtAddrSaved = true;
				}
                else if (m_nDlgRes == nDlgResSimulate)
                {
                    if (strLastBtAddr == "00")
                    {
                        ap.SaveLastBtAddr("SS");
                        bRequestTextInfo = true;
                    }
                    else
                    {
                        ap.SaveLastBtAddr("ST");
                    }
                }
                else
                {
					ap.SaveLastBtAddr ("01");
				}
				
				// Form3 also receives m_tellme and can change m_nDlgRes. A 1 from it ends the
				// loop, 80 shows a message, and anything else starts CommsTest again.
				if ((m_nDlgRes == nDlgResECU_OK)||(m_nDlgRes == nDlgResSimulate)||(m_nDlgRes == nDlgResECU_OK_CAN))
				{
					if(m_nDlgRes == nDlgResECU_OK_CAN)
					{
						bCanProtocolDetected = true;					
					}

					scanOptions = new Form3(m_tellme,btc, m_nDlgRes, bCanProtocolDetected );	
					scanOptions.ShowDialog();
					scanOptions.Dispose();

					if (m_nDlgRes == nDlgResCommsError)
					{
						MessageBox.Show("Communications Problem","Error");
					}
				}
				else if (m_nDlgRes == nDlgResCommsError)
				{
					// Cancel ends the loop. Retry keeps btc and its address, or, if the user
					// answers No to "Same Again?", swaps in a fresh BtComms with no address so the
					// next CommsTest asks for a device.
					dlgResBad = MessageBox.Show("Communications Problem.\n\nMake sure: \n-The ignition is switched on.\n-The vehicle is OBD-II / EOBD compliant\n\nRetry accessing the ECU, or cancel?","Error",MessageBoxButtons.RetryCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);
					if(dlgResBad != DialogResult.Retry)
					{
						m_nDlgRes = nDlgResQuit;
					}
					else
					{
						dlgResBad = MessageBox.Show("Do you wish to try with the same Bluetooth device?","Same Again?",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);
						if(dlgResBad != DialogResult.Yes)
						{
							btc.Close();
							btc = new BtComms();
							btc.m_strBtAddr = "";
						}
					}
				}
			}
			// Closes the link once the loop ends, before the closing screens.
			btc.Close();
			Form5 scantextoptions;
			if(bRequestTextInfo)
			{
				scantextoptions = new Form5();
				scantextoptions.ShowDialog();
				scantextoptions.Dispose();
			}

			Form2 ad = new Form2();
			ad.ShowDialog();
			ad.Dispose();
			Close();
		}
	}
}
