using System;
using System.IO;
using System.Web;

namespace BackEndTemplate.Logger
{
    /// <summary>
    /// Writes one file per day under projPath.
    /// </summary>
    public class FileLogger : LogBase
    {
        public string DirPath = @"C:\inetpub\logs";
        public string projPath = @"C:\inetpub\logs\MonitorRunPach\";
        private static readonly object fileLock = new object();
        public override void Log(string message)
        {
            if (!VerifyDir(DirPath)) return;
            if (!VerifyDir(projPath)) return;
            // Day and month are padded to two digits, so 1/11 and 11/1 of a year get different names.
            string Logpath = DateTime.Now.ToString("ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture) + "_Logs.txt";
            // The lock is shared by every instance, as LogHelper builds a new one per call.
            lock (fileLock)
            {
                using (StreamWriter w = File.AppendText(projPath + Logpath))
                {
                    w.WriteLine(message);
                    w.Close();
                }
            }
        }

        /// <summary>
        /// Creates the folder when missing; false on any failure, such as no permission.
        /// </summary>
        public bool VerifyDir(string path)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                if (!dir.Exists)
                {
                    dir = Directory.CreateDirectory(path);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override void Log(BackEndTemplate.App_Start.AuditLog Log)
        {
            lock (lockObj)
            {
            }
        }
    }
}
