using System;
using System.Diagnostics;
using System.Reflection;

namespace AlveRex.Common
{
    /// <summary>
    /// Logs errors of the web controls to the standard error and the Application event log.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Processes an exception by logging it with the whole chain of its inner exceptions
        /// </summary>
        /// <param name="ex">Any exception</param>
        public static void LogError(Exception ex)
        {
            string msgEx = ex.Message + " " + ex.StackTrace;
            Exception innerEx = ex.InnerException;
            while (innerEx != null)
            {
                msgEx = msgEx + "Inner Error: " + innerEx.Message + " " + innerEx.StackTrace;
                innerEx = innerEx.InnerException;
            }

            Console.Error.WriteLine(msgEx);
            EventLog log = new EventLog("Application", ".", "AlveRex");
            log.WriteEntry(Assembly.GetExecutingAssembly().FullName + " : " + msgEx, EventLogEntryType.Error, 10029);
        }
    }
}
