/*
 * Opens one MongoDB database named in app settings and exposes typed collection handles for
 * projects, groups, departments, pending users and installer configuration, plus a named sequence
 * generator. The connection string and database name are read by field initializers, which run
 * before the constructor body, so the constructor can use them directly. Each collection property
 * calls GetCollection on every access instead of caching a handle.
 */
using BackEndTemplate.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Web;
using System.Configuration;
using MongoDB.Bson.Serialization.Attributes;

namespace BackEndTemplate.App_Start
{
    public class BackEndDB
    {
        public MongoDB.Driver.IMongoDatabase Database;
        public string MongoConnectionString = ConfigurationManager.AppSettings["mongoConnectionString"];
        private string MongoDatabaseName = ConfigurationManager.AppSettings["MongoDatabaseName"];
        public BackEndDB()
        {
            // Parsing into a MongoUrl first lets any options written in the connection string
            // carry over into the client settings.
            MongoUrl connectionUrl = new MongoUrl(MongoConnectionString);
            MongoClientSettings settings = MongoClientSettings.FromUrl(connectionUrl);
            MongoClient client = new MongoClient(settings);
            Database = client.GetDatabase(MongoDatabaseName);
        }
        public IMongoCollection<Project> ProjectsCollection
        {
            get { return Database.GetCollection<Project>("Projects"); }
        }
        public IMongoCollection<Group> GroupsCollection
        {
            get { return Database.GetCollection<Group>("Groups"); }
        }
        public IMongoCollection<Department> DepartmentsCollection
        {
            get { return Database.GetCollection<Department>("Departments"); }
        }
        public IMongoCollection<PendingUser> PendingUsersCollection
        {
            get { return Database.GetCollection<PendingUser>("PendingUsers"); }
        }
        public IMongoCollection<InstallerConfigModel> InstallerConfigCollection
        {
            get { return Database.GetCollection<InstallerConfigModel>("InstallerConfigration"); }
        }
        public void CreateIndexs()
        {
        }

        /// <summary>
        /// Returns the next value of the named sequence, kept as one document per name in the
        /// counters collection. A name seen for the first time is seeded with the current Unix time
        /// in seconds, cast to int, and that seed is returned as is. Later calls increment by 1 on
        /// the server and, because ReturnDocument.After is set, return the new value: a stored 500
        /// yields 501.
        /// </summary>
        public int GetIdByCounterName(string name)
        {
            var counter = Database.GetCollection<Counter>("counters").Find(x => x.name == name).FirstOrDefault();
            if (counter == null)
            {
                counter = new Counter() { name = name, counter = (int)new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds() };
                Database.GetCollection<Counter>("counters").InsertOne(counter);
                return counter.counter;
            }
            var update = Builders<Counter>.Update.Inc(p => p.counter, 1);
            var options = new FindOneAndUpdateOptions<Counter> { ReturnDocument = ReturnDocument.After };
            return Database.GetCollection<Counter>("counters").FindOneAndUpdate<Counter>(x => x.name == name, update, options).counter;
        }

        private class Counter
        {
            [BsonRepresentation(BsonType.ObjectId)]
            public string _id { get; set; }
            public string name { get; set; }
            public int counter { get; set; }
        }

        public class SignalrLog
        {
            public string data { get; set; }
            public DateTime createdAt { get; set; }
        }
    }
}
