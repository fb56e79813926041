/*
 * Holds one set of ECU fault results: stored and pending fault counts, stored and pending DTC
 * text, the MIL state, and a supported flag and a completed flag for each of eleven monitors.
 * Every property reads and writes its own field with no checks, so whoever fills the object
 * decides what the values mean and keeps them consistent.
 */
using System.Windows.Forms;

namespace FenraLor
{
	/// <summary>
	/// Summary description for EcuFaults.
	/// </summary>
	public class EcuFaults
	{
		/// <summary>
		/// Counts start at 0 and the DTC strings at null until set. Nothing here ties a count to
		/// the contents of its DTC string.
		/// </summary>
		private int  nStoredMode03Faults;
		private int  nPendingMode07Faults;
		private int	nReportedStoredFaults;
		private string strStoredDTC; 
		private string strPendingDTC;

		/// <summary>
		/// Every flag starts false, so a monitor that is never filled in reads as unsupported and
		/// not completed.
		/// </summary>
		private bool  bMilIsOn;
		private bool  bMisfireSupported;
		private bool  bFuelSupported;
		private bool  bCCMSupported;
							  
		private bool  bCatSupported;
		private bool  bHcmSupported;
		private bool  bEVASupported;
		private bool  b2ndAirSupported;
							  
		private bool  bACRSupported;
		private bool  bO2SSupported;
		private bool  bHtrSupported;
		private bool  bEgrSupported;
							  
		private bool  bMisfireCompleted;
		private bool  bFuelCompleted;
		private bool  bCCMCompleted;                    
						  
		private bool bCatCompleted;
		private bool bHcmCompleted;
		private bool bEVACompleted;
		private bool b2ndAirCompleted;
								
		private bool bACRCompleted;
		private bool bO2SCompleted;
		private bool bHtrCompleted;
		private bool bEgrCompleted;

		/// <summary>
		/// Creates an empty record that is filled through the setters.
		/// </summary>
		public EcuFaults()
		{
		}

		/// <summary>
		/// Backed by nStoredMode03Faults; the setter accepts any int, negatives included.
		/// </summary>
		public int NumberStoredFaults
		{
			get
			{
				return nStoredMode03Faults;
			}
			set
			{
				nStoredMode03Faults = value;
			}
		}

		/// <summary>
		/// Backed by nPendingMode07Faults, a separate field from the stored count, so setting one
		/// total leaves the other unchanged.
		/// </summary>
		public int NumberPendingFaults
		{
			get
			{
				return nPendingMode07Faults;
			}
			set
			{
				nPendingMode07Faults = value;
			}
		}

		/// <summary>
		/// Backed by its own field, so it can differ from NumberStoredFaults; nothing here keeps it
		/// at or below that count.
		/// </summary>
		public int ReportedDTCFaults 	//of these faults we can get DTCs
		{
			get
			{
				return nReportedStoredFaults;
			}
			set
			{
				nReportedStoredFaults = value;
			}
		}

		/// <summary>
		/// Free text with no format enforced; null is stored and returned as given.
		/// </summary>
		public string StoredDTCs
		{
			get
			{
				return strStoredDTC;
			}
			set
			{
				strStoredDTC = value;
			}
		}

		public string PendingDTCs
		{
			get
			{
				return strPendingDTC;
			}
			set
			{
				strPendingDTC = value;
			}
		}

		public bool MilIsOn
		{
			get
			{
				return bMilIsOn;
			}
			set
			{
				bMilIsOn = value;
			}
		}

		/// <summary>
		/// Each monitor has a Supported and a Completed property, for example MisFireSupported with
		/// MisFireCompleted, in the same monitor order.
		/// </summary>
		public bool MisFireSupported
		{
			get
			{
				return bMisfireSupported;
			}
			set
			{
                bMisfireSupported = value;
			}
		}
	 
		public bool FuelSupported
		{
			get
			{
				return bFuelSupported;
			}
			set
			{
                bFuelSupported = value;
			}
		}
		public bool CCMSupported
		{
			get
			{
				return bCCMSupported;
			}
			set
			{
				bCCMSupported = value;
			}
		}	                              
		public bool CATSupported
		{
			get
			{
				return bCatSupported;
			}
			set
			{
				bCatSupported = value;
			}
		}	                              
		public bool HCMSupported
		{
			get
			{
				return bHcmSupported;
			}
			set
			{
				bHcmSupported = value;
			}
		}	                              
		public bool EVASupported
		{
			get
			{
				return bEVASupported;
			}
			set
			{
				bEVASupported = value;
			}
		}	                              
		/// <summary>
		/// The property name and field name differ here: AIRSupported reads and writes
		/// b2ndAirSupported.
		/// </summary>
		public bool AIRSupported
		{
			get
			{
				return b2ndAirSupported;
			}
			set
			{
				b2ndAirSupported = value;
			}
		}	                              
		public bool ACRSupported
		{
			get
			{
				return bACRSupported;
			}
			set
			{
				bACRSupported = value;
			}
		}	                              
		public bool O2SSupported
		{
			get
			{
				return bO2SSupported;
			}
			set
			{
				bO2SSupported = value;
			}
		}	                              
		public bool HTRSupported
		{
			get
			{
				return bHtrSupported;
			}
			set
			{
				bHtrSupported = value;
			}
		}	                              
		public bool EGRSupported
		{
			get
			{
				return bEgrSupported;
			}
			set
			{
				bEgrSupported = value;
			}
		}	                              
		/// <summary>
		/// The Completed flags are independent of the Supported ones; marking a monitor completed
		/// does not mark it supported.
		/// </summary>
		public bool MisFireCompleted
		{
			get
			{
				return bMisfireCompleted;
			}
			set
			{
				bMisfireCompleted = value;
			}
		}	                              
		public bool FuelCompleted
		{
			get
			{
				return bFuelCompleted;
			}
			set
			{
				bFuelCompleted = value;
			}
		}	                              
		public bool CCMCompleted
		{
			get
			{
				return bCCMCompleted;
			}
			set
			{
				bCCMCompleted = value;
			}
		}	                              
		public bool CATCompleted
		{
			get
			{
				return bCatCompleted;
			}
			set
			{
				bCatCompleted = value;
			}
		}	                              
		public bool HCMCompleted
		{
			get
			{
				return bHcmCompleted;
			}
			set
			{
				bHcmCompleted = value;
			}
		}	                              
		public bool EVACompleted
		{
			get
			{
				return bEVACompleted;
			}
			set
			{
				bEVACompleted = value;
			}
		}	                              
		/// <summary>
		/// Backed by b2ndAirCompleted; it is the partner of AIRSupported.
		/// </summary>
		public bool AIRCompleted
		{
			get
			{
				return b2ndAirCompleted;
			}
			set
			{
				b2ndAirCompleted = value;
			}
		}	                              
		public bool ACRCompleted
		{
			get
			{
				return bACRCompleted;
			}
			set
			{
				bACRCompleted = value;
			}
		}	                              
		public bool O2SCompleted
		{
			get
			{
				return bO2SCompleted;
			}
			set
			{
				bO2SCompleted = value;
			}
		}	                              
		public bool HTRCompleted
		{
			get
			{
				return bHtrCompleted;
			}
			set
			{
				bHtrCompleted = value;
			}
		}	                              
		public bool EGRCompleted
		{
			get
			{
				return bEgrCompleted;
			}
			set
			{
				bEgrCompleted = value;
			}
		}	                              

		
	}
}
