/*
 * Keeps running trip statistics from vehicle speed and mass air flow (MAF) samples. AddSpeed and
 * AddAirFlow each keep a time-weighted trapezoidal average, timed by stopwatches. The first call
 * of each method only seeds its average. When speed drops to zero, AddSpeed banks both the moving
 * time and the MAF time, so the two sample streams share clock state. The getters turn those
 * averages and elapsed times into distance, fuel used and economy in metric and imperial units,
 * and AddLTFTValue scales every later airflow sample.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;


namespace FenraLor
{


	public class TripData
	{
	
		/// <summary>
		/// Only creates the stopwatches; none of them runs until the first AddSpeed or AddAirFlow
		/// call starts it.
		/// </summary>
		public TripData()
		{
			spwtch1 = new Stopwatch();
			spwtch2 = new Stopwatch();
			mafwtch1 = new Stopwatch();
		}

		/// <summary>
		/// Closes whichever of the five log writers were opened; any of them may still be null.
		/// </summary>
		~TripData()
		{
			// Close any log files open
			if (this.m_logWriterMAF != null)
				this.m_logWriterMAF.Close();

			if (this.m_logWriterSpeed != null)
				this.m_logWriterSpeed.Close();

			if (this.m_logWriterDist != null)
				this.m_logWriterDist.Close();

			if (this.m_logWriterFuel != null)
				this.m_logWriterFuel.Close();

			if (this.m_logWriterFuelCons != null)
				this.m_logWriterFuelCons.Close();

		}



		/// <summary>
		/// The first call only seeds the average with the current speed and starts the clocks, so a
		/// second sample is needed before the average moves.
		/// </summary>
		public void AddSpeed( int CurrentSpeedInKmh ) 
		{
			if ( !bStartedTripLog ) 
			{
				LogSpeed("nSpeedCounts,lSpeedAboveZero,SpeedTmS_SinceLast,nLastRecordedSpeed,CurrentSpeedInKmh,flAverageSpeedKmh");

				bStartedTripLog				= true;

				flAverageSpeedKmh			= CurrentSpeedInKmh;
				nLastRecordedSpeed			= CurrentSpeedInKmh;

				// Start recording speed
				this.spwtch1.Reset();
				this.spwtch1.Start();


				this.spwtch2.Reset();
				this.spwtch2.Start();

				SpeedTmS_AboveZero			= 0;
				this.SpeedTmS_SinceStart	= 0;
				SpeedTmS_SinceLast			= 0;
				SpeedTmS_TimeOfLast			= 0;

				return;	
			}


			// While stopped across consecutive zero samples, spwtch2 is restarted and the sample
			// dropped, so standing time is not added to moving time.
			if (( nLastRecordedSpeed == 0 ) && (CurrentSpeedInKmh == 0))
			{
				this.spwtch2.Reset();
				this.spwtch2.Start();
				return;
			}



			// This local shadows the field of the same name and holds spwtch2's reading for the
			// current moving segment.
			long SpeedTmS_SinceStart	= this.spwtch2.ElapsedMilliseconds;

			this.SpeedTmS_SinceLast		= SpeedTmS_SinceStart - SpeedTmS_TimeOfLast;

			

		
			// Check if we are stopped.
			if( (nLastRecordedSpeed != 0) && (CurrentSpeedInKmh == 0) ) 
			{
				// Going from moving to stopped banks the whole segment into SpeedTmS_AboveZero and
				// restarts spwtch2, so the segment is counted once, through the banked total.
				SpeedTmS_AboveZero += SpeedTmS_SinceStart;

				SpeedTmS_SinceStart = 0;

				this.spwtch2.Reset();
				this.spwtch2.Start();

				// We stopped accumulating MAF, so perform MAF stopwatch handling as well...
				// The last MAF sample's time moves back by the banked time, so it now counts from
				// the new segment's start and the next MAF interval stays whole.
				MAFTmS_TotalTime += this.mafwtch1.ElapsedMilliseconds;
				// E.g. with mafwtch1 at 5000 ms and the last MAF sample at 4200, TimeOfLast
				// becomes -800, and a MAF sample 300 ms after the restart gets an interval of 1100
				// ms.
				MAFTmS_TimeOfLast -= this.mafwtch1.ElapsedMilliseconds;
				this.mafwtch1.Reset();
				this.mafwtch1.Start();

			}

			
			// Total moving time up to this sample; after a stop the local is 0, so this equals the
			// banked total.
			long engineStatusTmS		= SpeedTmS_AboveZero + SpeedTmS_SinceStart;


		
			// A zero interval or zero total would weight nothing or divide by zero, so the sample
			// is dropped without updating nLastRecordedSpeed or SpeedTmS_TimeOfLast.
			if( (SpeedTmS_SinceLast == 0) || (engineStatusTmS == 0) ) 
			{
				// Throw Away..
				
				return;
			}
			
			// Time Weighted Average Speed.. The old average covers all moving time up to the last
			// sample, banked segments included.
			flAverageSpeedKmh =	(	(flAverageSpeedKmh * (engineStatusTmS - SpeedTmS_SinceLast)) +
							(CurrentSpeedInKmh * SpeedTmS_SinceLast) -
							((SpeedTmS_SinceLast/2) * (CurrentSpeedInKmh - nLastRecordedSpeed))
							)/ (engineStatusTmS);

			// The update above adds the trapezoid area dt*(last+current)/2; e.g. average 50 over
			// 10000 ms, last 60, current 80, dt 1000 gives (450000+80000-10000)/10000 = 52.
			// SpeedTmS_SinceLast/2 is integer division, so an odd interval loses half a
			// millisecond.
			LogSpeed(nSpeedCounts + "," + engineStatusTmS + "," + SpeedTmS_SinceLast + "," + nLastRecordedSpeed + "," + CurrentSpeedInKmh + "," + flAverageSpeedKmh);

			nLastRecordedSpeed			= CurrentSpeedInKmh;

			// Segment-relative time of this sample, which becomes 0 after a stop to match the
			// restarted spwtch2.
			SpeedTmS_TimeOfLast			= SpeedTmS_SinceStart;
		}



		/// <summary>
		/// Each sample is divided by the LTFT factor before use; nMafCounts of 0, at first use or
		/// after Reset, makes the call seed the average and the MAF clock.
		/// </summary>
		public void AddAirFlow( double CurrentAirFlowInGramsPerSec ) 
		{
	
			// Adjust MAF using LTFT
			double newMAF_n	= ((1/this.flLTFTAdjustment) * CurrentAirFlowInGramsPerSec);   


			// Seeding also clears the banked MAF time, so fuel accounting restarts from zero.
			if ( nMafCounts == 0 ) 
			{
				dblAverageMAF			= newMAF_n;

				MAF_t_n_minus_1			= newMAF_n;

				this.mafwtch1.Reset();
				this.mafwtch1.Start();
			
				this.MAFTmS_TotalTime	= 0;

				this.MAFTmS_SinceLast	= 0;

				MAFTmS_TimeOfLast		= 0;

				LogMAF("Count,MAFTSinceStart,MAFTSinceLast,MAFLast,MAFNow,AveMAF");
	
				this.nMafCounts			= 1;				

				return;	
			}


	
			long MAFTmS_SinceStart		= this.mafwtch1.ElapsedMilliseconds;

			// Adds the time AddSpeed banked at each stop to the running segment.
			long MAFTmS_TotalTime		= this.MAFTmS_TotalTime + MAFTmS_SinceStart;

			this.MAFTmS_SinceLast		= MAFTmS_SinceStart - this.MAFTmS_TimeOfLast;



			// A dropped sample leaves MAF_t_n_minus_1 and MAFTmS_TimeOfLast unchanged, so the next
			// accepted interval spans it.
			if( (MAFTmS_TotalTime == 0) || (this.MAFTmS_SinceLast == 0) )	 
			{
				// Throw Away..
				return;
			}
			
	
			// Time Weighted Average MAF... The old average covers all MAF time up to the last
			// sample, banked time included.
			this.dblAverageMAF =	(	(dblAverageMAF * (MAFTmS_TotalTime - MAFTmS_SinceLast)) +
							(newMAF_n * MAFTmS_SinceLast) -
							((MAFTmS_SinceLast/2) * (newMAF_n - MAF_t_n_minus_1))
							)/ (MAFTmS_TotalTime);

			LogMAF(nMafCounts + "," + MAFTmS_TotalTime + "," + this.MAFTmS_SinceLast + "," + MAF_t_n_minus_1 + "," + newMAF_n + "," + dblAverageMAF);

			MAF_t_n_minus_1			= newMAF_n;

			MAFTmS_TimeOfLast		= MAFTmS_SinceStart;

			nMafCounts++;
		}



		/// <summary>
		/// Turns the LTFT percent into a divisor: -5 gives 0.95, so 100 g/s is taken as about 105.3
		/// g/s; +10 gives 1.1 and about 90.9 g/s.
		/// </summary>
		public void AddLTFTValue(float LTFTinPercent)
		{
			this.flLTFTAdjustment = (LTFTinPercent + 100.0f)/100.0f;
		}


		public void RecordStartTime()
		{

			// DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds.
			this.startTimeTicks = DateTime.Now.Ticks/10000;

		}
	


		public double TotalTripDistanceInKm
		{
			get
			{
				// Moving time is the banked segments plus spwtch2's current segment; stopped time
				// counts only until the next zero-speed sample restarts spwtch2.
				long lTotalTripSpeedTimeInMs = this.SpeedTmS_AboveZero + this.spwtch2.ElapsedMilliseconds;

				// Total Speed Time / 3.6e06 => Total Time in Hours
				double flStep1		= (this.flAverageSpeedKmh * lTotalTripSpeedTimeInMs) / 3.6e06;	


				LogDist(lTotalTripSpeedTimeInMs + "," + this.flAverageSpeedKmh + "," + flStep1);

				// E.g. an average of 60 km/h over 1,800,000 ms gives 30 km.
				return flStep1; 
			}
		}


		public double AverageSpeedInKmH
		{
			get
			{
				return this.flAverageSpeedKmh;
			}
		}


		public double AverageSpeedInMpH
		{
			get
			{
				// 1.609 km per mile.
				return (this.flAverageSpeedKmh / 1.609);
			}
		}

		public double TotalTripDistanceInMiles
		{
			get
			{
				return this.TotalTripDistanceInKm / 1.609;
			}
		}


		public long TotalTripTime
		{
			get
			{
				// The same moving-time sum the distance uses, in milliseconds.
				long lTotalTripSpeedTimeInMs = this.SpeedTmS_AboveZero + this.spwtch2.ElapsedMilliseconds;

				return lTotalTripSpeedTimeInMs;
			}
		}

		public double GetMilesPerGallon
		{
			get
			{
				double kmPerLitre = this.GetKmPerLitre;
				// 2.825 converts km per litre to miles per imperial gallon, about 4.546 L / 1.609
				// km.
				double milesPerGallon = kmPerLitre * 2.825;
				return milesPerGallon;
			}
		}


		public double GetLitrePer100km
		{
			get
			{
				double hundredKmPerLitre;
				double kmPerLitre = this.GetKmPerLitre;
				// Zero economy returns 0 instead of dividing into infinity; e.g. 12.5 km/L gives 8
				// L/100 km.
				if (kmPerLitre == 0)
					return 0;
				hundredKmPerLitre = 100.0 / kmPerLitre;
				return hundredKmPerLitre;
			}
		}




		/// <summary>
		/// An instantaneous figure from the last accepted samples only: distance at the last speed
		/// over the last speed interval, rescaled to the last MAF interval, divided by the fuel of
		/// the last MAF sample over that interval.
		/// </summary>
		public double GetKmPerLitre
		{
			get
			{
				// E.g. 60 km/h, 1000 ms speed and MAF intervals and 10 g/s give 0.016667 km over
				// 0.0010919 L, about 15.3 km/L.
				long lCurrTripDistance	= this.nLastRecordedSpeed * this.SpeedTmS_SinceLast;
				double flStep1				= lCurrTripDistance / 3.6e06;
				double flStep2				= flStep1 * this.MAFTmS_SinceLast / this.SpeedTmS_SinceLast;
				double flStep3				= this.MAF_t_n_minus_1 * this.MAFTmS_SinceLast / 9.1581e06 ;
				double KmsPerLitre			= flStep2/flStep3;


				// Bound KmsPerLitre... A zero interval (no second sample yet) gives no figure, 0.
				if (KmsPerLitre > 100)
					KmsPerLitre = 99;
				else if (double.IsNaN(KmsPerLitre))
					KmsPerLitre = 0;

				// Results above 100 are capped to 99, including the infinity from a zero MAF
				// reading.
				return KmsPerLitre;
			}
		}


		public double GetAverageMilesPerGallon
		{
			get
			{
				double flStep1 = this.GetAverageKmPerLitre;
				double flMPG_n = flStep1 * 2.825;

				return flMPG_n;
			}
		}


		/// <summary>
		/// Scales trip distance by MAF time over moving time so distance and fuel cover the same
		/// span; e.g. 30 km over 1,800,000 ms moving with 2,000,000 ms of MAF time gives 33.3 km.
		/// </summary>
		public double GetAverageKmPerLitre
		{
			get
			{
				double flDistanceKm;

				long lTotalTripSpeedTimeInMs	= this.SpeedTmS_AboveZero + this.spwtch2.ElapsedMilliseconds;

				long MAFTmS_SinceStart				= this.mafwtch1.ElapsedMilliseconds;

				long MAFTmS_TotalTime				= this.MAFTmS_TotalTime + MAFTmS_SinceStart;



				if (lTotalTripSpeedTimeInMs > 0)
				{
					flDistanceKm = (this.TotalTripDistanceInKm * MAFTmS_TotalTime) / lTotalTripSpeedTimeInMs;
				}
				else
				{
					flDistanceKm = 0;
				}


				double flStep1 = (this.dblAverageMAF*MAFTmS_TotalTime) / 9.1581e06;
				
				double flKmPerLitre;

				// Zero fuel, such as before any MAF average exists, gives 0 km/L instead of a
				// division by zero.
				if(flStep1 > 0) 
				{
					flKmPerLitre = (flDistanceKm / flStep1);
				} 
				else 
				{
					flKmPerLitre = 0 ;
				}


				
				// Reads TotalTripDistanceInKm a second time for the log line.
				LogFuelEcon(TotalTripDistanceInKm + "," + flDistanceKm + "," + flStep1 + "," + flKmPerLitre);


				return flKmPerLitre;
			}
		}


		public double GetAverageLitrePer100km
		{
			get
			{
				double hundredKmPerLitre;
				double kmPerLitre = this.GetAverageKmPerLitre;
				// As in GetLitrePer100km, zero maps to 0.
				if (kmPerLitre == 0)
					return 0;
				hundredKmPerLitre = 100.0 / kmPerLitre;
				return hundredKmPerLitre;
			}
		}




		public double GetFuelUsedInGallons
		{
			get
			{
				// 4.54609 litres per imperial gallon.
				return (this.GetFuelUsedInLitres / 4.54609);
			}
		}

		public double GetFuelUsedInLitres
		{
			get
			{
				// The current MAF segment's elapsed time; with the banked total it covers all MAF
				// time, which is scaled by the same 9.1581e06 divisor as the economy figures.
				long MAFSincelast			=	this.mafwtch1.ElapsedMilliseconds;

				long MAFTmS_TotalTime		= this.MAFTmS_TotalTime + MAFSincelast;

				double flFuel_L = (this.dblAverageMAF * MAFTmS_TotalTime)/9.1581e06;
				
				return flFuel_L;
			}
		}


		/// <summary>
		/// Clears only the averages and counts; stopwatches, banked times and bStartedTripLog stay,
		/// so AddAirFlow re-seeds on its next call while AddSpeed carries on with its existing time
		/// weights.
		/// </summary>
		public void Reset()
		{
			this.flAverageSpeedKmh	= 0;
			this.nSpeedCounts		= 0;
			this.dblAverageMAF		= 0;
			this.nMafCounts			= 0;
		}

		/// <summary>
		/// Only stored and returned; no calculation in this class checks it.
		/// </summary>
		public bool FuelConsumptionIsSupported
		{
			get
			{
				return this.bIsConsumptionSupported;
			}
			set
			{
				bIsConsumptionSupported = value;
			}
		}
   

		private Stopwatch	spwtch1;			// For measure speed and dist
		/// <summary>
		/// Times the current moving segment; restarted at each stop and at each zero-speed sample
		/// while stopped.
		/// </summary>
		private Stopwatch	spwtch2;			// For measure speed and dist
		/// <summary>
		/// Times the current MAF segment; AddSpeed banks and restarts it at each stop.
		/// </summary>
		private Stopwatch	mafwtch1;			// For measuring MAF and Fuel

		/// <summary>
		/// Speed in km/h of the last accepted sample; GetKmPerLitre also reads it.
		/// </summary>
		private int nLastRecordedSpeed;

	#region Trip Calc Attributes
		/// <summary>
		/// The previous LTFT-adjusted MAF sample, the left end of the next trapezoid.
		/// </summary>
		private double MAF_t_n_minus_1;

		/// <summary>
		/// Divides each MAF sample; 1.0 leaves readings unchanged until AddLTFTValue is called.
		/// </summary>
		private double flLTFTAdjustment = 1.0;		// Need to intialise this to 100%



		private double flAverageSpeedKmh = 0;

		private int nSpeedCounts = 0;



		/// <summary>
		/// Moving time in ms banked from finished segments.
		/// </summary>
		private long SpeedTmS_AboveZero = 0;            

		private long SpeedTmS_SinceStart = 0;           

		private long SpeedTmS_SinceLast = 0;            

		/// <summary>
		/// spwtch2 reading at the last accepted sample, relative to the current segment.
		/// </summary>
		private long SpeedTmS_TimeOfLast = 0;

		/// <summary>
		/// Set by the first AddSpeed call; Reset does not clear it.
		/// </summary>
		private bool bStartedTripLog = false;

	

		private double dblAverageMAF = 0;			// Average grams/second of Air Flow through MAF sensor.
		private int nMafCounts = 0;					// Number of measurements


		private long MAFTmS_SinceStart = 0;			// Total time in ms in the current trip since we started recording.. including times when we are stopped
		private long MAFTmS_TotalTime = 0;         //MAF Total Time from stopwatch + MAFTmS_SinceStart
		private long MAFTmS_SinceLast = 0;        // Total time in ms since the last measurement of MAF.
		private long MAFTmS_TimeOfLast = 0;

		#endregion


		private long startTimeTicks;		// Application start time in milliseconds

		

		private StreamWriter m_logWriterMAF, m_logWriterSpeed, m_logWriterDist, m_logWriterFuel, m_logWriterFuelCons;

		private bool bIsConsumptionSupported = false;

		private bool m_bFuelEcon = false, m_bFuelLog= false, m_bDistLog = false, m_bMafLog = false, m_bSpeedLog = false;


		/// <summary>
		/// Appends to filename in the assembly's directory; if opening fails, sw is left as it was,
		/// and the timestamp header is written only when sw is non-null.
		/// </summary>
		private void OpenLog(string filename, ref StreamWriter sw)
		{

			// Get the log file's path and add the file name.
			string appDir;
			appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
			string logFile = Path.Combine(appDir, filename);
					
			try
			{
				// Open the file and append data to it.
				sw = File.AppendText(logFile);
			}
			catch (Exception) 
			{
			}
			finally 
			{
				// Add the time to the log entry, when the file could be opened.
				if (sw != null)
				{
					sw.WriteLine("----------------------------" );
					sw.WriteLine(string.Format("{0} {1}", DateTime.Now.ToLongTimeString(), 
						DateTime.Now.ToLongDateString()  ));
					sw.WriteLine("----------------------------");
					sw.Flush();
				}
			}
		}


		private void LogFuelEcon(string msg)
		{
		}


		private void LogFuel(string msg)
		{
		}


		private void LogDist(string msg)
		{
		}



		private void LogMAF(string msg)
		{
		}


		private void LogSpeed(string msg)
		{
		}


		private bool bIsDistanceSupported = false;

		public bool DistanceIsSupported
		{
			get
			{
				return bIsDistanceSupported;
			}
			set
			{
				bIsDistanceSupported = value;
			}
		}





		

		public enum eTripUnits
		{
			eSI,
			eSIWithlPerKm,
			eImperial,		
		};


		eTripUnits eUnits = eTripUnits.eSI;


		bool bUseMetricUnits= true;

		/// <summary>
		/// Exposes eUnits as an int: 0 eSI, 1 eSIWithlPerKm, 2 eImperial; the cast does not check
		/// range, so other ints are stored as they are.
		/// </summary>
		public int MetricUnits
		{
			get
			{
				return ((int) eUnits);
			}
			set
			{
				eUnits =  (eTripUnits)value;
			}
				
		}



		/// <summary>
		/// Each label property below only stores and returns a reference; this class does not read
		/// or set their text.
		/// </summary>
		private System.Windows.Forms.Label currSpdTitle;
		public System.Windows.Forms.Label CurrSpdTitle
		{
			get
			{
				return this.currSpdTitle;
			}
			set
			{
				currSpdTitle = value;
			}
		}

		private System.Windows.Forms.Label currSpdValue;
		public System.Windows.Forms.Label CurrSpdValue
		{
			get
			{
				return this.currSpdValue;
			}
			set
			{
				currSpdValue = value;
			}
		}

		private System.Windows.Forms.Label aveSpdTitle;
		public System.Windows.Forms.Label AveSpdTitle
		{
			get
			{
				return this.aveSpdTitle;
			}
			set
			{
				aveSpdTitle = value;
			}
		}

		private System.Windows.Forms.Label aveSpdValue;
		public System.Windows.Forms.Label AveSpdValue
		{
			get
			{
				return this.aveSpdValue;
			}
			set
			{
				aveSpdValue = value;
			}
		}

		private System.Windows.Forms.Label distTitle;
		public System.Windows.Forms.Label DistTitle
		{
			get
			{
				return this.distTitle;
			}
			set
			{
				distTitle = value;
			}
		}

		private System.Windows.Forms.Label distValue;
		public System.Windows.Forms.Label DistValue
		{
			get
			{
				return this.distValue;
			}
			set
			{
				distValue = value;
			}
		}

		private System.Windows.Forms.Label timeTitle;
		public System.Windows.Forms.Label TimeTitle
		{
			get
			{
				return this.timeTitle;
			}
			set
			{
				timeTitle = value;
			}
		}

		private System.Windows.Forms.Label timeValue;
		public System.Windows.Forms.Label TimeValue
		{
			get
			{
				return this.timeValue;
			}
			set
			{
				timeValue = value;
			}
		}

		
		private System.Windows.Forms.Label currFuelTitle;
		public System.Windows.Forms.Label CurrFuelTitle
		{
			get
			{
				return this.currFuelTitle;
			}
			set
			{
				currFuelTitle = value;
			}
		}

		private System.Windows.Forms.Label currFuelValue;
		public System.Windows.Forms.Label CurrFuelValue
		{
			get
			{
				return this.currFuelValue;
			}
			set
			{
				currFuelValue = value;
			}
		}
		private System.Windows.Forms.Label aveFuelTitle;
		public System.Windows.Forms.Label AveFuelTitle
		{
			get
			{
				return this.aveFuelTitle;
			}
			set
			{
				aveFuelTitle = value;
			}
		}

		private System.Windows.Forms.Label aveFuelValue;
		public System.Windows.Forms.Label AveFuelValue
		{
			get
			{
				return this.aveFuelValue;
			}
			set
			{
				aveFuelValue = value;
			}
		}

		private System.Windows.Forms.Label totalFuelTitle;
		public System.Windows.Forms.Label TotalFuelTitle
		{
			get
			{
				return this.totalFuelTitle;
			}
			set
			{
				totalFuelTitle = value;
			}
		}

		private System.Windows.Forms.Label totalFuelValue;
		public System.Windows.Forms.Label TotalFuelValue
		{
			get
			{
				return this.totalFuelValue;
			}
			set
			{
				totalFuelValue = value;
			}
		}

	}
}
