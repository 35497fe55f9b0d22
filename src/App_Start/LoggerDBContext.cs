/*
 * Writes middleware log entries to a collection in a fixed database and hands out sequential step
 * ids for them. The collection name comes from the MiddlewareName app setting unless the
 * constructor overrides it. That same name keys this middleware's document in the counters
 * collection, so each log collection gets its own sequence.
 */
using BackEndTemplate.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System.Configuration;
using System.Linq;
using System.Web;

namespace BackEndTemplate.App_Start
{
    public class LoggerDBContext
    {
        [BsonIgnoreExtraElements]
        public class Counter
        {
            [BsonRepresentation(BsonType.ObjectId)]
            public string _id { get; set; }
            public string middleWareName { get; set; }
            public long step_counter { get; set; }
        }

        public MongoDB.Driver.IMongoDatabase Database;

        public string MongoConnectionString = ConfigurationManager.AppSettings["mongoConnectionString"];
        public string MongoDatabaseName = "Middleware";
        string MongoDatabaseCollectionName = ConfigurationManager.AppSettings["MiddlewareName"];

        public LoggerDBContext()
        {
            MongoClient client = new MongoClient(MongoConnectionString);
            Database = client.GetDatabase(MongoDatabaseName);
        }
        public LoggerDBContext(string CollectionName)
        {
            MongoClient client = new MongoClient(MongoConnectionString);
            this.MongoDatabaseCollectionName = CollectionName;
            Database = client.GetDatabase(MongoDatabaseName);
        }


        public IMongoCollection<LoggerModel> LoggerCollection
        {
            get
            {
                return Database.GetCollection<LoggerModel>(MongoDatabaseCollectionName);
            }
        }
        public MongoDB.Driver.IMongoCollection<Counter> CountersCollection
        {
            get { return Database.GetCollection<Counter>("counters"); }
        }


        /// <summary>
        /// Returns the step id as a string. A missing counter document is first inserted with 1;
        /// the update then adds 1 without setting ReturnDocument, so the driver's default returns
        /// the document as it was before the increment. Traced: the first call inserts 1, bumps it
        /// to 2 and returns "1"; the next call returns "2".
        /// </summary>
        public string GetLoggerStepId()
        {
            var counter = CountersCollection.Find(x => x.middleWareName == this.MongoDatabaseCollectionName).FirstOrDefault();
            if (counter == null)
            {
                CountersCollection.InsertOne(new Counter() { middleWareName = this.MongoDatabaseCollectionName, step_counter = 1 });
            }
            var update = Builders<Counter>.Update.Inc(p => p.step_counter, 1);
            return Database.GetCollection<Counter>("counters").FindOneAndUpdate(x => x.middleWareName == this.MongoDatabaseCollectionName, update).step_counter.ToString();
        }
    }
}
