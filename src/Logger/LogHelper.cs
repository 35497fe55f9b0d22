/*
 * Sends a log entry to the logger chosen by LogTarget. Each call builds a new FileLogger or
 * MongoDBLogger, stores it in the thread-static field and calls its matching Log overload. Text is
 * written for File and MongoDB, and AuditLog records only for MongoDB. GetIp reads the caller's
 * address from the current request.
 */
using BackEndTemplate.Logger;
using System.Web;

namespace BackEndTemplate.Logger
{
    public static class LogHelper
    {
        /// <summary>
        /// Replaced on every call, so it holds no state between calls; each thread has its own.
        /// </summary>
        [System.ThreadStatic]
        static LogBase logger = null;


        public static string GetIp()
        {
            // HttpContext.Current must hold an active request. The forwarded header is preferred
            // and returned exactly as sent, which can be a comma-separated list of addresses.
            string ipAddress = System.Web.HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

            if (string.IsNullOrEmpty(ipAddress))
            {
                ipAddress = System.Web.HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
            }

            return (ipAddress);
        }

        public static void Log(LogTarget target, string message)
        {
            // Targets other than File and MongoDB match no case, so the message is dropped without
            // an error.
            switch (target)
            {
                case LogTarget.File:
                    logger = new FileLogger();
                    logger.Log(message);
                    break;
                case LogTarget.MongoDB:
                    logger = new MongoDBLogger();
                    logger.Log(message);
                    break;
            }
        }

        public static void Log(LogTarget target, BackEndTemplate.App_Start.AuditLog Log)
        {
            switch (target)
            {
                case LogTarget.File:
                    break;
                case LogTarget.Database:
                    break;
                case LogTarget.EventLog:
                    break;
                case LogTarget.MongoDB:
                    logger = new MongoDBLogger();
                    logger.Log(Log);
                    break;
            }
        }
    }
}
