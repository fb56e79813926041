/*
 * Shows the closing screen: InitializeComponent lays out two labels at design coordinates, the
 * constructor then scales their positions and sizes through UIHelper, and the Done menu item
 * closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenraLor
{
	/// <summary>
	/// The end screen, shown last before the program closes.
	/// </summary>
	public class Form2 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private UIHelper uiHelp;

		private void ModUI(Label lbl)
		{
			lbl.Location = new Point(uiHelp.ScaleX(lbl.Location.X), uiHelp.ScaleY(lbl.Location.Y));
			lbl.Size = new Size(uiHelp.ScaleX(lbl.Size.Width), uiHelp.ScaleY(lbl.Size.Height));
		}

		public Form2()
		{
			uiHelp = new UIHelper();
			// Must come after uiHelp is created and before ModUI, because ModUI reads the label
			// positions and sizes that InitializeComponent sets.
			InitializeComponent();
			ModUI(label1);
			ModUI(label2);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Done";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Nina", 12F, System.Drawing.FontStyle.Bold);
			this.label1.Location = new System.Drawing.Point(16, 32);
			this.label1.Size = new System.Drawing.Size(144, 48);
			this.label1.Text = "Thank you for using EllaVik";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Nina", 8F, System.Drawing.FontStyle.Regular);
			this.label2.Location = new System.Drawing.Point(16, 96);
			this.label2.Size = new System.Drawing.Size(144, 48);
			this.label2.Text = "Remember to unplug the OBD Bluetooth Transmitter from the vehicle.";
			this.label2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// Form2
			// 
			this.ControlBox = false;
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Menu = this.mainMenu1;
			this.Text = "EllaVik";
		}
		#endregion

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			Close();
		}
	}
}
