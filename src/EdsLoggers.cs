using System;

namespace Jalnovik.EDS.ExcelAddIn.Commons
{
    /// <summary>
    /// The loggers the library writes to; an entry goes to standard error under the logger's name.
    /// </summary>
    public static class EdsLoggers
    {
        public static void Error(string loggerName, Exception exception, bool notify)
        {
            Console.Error.WriteLine("[{0}] ERROR {1}", loggerName, exception);
        }
    }
}
