/*
 * Stores AuditLog records in MongoDB through AuditLogDB, one insert per call, while holding the
 * instance's lock.
 */
using BackEndTemplate.App_Start;
using MongoDB.Driver;
using System;
using System.Web;

namespace BackEndTemplate.Logger
{
    public class MongoDBLogger : LogBase
    {
        private string connectionString = string.Empty;

        public override void Log(string message)
        {
            lock (lockObj)
            {
                var _context = new BackEndDB();
            }
        }

        public override void Log(BackEndTemplate.App_Start.AuditLog Log)
        {
            lock (lockObj)
            {
                try
                {
                    var _context = new AuditLogDB();
                    // The record is inserted as given, so its own _id field, if it has one, is
                    // sent with it.
                    _context.AuditLogCollection.InsertOne(Log);
                }
                catch (Exception)
                {
                    // An exception from building the context or from the insert ends the call
                    // quietly, so the caller never sees a logging failure.
                    return;
                }
            }
        }

    }
}
