namespace FenraLor 
{

    using System;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using OpenNETCF.Net;
    using System.Text;
    using OpenNETCF.Net.Bluetooth;
    using OpenNETCF.Net.Sockets;

    //***********************************************************************
    // Prototype Bt communications
    //***********************************************************************


        /// <DataRx>
        /// Delegate function for data Rx delivery.
        /// </DataRx>
        /// <param name="data">String to deliver</param>
    public delegate void DataRx(string data);



    ///<summary>
        ///BtComms encapsulates the bluetooth communication aspects for the application.
     /// </summary>
    ///<remarks>
    /// If you expand this class, beware that it uses threads to run OBD queries and Bt I/O.
        ///</remarks>
    public class BtComms
    {
            /// <summary>
            /// Only eTranBlue is ever assigned here, and every send is guarded by it.
            /// </summary>
            enum ObdTransport
            {
                eTranCom,
                eTranBlue,
                eTranNone
            };
        /// <summary>
        /// Reply timeouts in milliseconds. Only the normal value is used, as the starting value of
        /// m_nMaxWaitForRx.
        /// </summary>
        const int m_nMaxWaitForRxShort = 2000;
        const int m_nMaxWaitForRxNormal = 6000;
        const int m_nMaxWaitForRxCarPalInit = 25000;
        
                // Variables declared as static to be accessible to BluetoothRead(), in fact 
          // if not static causes JIT marshalling nonsense.
         static ObdTransport eObdTransport = ObdTransport.eTranNone;
        /// <summary>
        /// The worker reads the stream only while eRcvActivated. It drops back to eRcvIdle after
        /// each complete reply.
        /// </summary>
        enum eRxState
        {
                  eRcvIdle,
                  eRcvActivated
        };
      static eRxState btRxState = eRxState.eRcvIdle;
      /// <summary>
      /// A binary reply keeps its first 8 bytes. Bytes beyond that are counted in RxDataBinaryLen
      /// but neither copied nor delivered.
      /// </summary>
      static byte[] RxDataBinary = new byte[8];
      static int RxDataBinaryLen = 0;
      /// <summary>
      /// Each Read returns at most 32 bytes, so longer replies arrive as several fragments.
      /// </summary>
      static byte[] RxDataBuff = new byte[32];
      static int RxDataIndex = 0;
        /// <summary>
        /// Receives a text reply including its '&gt;' prompt, a binary reply as "b" plus hex, or ""
        /// on timeout.
        /// </summary>
        public DataRx datarcvd;
        bool m_bFlushRx = false;
            public bool m_bBtOpened;
        public Guid ServiceGuid;
        public BluetoothClient m_bc;
        Stream m_s;
        int m_nMaxWaitForRx = m_nMaxWaitForRxNormal;
         private System.Windows.Forms.Timer RecvGuardTimer;
        /// <summary>
        /// Set by Write and cleared by whichever comes first, the reply or the guard timer. The
        /// later one then sees false and delivers nothing.
        /// </summary>
        private bool bRecvIsOutstanding = false;
          private bool bMsgIsBinary = false;
          /// <summary>
          /// Number of bytes that completes a binary reply.
          /// </summary>
          int m_nlenExpected = 0;

                   // Log facilities

        private StreamWriter m_logWriter;
            // configured bluetooth MAC address, cannot be changed after connection.
            public string m_strBtAddr;
            private Thread m_thdRecv;
            private string strRecvd;
            private bool m_bLogOpened = false;
            String missed_log;

        static bool bInLog = false;

        public BtComms()
        {
            m_bc = new BluetoothClient();
            RecvGuardTimer = new System.Windows.Forms.Timer();
            RecvGuardTimer.Interval = m_nMaxWaitForRx;
            RecvGuardTimer.Tick += new EventHandler(RecvGuardEventProcessor);
        }
        
   
            
    //**************************************************************************
    // Open a COM port
    //**************************************************************************
                        
  public bool OpenComPort( int comnum)
      {
          bool retval= true;
            return retval;
      }

      /// <summary>
      /// m_bc must already be connected. If GetStream throws, false is returned and no reader
      /// thread is started.
      /// </summary>
      public bool OpenBluetooth()
      {
          eObdTransport = ObdTransport.eTranBlue;
          try
          {
              m_s = m_bc.GetStream();
          }
          catch
          {
              return false;
          }
          // Must be true before the thread starts, or the loop in BluetoothRead would exit at
          // once.
          m_bBtOpened=true;

                    // Put thread in wait for messages received
          m_thdRecv = new Thread(new ThreadStart(BluetoothRead));
          m_thdRecv.Start();

            return true;

      }


      //********************************************************************
      // Prepare to receive a message
      //********************************************************************
      public void  ActivateRx()
      {
            // Two 20 ms windows. A reply that completes during the first one is logged as a flush
            // and dropped. The second window leaves reception armed for the next reply.
            m_bFlushRx = true;
            btRxState = eRxState.eRcvActivated;
            Thread.Sleep( 20);
            m_bFlushRx = false;
            btRxState = eRxState.eRcvActivated;
            Thread.Sleep( 20);
      }


         //********************************************************************
        // worker thread which reads data from the bluetooth port
        //********************************************************************
        public void BluetoothRead()
        {
            // Ends when Close clears m_bBtOpened or when Read throws. After that nothing is read
            // until OpenBluetooth starts a new thread. A reply with no receive outstanding, such
            // as one that comes after the guard timer gave up on it, is dropped.
            while (m_bBtOpened)
            {
                  // Polls every 10 ms while no reply is awaited.
                  if( btRxState  != eRxState.eRcvActivated)
                  {
                        Thread.Sleep(10);
                        continue;
                  }

                                      // Here if waiting for a data burst. Await it.
                  try
                  {
                         RxDataIndex = m_s.Read( RxDataBuff, 0, RxDataBuff.Length);
                  }
                  catch (Exception e)
                  {
                        RxDataIndex = 0;
                        Log( "Exception in Rx:" + e.Message);
                        break;
                  }
                                      // Here if something caused us to unblock with 0 length read
                  if( RxDataIndex <= 0)
                  {
                        Log( "Data Rx ret 0:");
                        continue;
                  }

                                    // Here if a message fragment was received.
                  if( bMsgIsBinary == false)
                  {
                        string strRxPart;
                        strRxPart = Encoding.ASCII.GetString( RxDataBuff, 0, RxDataIndex);
                        strRecvd +=  strRxPart;

                                             // Lookout for ISO message end
                        if( strRecvd.IndexOf(">") == -1)
                              continue;
                  }

                                      // Binary messages are collected until expected # of bytes are received
                  else
                  {
                        // Example: 4 bytes expected, fragments of 3 then 2. They are copied at
                        // offsets 0 and 3, RxDataBinaryLen becomes 5, and all 5 bytes are
                        // converted.
                        RxDataBinaryLen += RxDataIndex;
                        if( RxDataBinaryLen - RxDataIndex < RxDataBinary.Length)
                            Array.Copy( RxDataBuff, 0, RxDataBinary, RxDataBinaryLen - RxDataIndex, Math.Min( RxDataIndex, RxDataBinary.Length + RxDataIndex - RxDataBinaryLen));
                        if( RxDataBinaryLen >= m_nlenExpected)
                        {
                              // Example: bytes 0x01 0xA2 become "b01A2".
                              strRecvd = "b";   // Prefix b marks a binary msg
                              for( int i=0; i<RxDataBinaryLen && i<RxDataBinary.Length; i++)
                                  strRecvd += RxDataBinary[i].ToString("X2");
                        }
                        else
                              continue;
                  }


                                    // Here if message completely received
                  btRxState = eRxState.eRcvIdle;

                  if( m_bFlushRx)
                  {
                        Log( "Flush:" + strRecvd);
                        strRecvd = "";
                        continue;
                  }
                  Log( "RxX:" + strRecvd);
                  RecvGuardTimer.Enabled = false;                    
                  if (bRecvIsOutstanding == false)
                  {
                        strRecvd = "";
                        continue;
                  }
                  // Cleared before the callback, so the guard timer cannot deliver this request a
                  // second time.
                  bRecvIsOutstanding = false;
                  try
                  {
                        // The callback runs on the reader thread. Its exceptions are written to
                        // the console, and strRecvd is then not cleared.
                        datarcvd.Invoke( strRecvd);
                        strRecvd = "";
                  }
                  catch (Exception e)
                  {
                        Console.WriteLine( e.Message);
                  }

            } // While (m_bBtOpened)
        }   // end of BluetoothRead()





    //**************************************************************************
    // destructor
    //**************************************************************************
    ~BtComms()
    {
            // No need to call this twice
            Close();

            CloseLog();

    }

        //**************************************************************************
        // Close method, which just calls the API
        //**************************************************************************
        public void Close()
        {
            // Only the first call after opening closes anything. CloseLog still runs every time
            // and does nothing once the log is closed.
            if( m_bBtOpened)
            {
                Log( "Closing");
                // The stream is closed before the client that owns the connection.
                m_s.Close();
                m_bc.Close();
                m_bBtOpened = false;
                m_s = null;
                m_bc = null;
            }

            CloseLog();
        }


        //**************************************************************************
        // Write method, which just calls the API
        //**************************************************************************
        public void Write(byte[] msg, int len, int lenExpected)
        {
            // lenExpected is the byte count that completes the reply. State is reset and reception
            // armed, then a 20 ms pause lets the reader thread reach Read before the first byte is
            // sent.
            m_nlenExpected = lenExpected;
            RxDataIndex = 0;
            strRecvd = "";
            
                  // Begin  listen for expected message
            btRxState = eRxState.eRcvActivated;
            Thread.Sleep( 20);

                  // Transmit the message
            byte[] sendByt = new byte[1];
            
            // Timer and flags are set before sending, so a reply cannot complete before it counts
            // as outstanding.
            RecvGuardTimer.Enabled = true;
            bRecvIsOutstanding = true;
            bMsgIsBinary = true;
            RxDataBinaryLen = 0;
            if( eObdTransport == ObdTransport.eTranBlue)
            {
                // Sent one byte per Write call. With no Bluetooth transport nothing is sent, but
                // the armed timer still delivers "".
                for( int i=0; i< len; i++)
                {
                    sendByt[0] = msg[i];
                    m_s.Write( sendByt, 0, 1);
                }
            }
        }

        //**************************************************************************
        // Write method.  Sends the string followed by a CR.
        //**************************************************************************
        public void Write(string str)
        {
            RxDataIndex = 0;
            strRecvd = "";
                      // Start listening for expected response
 
            btRxState = eRxState.eRcvActivated;
            Thread.Sleep( 20);

            byte[] sendByt = new byte[1];
            // The command is terminated by CR. Example: "ATZ" goes out as 4 bytes, 'A', 'T', 'Z',
            // 0x0D.
            string thisString = str + '\r';



            RecvGuardTimer.Enabled = true;
            bRecvIsOutstanding = true;
            bMsgIsBinary = false;

            if( eObdTransport == ObdTransport.eTranBlue)
            {
                for( int i=0; i< thisString.Length; i++)
                {
                   // Convert.ToByte throws for characters above 255, so str must hold single-byte
                   // characters.
                   sendByt[0] = System.Convert.ToByte( thisString[i]);
                   m_s.Write( sendByt, 0, 1);
                }
            }
            Log( "Tx:" + str);
        }


        //**************************************************************************
        // port_DataReceived method.  For Rx'ing ascii CR-terminated data over
        // Bt or ComPort.
        //**************************************************************************
        void port_DataReceived()
        {
            // Handles one Read per call and returns early while a reply is incomplete. Unlike
            // BluetoothRead, it looks for '>' only in the latest fragment.
            string strRxPart="";

            //*************************************************************
            // Receive next available part of message, any size.
            //*************************************************************

                  // Here if using Bluetooth Stream.Read
            if( eObdTransport == ObdTransport.eTranBlue)
            {
                try
                {
                    RxDataIndex = m_s.Read( RxDataBuff, 0, RxDataBuff.Length);
                }
                catch
                {
                    RxDataIndex = 0;
                }

                // Here if nothing received, exit callback
                if( RxDataIndex <= 0)
                      return;
            }


                  //****************************
                  // Here if an ascii msg fragment was received.
                  //****************************
            if( bMsgIsBinary == false)
            {
                        // Convert the bytes to an ascii string; add to any we already have
                  strRxPart = Encoding.ASCII.GetString( RxDataBuff, 0, RxDataIndex);
                  strRecvd +=  strRxPart;

                        // Keep Rx'ing until we get the OBD '>'
                  if( strRxPart.IndexOf(">") == -1)
                        return;
            }


                        //****************************
                        // Here if a fragment was recvd for a binary message
                        //****************************
            else
            {

                        // Bytes are passed in as a drib at a time, do not assume we 
                        // get expected # of bytes in the buffer.
                  RxDataBinaryLen += RxDataIndex;
                  if( RxDataBinaryLen - RxDataIndex < RxDataBinary.Length)
                      Array.Copy( RxDataBuff, 0, RxDataBinary, RxDataBinaryLen - RxDataIndex, Math.Min( RxDataIndex, RxDataBinary.Length + RxDataIndex - RxDataBinaryLen));
                  if( RxDataBinaryLen >= m_nlenExpected)
                  {
                        strRecvd = "b";    // Prefix b marks a binary msg
                        for( int i=0; i<RxDataBinaryLen && i<RxDataBinary.Length; i++)
                            strRecvd += RxDataBinary[i].ToString("X2");
                  }
                  else
                        return;
            }

            //*************************************************************
            // Here if the message has been completed.
            //*************************************************************

            RecvGuardTimer.Enabled = false;                    
            if (bRecvIsOutstanding == false)
            {
                strRecvd = "";
                return;
            }

            bRecvIsOutstanding = false;
            try
            {
                  datarcvd.Invoke( strRecvd);
                  strRecvd = "";
            }
            catch (Exception e)
            {
                Console.WriteLine( e.Message);
            }

        }   // end of port_DataReceived()


   

        //**************************************************************************
        // OpenLog method is used by solo prototype apps
        //**************************************************************************
        void OpenLog(string filename)
        {
        }

        //**************************************************************************
        // Log method can be used by prototype apps so Log method may not exist
        //**************************************************************************
        void Log(string msg)
        {
        }

        /// <summary>
        /// end is exclusive. Example: bytes 0x0A 0xFF give "msg:0AFF".
        /// </summary>
        void LogBytes(string msg, byte[] arry, int start, int end)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < end; i++)
                sb.Append(arry[i].ToString("X2"));
            Log(msg + ":" + sb.ToString());
        }

        void LogBytes(string msg, byte[] arry, int length)
        {
            LogBytes(msg, arry, 0, length);
        }

        //**************************************************************************
        // CloseLog method is used by BtComms and for solo prototype apps
        //**************************************************************************
        void CloseLog()
        {
            if (m_bLogOpened)
            {
                m_logWriter.Close();
                m_bLogOpened = false;
            }
        }



        //**************************************************************************************
        // Data Guard Event Processor: app NEVER received a complete msg; can't be expecting it
        //    even on slow car AJ.
        //******************************************************************************************
        public void RecvGuardEventProcessor(Object myObject, EventArgs myEventArgs)
        {
            // Guard timer tick. It reports a missing reply by delivering "" once to datarcvd, and
            // does nothing if the reply has already been delivered.
            RecvGuardTimer.Enabled = false;
            if( bRecvIsOutstanding == false)
            {
                strRecvd = "";
                return;
            }

            bRecvIsOutstanding = false;
            strRecvd = "";

                        // Deliver a null string to where the message was coming from.
            try
            {
                  datarcvd.Invoke( strRecvd);
            }
            catch (Exception e)
            {
                Console.WriteLine( e.Message);
            }


        }

    }   // end of BtComms class def

}
