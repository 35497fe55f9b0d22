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
        public override void Log(string message)
        {
            if (!VerifyDir(DirPath)) return;
            if (!VerifyDir(projPath)) return;
            // Day, month and year are joined without padding, so 1/11 and 11/1 of the same year
            // both give "1112025"-style names that collide, e.g. day 1 month 11 and day 11 month
            // 1.
            string Logpath = DateTime.Now.Day.ToString() + DateTime.Now.Month.ToString() + DateTime.Now.Year.ToString() + "_Logs.txt";
            // The lock belongs to this instance, and LogHelper builds a new instance per call, so
            // concurrent calls do not share it.
            lock (lockObj)
            {
                if (!File.Exists(projPath + Logpath))
                {
                }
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
