/*
 * Provides one process-wide error log, a BaseLog with a fixed folder and base file name. It can
 * only be reached through Instance, which creates it lazily and creates its folder on first
 * access.
 */
namespace LogHandler
{
    public sealed class ErrorLog : BaseLog 
    {
        #region Properties 

        private const string LogFolder = "//ELVABEX/ELVABEX IP Rating Data/Logs/Errorlogs/";
        private const string LogFile = "Errorlog";
        /// <summary>
        /// Volatile, so the unlocked null check sees a fully constructed instance.
        /// </summary>
        private static volatile ErrorLog instance = null;
        private static object lockInstance = new object();

        #endregion

        #region Constructor 

        private ErrorLog() : base(LogFolder, LogFile)
        {
            CheckAndCreateFolder();
        }

        #endregion

        #region Collection Accessor

        /// <summary>
        /// Instantiation of the singleton
        /// </summary>
        public static ErrorLog Instance 
        {
            get
            {
                if (instance == null)
                {
                    lock (lockInstance)
                    {
                        // Checking again inside the lock stops a thread that waited on it from
                        // creating a second instance.
                        if (instance == null)
                        {
                            instance = new ErrorLog();
                        }
                    }
                }
                return instance;
            }
        }

        #endregion
    }
}
