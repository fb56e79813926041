namespace FenraLor
{
    /// <summary>
    /// Keeps application preferences, such as the last used Bluetooth address, in a file
    /// </summary>
    /// 

    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;

    /// <summary>
    /// Stores one preference line, the last used Bluetooth address, in AppPrefs.txt in the
    /// directory of the executing assembly.
    /// </summary>
    public class AppPrefs
    {
        const string g_strPrefsFileName = "AppPrefs.txt";
        
        /// <summary>
        /// The reader is opened for each read and closed after it, and a writer is created fresh
        /// for every write and closed straight after it.
        /// </summary>
        System.IO.StreamReader m_PrefsFileStreamR;
        System.IO.StreamWriter m_PrefsFileStreamW;
        
        /// <summary>
        /// True only while m_PrefsFileStreamR is open; the writer is never tracked by this flag.
        /// </summary>
        private bool bPrefsFileIsOpen = false;



          //******************************************************
        /// Constructor:
        //****************************************************** 
        public AppPrefs() 
        {
        }

                  //******************************************************
        // Destructor:
        //****************************************************** 
        ~AppPrefs() 
        {
                      
            // Closes a reader that is still open, so the prefs file is not left held by this
            // object.
            if( bPrefsFileIsOpen)
            {
                   m_PrefsFileStreamR.Close();
                  bPrefsFileIsOpen = false;
            }
      }


      /// <summary>
      /// Returns false and leaves bPrefsFileIsOpen false when the reader cannot be created, for
      /// example before the file has ever been written.
      /// </summary>
      private bool OpenPrefsFile()
      {
            bool ret = false;
            // Get the path of the assembly
            string path  = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string filepath = Path.Combine(path, g_strPrefsFileName);

    
            try
            {
                m_PrefsFileStreamR = new System.IO.StreamReader(filepath);
                bPrefsFileIsOpen = true;
                ret = true;
            }

            // Catch for file open not found etc
            catch
            {
                ret = false;
            }
            return ret;
      }
            
      //******************************************************
      // function to read a line of the PrefsFile.
      //******************************************************
      private string ReadPrefsFileLine( int nLineNo)
      {
            // Returns "" when the file cannot be opened.
            string str="";
            if( !bPrefsFileIsOpen)
                 OpenPrefsFile();
            if( bPrefsFileIsOpen)
            {
                   // Is a 0 based index
                  int lineIndex = 0;
                  // Lines are counted from the start of the file. If the file ends before
                  // line nLineNo, ReadLine's null is what gets returned.
                  while ((str = m_PrefsFileStreamR.ReadLine()) != null)
                  {
                        if( lineIndex == nLineNo)
                            break;
                        lineIndex++;
                  }
                  m_PrefsFileStreamR.Close();
                  bPrefsFileIsOpen = false;
            }
            return str;
      }




    //****************************************************** 
    // Create a new prefs file:
    //****************************************************** 
    private bool CreatePrefsFile()
    {
            bool ret = false;
        // Get the path of the assembly
        string path  = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string filepath = Path.Combine(path, g_strPrefsFileName);
         
        // Opening with append false replaces any existing file, so every write starts from an
        // empty file.
        try
        {
            // Create the prefs file.
            m_PrefsFileStreamW = new System.IO.StreamWriter(filepath, false);
            ret = true;
        }

        // Catch for file open not found etc
        catch
        {
            ret = false;
        }

        return ret;
    }


    //****************************************************** 
    // Write Preferences file Line:
    //****************************************************** 
    private bool WritePrefsFileLine( int nLineNo, string str)
    {
            bool ret = false;

            // Should have been closed after read; have to do this to erase
            if( bPrefsFileIsOpen)
            {
                m_PrefsFileStreamR.Close();
                bPrefsFileIsOpen = false;
           }
            // Create a new file
            ret = CreatePrefsFile();
            
            // Should be open after create
            if( ret)
            {
                // Only str is written, whatever nLineNo is, so the whole file becomes this single
                // line. Flush and Close release it for the next read.
                m_PrefsFileStreamW.WriteLine( str);
                m_PrefsFileStreamW.Flush();
                m_PrefsFileStreamW.Close();
            }
            return ret;
    }




    //************************************************************************
    // function to read last used BT device from prefs file
    //************************************************************************
    public string GetLastBtAddr()
    {
            string str = "";
            str = ReadPrefsFileLine( 0);
            // "00" stands for no saved address, when the file is missing or empty or its first
            // line is empty.
            if( str == null || str == "")
                 str = "00";
            return str;
    }


    //************************************************************************
    // function to write last used BT device to prefs file
    //************************************************************************
    public bool SaveLastBtAddr( string btAddr)
    {
             // Overwrites the whole prefs file with this one address.
             bool ret = WritePrefsFileLine( 0, btAddr);
           return ret;
    }
}

}
