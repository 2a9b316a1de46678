/*
 * Appends time-stamped lines to a text file under the user's Personal folder, with one file per
 * instance named from a base name plus the construction date and time. Paths are built by plain
 * string concatenation, so the folder string must carry its own separators. A static lock
 * serializes folder creation and writes across every instance, and the enabled flag turns both
 * off. Write errors go to Trace instead of being thrown.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace LogHandler
{
    public class BaseLog
    {
        #region Properties 

        /// <summary>
        /// Static, so all instances and subclasses share it and only one folder check or write runs
        /// at a time in the process.
        /// </summary>
        private static readonly object locker = new object();
        private string LogFolder;
        private string LogFile;
        /// <summary>
        /// When false, CheckAndCreateFolder and Log do nothing.
        /// </summary>
        public bool enabled = true;

        #endregion

        #region Constructor

        public BaseLog(string logFolder, string logFile)
        {
            this.LogFolder = logFolder;
            // Each date and time part below 10 gets a leading zero, giving "base -
            // yyyy-MM-dd__HH-mm-ss.txt", so each instance writes to its own file.
            LogFile = logFile + " - " + DateTime.Now.Year + "-" + ((DateTime.Now.Month > 9) ? DateTime.Now.Month.ToString() : ("0" + DateTime.Now.Month.ToString())) + "-" + ((DateTime.Now.Day > 9) ? DateTime.Now.Day.ToString() : ("0" + DateTime.Now.Day.ToString())) + "__" + ((DateTime.Now.Hour > 9) ? DateTime.Now.Hour.ToString() : ("0" + DateTime.Now.Hour.ToString())) + "-" + ((DateTime.Now.Minute > 9) ? DateTime.Now.Minute.ToString() : ("0" + DateTime.Now.Minute.ToString())) + "-" + ((DateTime.Now.Second > 9) ? DateTime.Now.Second.ToString() : ("0" + DateTime.Now.Second.ToString())) + ".txt";
        }

        #endregion

        #region Logging functions 

        /// <summary>
        /// Create the data folder for the log 
        /// </summary>
        public void CheckAndCreateFolder()
        {
            lock (locker)
            {
                // The existence check and the creation sit in the same lock, so two threads cannot
                // both try to create the folder.
                if (enabled && !Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + LogFolder))
                {
                    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + LogFolder);
                }
            }
        }

        /// <summary>
        /// return a string with the current time 
        /// </summary>
        public string TimeString()
        {
            // For example, 9:05:30 gives "Time[09h-05m-30s]: ".
            return "Time[" + ((DateTime.Now.Hour > 9) ? DateTime.Now.Hour.ToString() : ("0" + DateTime.Now.Hour.ToString())) + "h-" + ((DateTime.Now.Minute > 9) ? DateTime.Now.Minute.ToString() : ("0" + DateTime.Now.Minute.ToString())) + "m-" + ((DateTime.Now.Second > 9) ? DateTime.Now.Second.ToString() : ("0" + DateTime.Now.Second.ToString())) + "s]: ";
        }

        /// <summary>
        /// Append a time-stamped line to the log file 
        /// if newLine = true add a empty line before the log text
        /// </summary>
        public void Log(string txt, bool newLine = false)
        {
            try
            {
                lock (locker)
                {
                    if (enabled)
                    {
                        // Append mode adds to an existing file instead of overwriting it. The file
                        // is opened and closed on every call, and the folder has to exist already.
                        using (StreamWriter sw = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + LogFolder + LogFile, true))
                        {
                            // With newLine set, a line break written before the timestamp leaves a
                            // blank line above the entry.
                            sw.WriteLine((newLine ? (sw.NewLine) : "") + TimeString() + txt);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any error is swallowed here, so a failed write never reaches the caller.
                Trace.WriteLine("Log Error: " + e);
            }
        }

        #endregion

    }
}
