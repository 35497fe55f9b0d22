/*
 * Opens a per-key database whose name is the base name from the MongoDatabaseNameLB setting with
 * the key appended, and exposes runtime statistics, configuration and log collections in it, plus
 * a listing of every database name on the server. Which constructor is used decides what works
 * afterwards: both key constructors set Database, and only the two-argument one also sets the
 * collection name LogsCollection needs.
 */
using BackEndTemplate.Models;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;

namespace BackEndTemplate.App_Start
{
    public class LoadBalancerDB
    {
        public MongoDB.Driver.IMongoDatabase Database;
        string PostfixDatabaseName { get; set; }
        string CollectionName { get; set; }

        /* Mongo db status connections */
        string MongoUsername = ConfigurationManager.AppSettings["MongoUsername"];
        string MongoPassword = ConfigurationManager.AppSettings["MongoPassword"];
        string MongoPort = ConfigurationManager.AppSettings["MongoPort"];
        string MongoHost = ConfigurationManager.AppSettings["MongoHost"];

        public string MongoConnectionString = ConfigurationManager.AppSettings["mongoConnectionString"];
        private string MongoDatabaseName = ConfigurationManager.AppSettings["MongoDatabaseNameLB"];

        /// <summary>
        /// The key is appended with no separator: a base name "lb" and key "7" open database "lb7".
        /// </summary>
        public LoadBalancerDB(string key)
        {
            PostfixDatabaseName = key;
            MongoClient client = new MongoClient(MongoConnectionString);
            Database = client.GetDatabase(MongoDatabaseName + PostfixDatabaseName);
        }
        /// <summary>
        /// Leaves Database unset, so after this constructor only GetDataBasesName, which opens its
        /// own client, can reach the server.
        /// </summary>
        public LoadBalancerDB()
        {
            MongoClient client = new MongoClient(MongoConnectionString);
        }
        public LoadBalancerDB(string key,string name)
        {
            PostfixDatabaseName = key;
            CollectionName = name;
            MongoClient client = new MongoClient(MongoConnectionString);
            Database = client.GetDatabase(MongoDatabaseName + PostfixDatabaseName);
        }



        public IMongoCollection<RuntimeStats> RuntimeStatsCollection
        {
            get { return Database.GetCollection<RuntimeStats>("runtimeStats"); }
        }

        public IMongoCollection<ConfigurationState> ConfigurationCollection
        {
            get { return Database.GetCollection<ConfigurationState>("configuration"); }
        }



        /// <summary>
        /// The collection name is set only by the two-argument constructor; with the other
        /// constructors it stays null.
        /// </summary>
        public IMongoCollection<LogsFile> LogsCollection
        {
            get { return Database.GetCollection<LogsFile>(CollectionName); }
        }

        public IMongoCollection<LogsFile> GlobleLogsCollection
        {
            get { return Database.GetCollection<LogsFile>("global"); }
        }



        /// <summary>
        /// Lists the names of all databases on the server the connection string points to, so
        /// callers can see which keyed databases exist.
        /// </summary>
        public List<string> GetDataBasesName()
        {
            MongoClient client = new MongoClient(MongoConnectionString);
            return client.ListDatabaseNames().ToList();
        }

    }





}
