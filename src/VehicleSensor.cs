/*
 * Holds the display settings for one sensor reading: its pidval byte, the page and position it
 * occupies, the title and value labels it writes to, and two flags. Every field has a plain
 * get/set property. The constructor fills all of them from its arguments and marks the sensor
 * enabled.
 */
using System.Windows.Forms;

namespace FenraLor
{
    public class VehicleSensor
    {
        /// <summary>
        /// The labels are stored by reference, so changes made through ValueLabel or TitleLabel
        /// affect the controls passed in here.
        /// </summary>
        public VehicleSensor(byte in_pidval, int in_pagenum, int in_posn, bool inb_extra, Label in_title, Label in_val)
        {
            bxtradata = inb_extra;
            pidval = in_pidval;
            pagenum = in_pagenum;
            posn_on_page = in_posn;
            title_label = in_title;
            value_label = in_val;

            b_enabled = true;
        }

        private byte pidval;
        public byte PidValue{ 	
			get{ return this.pidval; }  
			set{ pidval = value;} 
		}


        private int pagenum;
        public int PageNumber
        {
            get { return this.pagenum; }
            set { pagenum = value; }
        }

        private int posn_on_page;
        public int PagePosition
        {
            get { return this.posn_on_page; }
            set { posn_on_page = value; }
        }
        
        private Label value_label;
        public Label ValueLabel
        {
            get { return value_label; }
            set { value_label = value; }
        }

        private Label title_label;
        public Label TitleLabel
        {
            get { return title_label; }
            set { title_label = value; }
        }

        private bool bxtradata;
        public bool BExtraData
        {
            get { return bxtradata; }
            set { bxtradata = value; }
        }

        /// <summary>
        /// Starts true for every new sensor; only the Enabled property changes it afterwards.
        /// </summary>
        private bool b_enabled;
        public bool Enabled
        {
            get { return b_enabled; }
            set { b_enabled = value; }
        }
    }
}
