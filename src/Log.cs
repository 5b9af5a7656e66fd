#define TV_TRACE
#define TV_TRACE_FUNC
#undef TV_DEBUG
using System;
using System.IO;
using System.Diagnostics;
using System.Configuration;

using NSpring.Logging;
using NSpring.Logging.EventFormatters;
using NSpring.Logging.DataFormatters;
using NSpring.Logging.Loggers;

namespace Mironex.TerraVista
{
   /// <summary>
   /// The sole instance of the TerraVista logger.  To open the logging file use:
   /// <code>Log.log.Open();</code>
   /// <para>This sole instance of the logger is enabled or disabled for the 
   /// entire TerraVista kernel using the compiler directive #define TV_TRACE
   /// (d)</para>
   /// </summary>
   public sealed class Log {
      private static string m_defaultFileName = "log.txt";

      private static Level m_defaultReleaseLevel = Level.Info;
      private static Level m_defaultDebugLevel   = Level.Debug;
      private static string m_defaultEventFormat = "{ts}{z}  [{ln:1w}]  {msg}";

      private static bool m_defaultArchiving  = true;   //DEFAULTS to TRUE in the release
      private static int  m_defaultMaxFileSize = 167772160; //160 megabytes.
      private static int  minFileSize = 1024000; //1 megabyte

      private FileLogger  m_log;
      private object monitor = new Object();
      private string m_tabSpace = "   ";
      private string m_ident = "";
      private bool   m_doIdent = true;
      private Level  m_methodLevel;
      private Level  m_assertLevel;
      private uint   m_identLevel;
      private string m_fileDirectoryPath = null;
      private bool   m_firstOpen = true;
      private string m_loggerProblem = null;

      private string fname = m_defaultFileName;

      private string m_eventFormat = m_defaultEventFormat;

      /// <summary>
      /// WARNING!!!!  Do not construct a Log.  This is the only instance of the Log class.  
      /// You MUST use the static instance variable Log.log instead.
      /// </summary>
      public static readonly Log log = new Log();

      /// <summary>
      /// NEVER use this constructor!!!.  Instead, use the sole instance variable log instead
      /// as follows: <code>Log.log.</code>
      /// </summary>
      private Log()
      {
         // Method entries sit one priority step below Debug, so a logger set to Debug or any
         // higher level filters them out; only a lower threshold such as "All" lets them through.
         m_methodLevel = Level.CreateLevel(Level.Debug.Priority - 1, "Method");
         // Asserts use a priority just under the int maximum so that no ordinary level threshold
         // short of "None" suppresses them.
         m_assertLevel = Level.CreateLevel(2147483646, "Assert");

         Level rLevel = m_defaultReleaseLevel;
         Level dLevel = m_defaultDebugLevel;
 
         bool archive       = m_defaultArchiving;
         int  maxFileSize   = m_defaultMaxFileSize;
         string loggerProblem = null;
         AppSettingsReader sr = null;

         // Each setting is read in its own try block, so a missing or malformed key leaves that
         // one default in place without stopping the others. The outer handlers catch only a
         // failure to create the reader.
         try {
            sr = new AppSettingsReader();

            try {
               string val = (string) sr.GetValue("LogFileName", typeof(string));
               if (val != null) {
                  fname = val;
               }

            } catch {}

            try {

               string dlev = (string) sr.GetValue("LogDebugLevel", typeof(string));
               if (dlev != null) {
                  dLevel = ParseLevel(dlev);
               }

            } catch {}

            try {

               string rlev = (string) sr.GetValue("LogReleaseLevel", typeof(string));
               if (rlev != null) {
                  rLevel = ParseLevel(rlev) ?? rLevel;
               }

            } catch {}

            try {
               string evtf = (string) sr.GetValue("LogEventFormat", typeof(string));
               if (evtf != null) {
                  m_eventFormat = evtf;
               }

            } catch {}

            try {
               // Any integer of 1 or more turns archiving on, and 0 or a negative value turns it
               // off.
               if ((int)sr.GetValue("LogEnableArchiving", typeof(int)) >= 1) {
                  archive = true;
               } else {
                  archive = false;
               }
            } catch {}

            try {

               int mfs = (int) sr.GetValue("LogMaxFileSize", typeof(int));
               if (mfs > 0) {
                  maxFileSize   = mfs;
               }
            } catch {}

            try {
               if ((int)sr.GetValue("LogDoIdent", typeof(int)) >= 1) {
                  m_doIdent = true;
               } else {
                  m_doIdent = false;
               }

            } catch {}

            try {     
               // Zero or a negative value keeps the default three-space tab.
               int space = (int) sr.GetValue("LogTabSpacing", typeof(int));
               if (space > 0) {
                  m_tabSpace = "";
                  for (int i = 0; i < space; i++) {
                     m_tabSpace += " ";
                  }
               }
            } catch {}

         } catch(ConfigurationException cex) {
            loggerProblem = cex.Message;
         } catch {
            loggerProblem = "Problem reading the application configuration setting for the logger";
         }

         // Any log left by a previous run is deleted, so each process starts a fresh file. A
         // failed delete is ignored.
         FileInfo fi = new FileInfo(fname);

         try {
            if (fi.Exists) {
               fi.Delete();
            }
         } catch {}

         m_log = new NSpring.Logging.Loggers.FileLogger();
         m_log.IsBufferingEnabled = true;
         m_log.IsArchivingEnabled = archive;

        if (archive) {
			// Size-based archiving never rolls over below minFileSize. A smaller configured value
			// is raised to that floor, while a value of zero or less was already replaced by the
			// default while reading settings.
			if (maxFileSize >= minFileSize) {
               m_log.MaximumFileSize = maxFileSize;
			} else {
               m_log.MaximumFileSize = minFileSize;
			}
			// Archived files go to the current working directory, not to FileDirectoryPath.
			m_log.ArchiveDirectoryPath = "./";
		}

         // Only the release level is applied. The debug level read from LogDebugLevel is parsed
         // but not used here.
         m_log.Level = rLevel;


         // A configuration problem is kept until Open, since logConfig writes only while logging
         // is enabled and the file is not open yet at this point.
         m_loggerProblem = loggerProblem;

      }

      /// <summary>
      /// Sets the logger level.  Expects: "All", "None", "Debug", 
      /// "Verbose", "Config", "Info", "Warning", "Exception" only.  (Case sensitive).  
      /// </summary>
      /// <param name="level">expects "All", "None", "Debug",
      /// "Verbose", "Config", "Info", "Warning", "Exception" only.  (Case sensitive).</param>
      public void setLoggerLevel(string level)
      {           
           // The name is passed to ParseLevel, which expects the case-sensitive names listed
           // above.
           m_log.Level = ParseLevel(level);
      }


      /// <summary>
      /// Opens the log file for writing.  
      /// </summary>
      [Conditional("TV_TRACE_FUNC")]
      [Conditional("TV_DEBUG")]
      [Conditional("TV_TRACE")]         
      public void Open()
      {
        // Open swallows every failure, so a bad path or format leaves the logger closed without
        // any error.
        try {
			// The directory is created if it is missing, and its full path is stored with a
			// trailing separator so that the file name can simply be appended.
			if (m_fileDirectoryPath != null) {
				DirectoryInfo di = new DirectoryInfo(m_fileDirectoryPath);
				if (!di.Exists) {
					di.Create();
				}
				m_fileDirectoryPath = di.FullName + Path.DirectorySeparatorChar;

				m_log.FilePath = m_fileDirectoryPath + fname;
				// As the constructor does in the working directory, the first Open deletes a log
				// left in this directory by a previous run. A failed delete is ignored.
				if (m_firstOpen) {
					try { File.Delete(m_log.FilePath); } catch {}
				}
			} else {
				m_log.FilePath = fname;
			}

            // Each event line is terminated with "\n", regardless of the platform newline.
            PatternEventFormatter fmt = new PatternEventFormatter(m_eventFormat);
            fmt.Suffix = "\n";
            fmt.DataFormatter = new FlatDataFormatter();
            m_log.EventFormatter = fmt;
            m_log.Open();

            // A configuration problem met by the constructor is written by the first Open.
            if (m_firstOpen && m_loggerProblem != null) {
               logConfig(m_loggerProblem);
            }
            m_firstOpen = false;
        } catch {}

      }

      /// <summary>
      /// Closes the log file.
      /// </summary>
      [Conditional("TV_TRACE_FUNC")]
      [Conditional("TV_DEBUG")]
      [Conditional("TV_TRACE")]         
      public void Close()
      {
        try {
            m_log.Close();
        } catch {}



      }

      /// <summary>
      /// Flushes the log file.
      /// </summary>
      [Conditional("TV_TRACE_FUNC")]
      [Conditional("TV_DEBUG")]
      [Conditional("TV_TRACE")]
      public void Flush()
      {  
        try {
            // Flush is attempted only while logging is enabled. Any exception is ignored.
            if (m_log.IsLoggingEnabled) {
               m_log.Flush();
            }
        } catch {}

      }



      /// <summary>
      /// Sets up the tab spacing size for the identitation of the event log
      /// </summary>         
      public int TabSpacing {
         get {
            return m_tabSpace.Length;
         }
         // The width is rebuilt from scratch. A value of zero or less produces an empty tab, so
         // indentation disappears for newly pushed levels.
         set {
            lock(monitor) {
               m_tabSpace = "";
               for (int x = 0; x < value; x++) {
                  m_tabSpace += " ";
               }
            }
         }
      }

      /// <summary>
      /// Turns on and off ident mode.  When ident mode is turned on, the log
      /// events are automatically ident.  When off, no idents are added to the log
      /// </summary>      
      public bool IdentFlag {
         get {
            return m_doIdent;
         }
         set {
            lock(monitor) {
               m_doIdent = value;
            }
         }
      }

      /// <summary>
      /// Gets and sets the directory path to where the log is to be written to.
      /// </summary>
      public string FileDirectoryPath {
         get {
            return m_fileDirectoryPath;
         }
         set {
            lock(monitor) {
               // A value that is empty after trimming resets the path to null, and Open then
               // writes the file name relative to the working directory. A null value throws here.
               value = value.Trim();
               if (value.Length == 0) {
                  m_fileDirectoryPath = null;
               } else {
                  m_fileDirectoryPath = value;
               }
            }
         }
      }

      /// <summary>
      /// Increases the ident level ONLY for the next idented log event. 
      /// </summary>
      [Conditional("TV_TRACE_FUNC")]
      [Conditional("TV_DEBUG")]
      [Conditional("TV_TRACE")]
      public void pushIdentLevel()
      {
         lock (monitor) {
            // The indent string is extended by the current tab width, so changing TabSpacing
            // afterwards leaves earlier levels at the old width until a pop rebuilds them.
            m_identLevel++;      
            m_ident += m_tabSpace;
         }

      }

      /// <summary>
      /// Decreases the ident level ONLY for the next idented log event.
      /// </summary>
      [Conditional("TV_TRACE_FUNC")]
      [Conditional("TV_DEBUG")]
      [Conditional("TV_TRACE")]
      public void popIdentLevel()
      {
         lock (monitor) {
            // Guarding at zero keeps an unmatched pop from wrapping the unsigned counter. The
            // indent string is rebuilt from the count, so a TabSpacing change made in between
            // takes effect here.
            if (m_identLevel > 0) {
               m_identLevel--;
               m_ident = "";
               for (int i = 0; i < m_identLevel; i++) {
                  m_ident += m_tabSpace;
               }
            }
         }
      }

      /// <summary>
      /// Logs that the method is being entered.  
      /// </summary>      
      [Conditional("TV_TRACE_FUNC")]
      public void logEnteringMethod(String methodName)
      {
        try {

            if (m_log.IsLoggingEnabled) {
               if (m_doIdent) {
                  m_log.Log(m_methodLevel, m_ident + "ENTERING METHOD: " + methodName);
               } else {
                  m_log.Log(m_methodLevel, "ENTERING METHOD: " + methodName);
               }
               // The indent is raised after the entry line is written, so the entry line keeps the
               // caller's depth and later lines inside the method are indented one step deeper.
               pushIdentLevel();
            }
        } catch {}

      }

      /// <summary>
      /// Logs that a method is being left.
      /// </summary>
      [Conditional("TV_TRACE_FUNC")]      
      public void logLeavingMethod(String methodName)
      {
        try {

            if (m_log.IsLoggingEnabled) {
               // The indent is lowered before the exit line is written, so the LEAVING line lines
               // up with its matching ENTERING line.
               popIdentLevel();
               if (m_doIdent) {
                  m_log.Log(m_methodLevel, m_ident + "LEAVING METHOD: " + methodName);
               } else {
                  m_log.Log(m_methodLevel, "LEAVING METHOD: " + methodName);
               }
            }
        } catch {}            
      }

      /// <summary>
      /// Logs a debug event.
      /// </summary>
      [Conditional("TV_DEBUG")]
      public void logDebug(String message)
      {         
        try {

            if (m_log.IsLoggingEnabled) {
               if (m_doIdent) {
                  m_log.Log(Level.Debug, m_ident + message);                           
               } else {
                  m_log.Log(Level.Debug, message);               
               }
            }
        } catch {}
      }

      /// <summary>
      /// Logs a verbose message.
      /// </summary>
      [Conditional("TV_TRACE")]
      public void logVerbose(String message)
      {
        try {
            if (m_log.IsLoggingEnabled) {
               if (m_doIdent) {
                  m_log.Log(Level.Verbose, m_ident + message);                           
               } else {
                  m_log.Log(Level.Verbose, message);               
               }
            }
        } catch {}
      }

      /// <summary>
      /// Logs a configuration message.
      /// </summary>
      [Conditional("TV_TRACE")]
      public void logConfig(String message)
      {
        try {
            if (m_log.IsLoggingEnabled) {
               if (m_doIdent) {
                  m_log.Log(Level.Config, m_ident + message);                           
               } else {
                  m_log.Log(Level.Config, message);               
               }
            }
        } catch {}

      }

      /// <summary>
      /// Logs an informational message.
      /// </summary>
      [Conditional("TV_TRACE")]    
      public void logInfo(String message)
      {
        try {
            if (m_log.IsLoggingEnabled) {
               if (m_doIdent) {
                  m_log.Log(Level.Info, m_ident + message);                           
               } else {
                  m_log.Log(Level.Info, message);               
               }
            }
        } catch {}
      }

      /// <summary>
      /// Logs a warning message.
      /// </summary>
      [Conditional("TV_TRACE")]
      public void logWarning(String message)
      {
        try {
            if (m_log.IsLoggingEnabled) {
               if (m_doIdent) {
                  m_log.Log(Level.Warning, m_ident + message);                           
               } else {
                  m_log.Log(Level.Warning, message);               
               }
            }
        } catch {}
      }

      /// <summary>
      /// Logs an exception message.
      /// </summary>
      [Conditional("TV_TRACE")]
      public void logException(String message)
      {
        try {

            if (m_log.IsLoggingEnabled) {
                if (m_doIdent) {
                    m_log.Log(Level.Exception, m_ident + message);
                } else {
                    m_log.Log(Level.Exception, message);
                }
            }
        } catch {}
      }

      /// <summary>
      /// Logs an assert statement.
      /// </summary>
      [Conditional("TV_TRACE")]    
      public void assert(bool test, String failureMessage)
      {
        try {
            if (m_log.IsLoggingEnabled) {
                if (m_doIdent) {
                     m_log.Assert(m_assertLevel, test, m_ident + failureMessage);               
                } else {
                     m_log.Assert(m_assertLevel, test, failureMessage);               
                }

                // The stack frames are written as further Assert calls with the same test value,
                // so they appear only when the assertion fails, just like the message above.
                StackTrace st = new StackTrace(true);
                string traceLevel = "   ";
                string trace = "";

                // Frame 0 is this assert method itself, so the walk starts at 1 with the caller.
                // Each deeper frame is indented three more spaces, giving a staircase from caller
                // to root.
                for (int iFrameDepth = 1; iFrameDepth < st.FrameCount; iFrameDepth++)
                {

                    StackFrame sf = st.GetFrame(iFrameDepth);
                    trace = traceLevel + sf.GetMethod();
                    if (m_doIdent) {
                         m_log.Assert(m_assertLevel, test, m_ident + trace);               
                    } else {
                         m_log.Assert(m_assertLevel, test, trace);               
                    }
                    traceLevel += "   ";
                }
            }
        } catch {}
      }

      /// <summary>
      /// Logs an assert statement and displays the stack trace.
      /// </summary>
      [Conditional("TV_TRACE")]
      public void assert(bool test, String failureMessage, 
                         String successMessage)
      {
        if (m_log.IsLoggingEnabled) {
            try {
               if (m_doIdent) {
                    m_log.Assert(m_assertLevel, test, m_ident + failureMessage,
                                                  m_ident + successMessage);               
               } else {
                    m_log.Assert(m_assertLevel, test, failureMessage,
                                                  successMessage);               
               }

            StackTrace st = new StackTrace(true);
            string traceLevel = "   ";
            string trace = "";

            // Frame 0 is this method, so the trace starts with the caller and indents each deeper
            // frame by three more spaces.
            for (int iFrameDepth = 1; iFrameDepth < st.FrameCount; iFrameDepth++)
            {

               StackFrame sf = st.GetFrame(iFrameDepth);
               trace = traceLevel + sf.GetMethod();
               if (m_doIdent) {
                    m_log.Assert(m_assertLevel, test, m_ident + trace);               
               } else {
                    m_log.Assert(m_assertLevel, test, trace);               
               }
               traceLevel += "   ";
            }
            } catch {}
        }
      }  
      
      private Level ParseLevel(string name) 
      {
         // The names "All" and "None" are matched here, exactly and case-sensitively, after
         // trimming. Every other name is looked up through Level.GetLevel.
         name = name.Trim();
         if (name == "All") {
            return Level.All;
         } else if (name == "None") {
            return Level.None;
         }

         //this is necessary to process levels that come after
         //this method call.  BUG in NSpring.
         Level.GetLevel("aaaa");
         // The dummy lookup just above comes first, because, according to the comment, levels
         // looked up after this call would otherwise not resolve.
         return Level.GetLevel(name);
      }
   }
}
