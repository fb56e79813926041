/*
 * Shows the Bluetooth devices bonded to the local radio in a combo box, lets the user search for
 * more nearby devices, and hands the chosen device's ID as a string to the delegate the caller
 * supplied. The constructor creates the controls, rescales them through UIHelper, sets the primary
 * radio connectable and fills the list from the bonded devices. Both ways of filling the list bind
 * the device array as the data source and enable Connect only when at least one device is found.
 * Connect passes the selection to the delegate and closes the form, while Quit only closes it.
 */
namespace FenraLor 
{
      using System;
      using System.Drawing;
      using System.ComponentModel;
      using System.Windows.Forms;
      using OpenNETCF.Net.Bluetooth;
      using OpenNETCF.Net.Sockets;

      /// <InformBtAddr>
      /// Delegate function for selected bt addr delivery
      /// </InformBtAddr>
      /// <param name="str">String form of selected BT addr</param>
      /// <returns></returns>
      public delegate void InformBtAddr( string str);


      /// <summary>
      /// Form for selecting the Bluetooth device to connect to.
      /// </summary>
      public class BtDevSelection : System.Windows.Forms.Form
      {
            private System.Windows.Forms.Label label1;
            private System.Windows.Forms.ComboBox comboBoxDevices;
            private System.Windows.Forms.MainMenu mainMenuBt;
            BluetoothClient m_bc;
            private System.Windows.Forms.MenuItem menuItemQuit;
         private System.Windows.Forms.MenuItem menuItemMenu;
         private System.Windows.Forms.MenuItem menuItemFindMore;
         private System.Windows.Forms.Label labelCommsText;
         private System.Windows.Forms.MenuItem menuItemConnect;

         private UIHelper uiHelp;
   
            /// <summary>
            /// Receives the selected device ID; it is called only from the Connect handler, just
            /// before the form closes.
            /// </summary>
            InformBtAddr m_ibt;
            
      public BtDevSelection( BluetoothClient bc, InformBtAddr ibt)
      {
            m_ibt = ibt;
                      // Class that maps screen dependent dimensions
          uiHelp = new UIHelper();


          // Must run before the scaling below, because it creates the controls that are then
          // moved; the designer's fixed positions are overwritten by the scaled ones.
          InitializeComponent();

          //***********************
          // Put UIHelper mapped screen dims in controls
          //***********************
          label1.Location = new Point( uiHelp.ScaleX( 8), uiHelp.ScaleY( 8));
          label1.Size = new Size( uiHelp.ScaleX( 144), uiHelp.ScaleY( 16));

          comboBoxDevices.Location = new Point( uiHelp.ScaleX( 24), uiHelp.ScaleY( 32));
          comboBoxDevices.Size = new Size( uiHelp.ScaleX( 136), uiHelp.ScaleY( 26));

          labelCommsText.Location = new Point( uiHelp.ScaleX( 12), uiHelp.ScaleY( 80));
          labelCommsText.Size = new Size( uiHelp.ScaleX( 152), uiHelp.ScaleY( 56));


          //***********************
          // Connect to the BT API
          //***********************
          // Put the BT radio in Connectable mode
          BluetoothRadio.PrimaryRadio.Mode = RadioMode.Connectable;

          // Must be set before BuildBtDevList, which reads its bonded devices.
          m_bc = bc;

          // Get bonded devices to make our selection
          BuildBtDevList();


      } // end of constructor


      private void BuildBtDevList()
      {
         System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
         BluetoothDeviceInfo[] devices = m_bc.BondedDevices;
         // Binding the array makes each item a BluetoothDeviceInfo, so the list shows DeviceName
         // while SelectedValue gives the DeviceID that Connect passes on.
         comboBoxDevices.DataSource = devices;
         comboBoxDevices.DisplayMember="DeviceName";
         comboBoxDevices.ValueMember="DeviceID";
         comboBoxDevices.Visible = true;
         comboBoxDevices.Focus();
         System.Windows.Forms.Cursor.Current = Cursors.Default;
         menuItemFindMore.Enabled = true;
         // With an empty array Connect stays disabled, leaving Find More or Quit as the only
         // choices.
         if( devices.Length > 0)
               menuItemConnect.Enabled = true;
         else
               menuItemConnect.Enabled = false;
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
         System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(BtDevSelection));
      this.label1 = new System.Windows.Forms.Label();
      this.comboBoxDevices = new System.Windows.Forms.ComboBox();
      this.mainMenuBt = new System.Windows.Forms.MainMenu();
      this.menuItemQuit = new System.Windows.Forms.MenuItem();
      this.menuItemMenu = new System.Windows.Forms.MenuItem();
      this.menuItemFindMore = new System.Windows.Forms.MenuItem();
      this.menuItemConnect = new System.Windows.Forms.MenuItem();
      this.labelCommsText = new System.Windows.Forms.Label();
      // 
      // label1
      // 
      this.label1.Location = new System.Drawing.Point(8, 8);
      this.label1.Size = new System.Drawing.Size(144, 16);
      this.label1.Text = "Bonded Devices";
      // 
      // comboBoxDevices
      // 
      this.comboBoxDevices.Location = new System.Drawing.Point(24, 32);
      this.comboBoxDevices.Size = new System.Drawing.Size(136, 26);
      // 
      // mainMenuBt
      // 
      this.mainMenuBt.MenuItems.Add(this.menuItemQuit);
      this.mainMenuBt.MenuItems.Add(this.menuItemMenu);
      // 
      // menuItemQuit
      // 
      this.menuItemQuit.Text = "Quit";
      this.menuItemQuit.Click += new System.EventHandler(this.menuItem1_Click);
      // 
      // menuItemMenu
      // 
      this.menuItemMenu.MenuItems.Add(this.menuItemFindMore);
      this.menuItemMenu.MenuItems.Add(this.menuItemConnect);
      this.menuItemMenu.Text = "Menu";
      this.menuItemMenu.Click += new System.EventHandler(this.menuItemMenu_Click);
      // 
      // menuItemFindMore
      // 
      this.menuItemFindMore.Text = "Find More";
      this.menuItemFindMore.Click += new System.EventHandler(this.menuItem4_Click);
      // 
      // menuItemConnect
      // 
      this.menuItemConnect.Text = "Connect";
      this.menuItemConnect.Click += new System.EventHandler(this.menuItem3_Click);
      // 
      // labelCommsText
      // 
      this.labelCommsText.Font = new System.Drawing.Font("Nina", 8F, System.Drawing.FontStyle.Regular);
      this.labelCommsText.Location = new System.Drawing.Point(12, 80);
      this.labelCommsText.Size = new System.Drawing.Size(152, 56);
      this.labelCommsText.Text = "Select your Bluetooth device, then choose Connect from the Menu below.";
      this.labelCommsText.TextAlign = System.Drawing.ContentAlignment.TopCenter;
      // 
      // BtDevSelection
      // 
      this.ControlBox = false;
      this.Controls.Add(this.labelCommsText);
      this.Controls.Add(this.comboBoxDevices);
      this.Controls.Add(this.label1);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.Menu = mainMenuBt;
      this.MinimizeBox = false;
      this.Text = "Selection";

        }
      #endregion

    private void menuItem4_Click(object sender, System.EventArgs e)
    {
         System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
      // Discovery blocks the UI thread until it returns, hence the wait cursor around it; the
      // result replaces the bonded list rather than adding to it.
      BluetoothDeviceInfo[] devices = m_bc.DiscoverDevices( 12);
         System.Windows.Forms.Cursor.Current = Cursors.Default;
         comboBoxDevices.DataSource = devices;
         comboBoxDevices.DisplayMember="DeviceName";
         comboBoxDevices.ValueMember="DeviceID";
         comboBoxDevices.Visible = true;
         comboBoxDevices.Focus();
         if( devices.Length > 0)
               menuItemConnect.Enabled = true;
         else
               menuItemConnect.Enabled = false;
    }

    private void menuItem3_Click(object sender, System.EventArgs e)
      {
                  // Here if user declined to select a device
          if( comboBoxDevices.SelectedItem == null)
            return;

          // The delegate runs before Close, so the caller has the address by the time the form
          // goes away.
          m_ibt( comboBoxDevices.SelectedValue.ToString());
          Close();
    }

    private void menuItem1_Click(object sender, System.EventArgs e)
    {
      // Closes without calling the delegate, so the caller never receives an address.
      Close();
    }

        private void menuItemMenu_Click(object sender, EventArgs e)
        {

        }
   }
}
