/*
 * Connects to the configured monitoring database and exposes archiving, backup snapshot, report,
 * server statistics and replica node collections. Only the archiving collection name depends on
 * the constructor: it is "Archiving_" plus the key given. With the parameterless constructor the
 * key is null, which C# concatenates as empty, giving "Archiving_". CreateIndexs adds a TTL index
 * so the server removes reports once they age out.
 */
using BackEndTemplate.Models;
using MongoDB.Driver;
using System;
using System.Configuration;
using System.Web;

namespace BackEndTemplate.App_Start
{
    public class MonitorSystemDB
    {
        public MongoDB.Driver.IMongoDatabase Database;
        string PostfixCollectionName { get; set; }

        /* Mongo db status connections */
        string MongoUsername = ConfigurationManager.AppSettings["MongoUsername"];
        string MongoPassword = ConfigurationManager.AppSettings["MongoPassword"];
        string MongoPort = ConfigurationManager.AppSettings["MongoPort"];
        string MongoHost = ConfigurationManager.AppSettings["MongoHost"];

        public string MongoConnectionString = ConfigurationManager.AppSettings["mongoConnectionString"];
        private string MongoDatabaseName = ConfigurationManager.AppSettings["MongoDatabaseName"];

        public MonitorSystemDB()
        {
            MongoClient client = new MongoClient(MongoConnectionString);
            Database = client.GetDatabase(MongoDatabaseName);
        }

        public MonitorSystemDB(string key)
        {
            PostfixCollectionName = key;
            MongoClient client = new MongoClient(MongoConnectionString);
            Database = client.GetDatabase(MongoDatabaseName);
            var dbs = client.ListDatabaseNames();

        }

        public IMongoCollection<Archiving> ArchivingCollection
        {
            get { return Database.GetCollection<Archiving>("Archiving_" + PostfixCollectionName); }
        }

        public IMongoCollection<Backup> BackupCollection
        {
            get
            {
                return Database.GetCollection<Backup>("BackupSnapshots");
            }
        }

        public IMongoCollection<Report> ReportCollection
        {
            get { return Database.GetCollection<Report>("Reports"); }
        }

        public IMongoCollection<ServerStatsInfo> ServerStatsInfoCollection
        {
            get { return Database.GetCollection<ServerStatsInfo>("ServerStatsInfo"); }
        }

        public IMongoCollection<NodesStatus> ReplicaSetCollection
        {
            get { return Database.GetCollection<NodesStatus>("DataBaseNodes"); }
        }

        /// <summary>
        /// Creates an ascending TTL index on createdAt with ExpireAfter of 30 * 24 = 720 hours;
        /// MongoDB's background TTL task deletes each Report once its createdAt is older than that,
        /// which requires createdAt to be stored as a date. Repeating an identical index is
        /// accepted, but changing the expiry on an existing index makes CreateOne fail.
        /// </summary>
        public void CreateIndexs()
        {
            var indexKeysDefinition = MongoDB.Driver.Builders<Report>.IndexKeys.Ascending(a => a.createdAt);
            var createIndexOptions = new CreateIndexOptions() { ExpireAfter = new TimeSpan(30 * 24, 0, 0) }; // after (30 day)
            var createIndexModel = new CreateIndexModel<Report>(indexKeysDefinition, createIndexOptions);
            ReportCollection.Indexes.CreateOne(createIndexModel);
        }
    }
}
