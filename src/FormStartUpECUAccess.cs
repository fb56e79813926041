/*
 * Shows a wait message and a looping animation while vehicle communication runs, and offers a
 * Cancel menu item. Cancel only sets a flag, exposed as user_cancelled, and leaves the form open.
 * LabelText lets other code change the wait message. The animation frames come from an embedded
 * GIF resource, loaded into a bitmap that the form owns and disposes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace FenraLor
{
	public class FormStartUpECUAccess : Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.MenuItem menuItem1;
        private AnimCtrl animCtl;

		private bool m_bUserCancelled = false;

        private Bitmap m_animatedImage;

		public FormStartUpECUAccess()
		{
			UIHelper uiHelp = new UIHelper();

			InitializeComponent();
			// Reposition controls...
			this.label1.Location = new Point(uiHelp.ScaleX(8), uiHelp.ScaleY(8));
			this.label1.Size = new Size(uiHelp.ScaleX(160), uiHelp.ScaleY(96));

            // The animation control is created here rather than in InitializeComponent, placed and
            // sized in scaled units, and started once it has been added to the form.
            animCtl = new AnimCtrl();
            animCtl.Bitmap = this.LoadAnimImage();            
            animCtl.Location = new Point(uiHelp.ScaleX(60), uiHelp.ScaleY(120));
            animCtl.Size = new Size(uiHelp.ScaleX(49), uiHelp.ScaleY(38));
            this.Controls.Add(animCtl);

            animCtl.StartAnimation(49, 200, 200, true);
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
			// The bitmap belongs to this form and is released only on explicit disposal; it is
			// null if loading failed.
			if (disposing && m_animatedImage != null)
				m_animatedImage.Dispose();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
            this.label1 = new System.Windows.Forms.Label();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 8);
            this.label1.Size = new System.Drawing.Size(160, 96);
            this.label1.Text = "Please wait while communications with your vehicle\'s computer system is in progr" +
                "ess...";
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            // 
            // menuItem1
            // 
            this.menuItem1.Text = "Cancel";
            this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Size = new System.Drawing.Size(100, 100);
            // 
            // FormStartUpECUAccess
            // 
            this.Controls.Add(this.label1);
            this.Menu = this.mainMenu1;
            this.Text = "ECU Access...";

		}
		#endregion

        private Bitmap LoadAnimImage()
        {
            // Open the resource stream
            System.Reflection.Assembly assembly =
                System.Reflection.Assembly.GetExecutingAssembly();

            // If the resource is missing or cannot be read as an image, a message is shown and
            // m_animatedImage keeps its previous value. On the first call that value is null,
            // which is what gets returned.
            try
            {
                m_animatedImage = new Bitmap(assembly.GetManifestResourceStream("FenraLor.act_grp.gif"));
            }
            catch
            {
                MessageBox.Show("No image?");
            }

            return m_animatedImage;
        }

		#region Classwork

		public string LabelText
		{
			get{ return this.label1.Text; }
			set{ this.label1.Text = value; }
		}

		public bool user_cancelled
		{
			get{ return this.m_bUserCancelled; }
			set{ this.m_bUserCancelled = value; }
		}
		#endregion

		#region Handlers
		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			// Only records the request; the form stays open.
			m_bUserCancelled = true;
		}
		#endregion
	}
}
