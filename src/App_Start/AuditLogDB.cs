/*
 * Connects to the AuditLogs database and exposes its MonitorSysytem collection, whose documents
 * map to AuditLog records.
 */
using BackEndTemplate.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System;
using System.Configuration;
using System.Web;

namespace BackEndTemplate.App_Start
{
    public class AuditLogDB
    {
        public IMongoDatabase Database;

        public string MongoConnectionString = ConfigurationManager.AppSettings["mongoConnectionString"];

        public AuditLogDB()
        {
            // The connection string is parsed into a MongoUrl and turned into client settings, so
            // a malformed string throws here, during construction.
            MongoUrl mongoUrl = new MongoUrl(MongoConnectionString);
            var settings = MongoClientSettings.FromUrl(mongoUrl);
            
            var mongoClient = new MongoClient(settings);
            Database = mongoClient.GetDatabase("AuditLogs");
        }

        public IMongoCollection<AuditLog> AuditLogCollection
        {
            get
            {
                return Database.GetCollection<AuditLog>("MonitorSysytem");
            }
        }
    }

    /// <summary>
    /// Documents that carry fields not declared below still deserialize, because unknown elements
    /// are skipped instead of raising an error.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class AuditLog
    {
        /// <summary>
        /// Stored as a BSON ObjectId but exposed as its 24-hex-character string form.
        /// </summary>
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }

        public string eventType { set; get; }
        public string userId { set; get; }
        public string email { set; get; }
        public DateTime  date { set; get; }
        public string userIP { set; get; }
        public string eventStatus { set; get; }
        public string dstUserId { set; get; }
        public string dstEmail { set; get; }
    }
}
