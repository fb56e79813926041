/*
 * Shows a one-time feedback form with two drop-down lists, one for typical usage and one for
 * vehicle protocol, and sends the chosen pair as a text message. The constructor builds the
 * controls, rescales them for the screen's DPI through UIHelper, and then preselects a default in
 * each list. The Send SMS menu item formats and sends the message, then closes the form whether or
 * not sending worked. Do Not Send just closes the form.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace FenraLor
{
	public class Form5 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ComboBox comboBoxUsage;
		private System.Windows.Forms.ComboBox comboBoxVehicleProtocol;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;

		private UIHelper uiHelp;

        /// <summary>
        /// Rescales a control's designer position and size from 96-DPI units with UIHelper. The two
        /// overloads do the same work, one for labels and one for combo boxes.
        /// </summary>
        private void ModUI(Label lbl)
        {
            lbl.Location = new Point(uiHelp.ScaleX(lbl.Location.X), uiHelp.ScaleY(lbl.Location.Y));
            lbl.Size = new Size(uiHelp.ScaleX(lbl.Size.Width), uiHelp.ScaleY(lbl.Size.Height));
        }
        private void ModUI(ComboBox lbl)
        {
            lbl.Location = new Point(uiHelp.ScaleX(lbl.Location.X), uiHelp.ScaleY(lbl.Location.Y));
            lbl.Size = new Size(uiHelp.ScaleX(lbl.Size.Width), uiHelp.ScaleY(lbl.Size.Height));
        }

		public Form5()
		{
            uiHelp = new UIHelper();

			// The controls exist only after InitializeComponent, so the scaling calls must come
			// after it, and uiHelp must already be set before them.
			InitializeComponent();

            this.ModUI(this.comboBoxVehicleProtocol);
            this.ModUI(this.comboBoxUsage); 
            this.ModUI(this.label1); 
            this.ModUI(this.label2); 
            this.ModUI(this.label3); 
            this.ModUI(this.label4);  
            this.ModUI(this.label5);

			// These strings must exactly match items added in InitializeComponent for a default to
			// be selected.
			this.comboBoxUsage.SelectedItem = "Fault Finding";
			this.comboBoxVehicleProtocol.SelectedItem = "CAN bus";
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.comboBoxUsage = new System.Windows.Forms.ComboBox();
			this.comboBoxVehicleProtocol = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			// 
			// comboBoxUsage
			// 
			this.comboBoxUsage.Items.Add("Live Sensor Reading");
			this.comboBoxUsage.Items.Add("Fault Finding");
			this.comboBoxUsage.Items.Add("Enhance Performance");
			this.comboBoxUsage.Items.Add("All of these");
			this.comboBoxUsage.Location = new System.Drawing.Point(0, 88);
			this.comboBoxUsage.Size = new System.Drawing.Size(176, 26);
			// 
			// comboBoxVehicleProtocol
			// 
			this.comboBoxVehicleProtocol.Items.Add("ISO 9141");
			this.comboBoxVehicleProtocol.Items.Add("KWP 2000");
			this.comboBoxVehicleProtocol.Items.Add("CAN bus");
			this.comboBoxVehicleProtocol.Items.Add("PWM");
			this.comboBoxVehicleProtocol.Items.Add("VPWM");
			this.comboBoxVehicleProtocol.Items.Add("KWP1281");
			this.comboBoxVehicleProtocol.Items.Add("All ");
			this.comboBoxVehicleProtocol.Items.Add("Unknown");
			this.comboBoxVehicleProtocol.Location = new System.Drawing.Point(0, 136);
			this.comboBoxVehicleProtocol.Size = new System.Drawing.Size(176, 26);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Arial", 8F, System.Drawing.FontStyle.Regular);
			this.label1.ForeColor = System.Drawing.Color.DarkBlue;
			this.label1.Size = new System.Drawing.Size(184, 40);
			this.label1.Text = "This information is only asked for once. Please help us with some simple feedback via SMS.";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Arial", 8F, System.Drawing.FontStyle.Regular);
			this.label2.ForeColor = System.Drawing.Color.Gray;
			this.label2.Location = new System.Drawing.Point(0, 40);
			this.label2.Size = new System.Drawing.Size(176, 24);
			this.label2.Text = "Your normal SMS tariff applies. There are NO additional charges.";
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Arial", 8F, System.Drawing.FontStyle.Regular);
			this.label3.ForeColor = System.Drawing.Color.Blue;
			this.label3.Location = new System.Drawing.Point(0, 72);
			this.label3.Size = new System.Drawing.Size(152, 16);
			this.label3.Text = "Your Typical Usage?";
			// 
			// label4
			// 
			this.label4.Font = new System.Drawing.Font("Arial", 8F, System.Drawing.FontStyle.Regular);
			this.label4.ForeColor = System.Drawing.Color.Blue;
			this.label4.Location = new System.Drawing.Point(0, 120);
			this.label4.Size = new System.Drawing.Size(152, 12);
			this.label4.Text = "Your Vehicle's OBD Protocol?";
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Arial", 8F, System.Drawing.FontStyle.Bold);
			this.label5.ForeColor = System.Drawing.Color.Blue;
			this.label5.Location = new System.Drawing.Point(8, 168);
			this.label5.Size = new System.Drawing.Size(160, 12);
			this.label5.Text = "Thank you";
            this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			this.mainMenu1.MenuItems.Add(this.menuItem2);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Send SMS";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "Do Not Send";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// Form5
			// 
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.comboBoxVehicleProtocol);
			this.Controls.Add(this.comboBoxUsage);
			this.Menu = this.mainMenu1;
			this.Text = "Feedback";
		}
		#endregion

		/// <summary>
		/// Builds the text as a fixed prefix followed by the two choices, so with the defaults it
		/// ends "Usage - Fault Finding. Protocol - CAN bus". Any exception from sending is caught
		/// and the full text is shown instead.
		/// </summary>
		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			string sMessage = "VITAL:From EllaVik SPV: Usage - ";
			sMessage += this.comboBoxUsage.SelectedItem.ToString();
			sMessage += ". Protocol - ";
			sMessage += this.comboBoxVehicleProtocol.SelectedItem.ToString();
			try 
			{
				MsPhoneSMS.SendMessage("07700900123", sMessage);
			} 
			catch 
			{
				MessageBox.Show("Unable to send SMS::Message reads::" + sMessage);
			}
			this.Close();
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
