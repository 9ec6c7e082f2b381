using System;
using System.Configuration;
using System.IO;
using System.Web;

namespace FT
{
    /// <summary>
    /// Writes a dated line to the log file that web.config names (appSettings LOG_FILE, under the site).
    /// </summary>
    public static class LogWriter
    {
        private static readonly object objLogLock = new object();

        public static void WriteLog(string strSource, string strMethod, string strMessage)
        {
            string strLogFile = Path.Combine(HttpRuntime.AppDomainAppPath, ConfigurationManager.AppSettings["LOG_FILE"]);
            lock (objLogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(strLogFile));
                File.AppendAllText(strLogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + strSource + " | " + strMethod + " | " + strMessage + Environment.NewLine);
            }
        }
    }
}
