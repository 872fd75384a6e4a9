// Stand-in for the platform's logging library (Kodak.RetailPlatform.Logging): each line carries
// its level and the component name and goes to standard error.
using System;

namespace Kodak.RetailPlatform.Logging
{
    public class LoggingHelper
    {
        private string mComponentName;

        public LoggingHelper(string componentName)
        {
            mComponentName = componentName;
        }

        public void LogDebug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        public void LogInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public void LogWarn(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public void LogErr(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        private void Write(string level, string format, object[] args)
        {
            string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, mComponentName, text);
        }
    }
}
