/*
 * Opens the application MongoDB database named by the MongoDatabaseNameApp setting and exposes its
 * NodesInfo collection typed as ApplicationServer. Separately, it lists the collection names of
 * the Log database.
 */
using BackEndTemplate.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;

namespace BackEndTemplate.App_Start
{
    public class ApplicationServerDb
    {
        /// <summary>
        /// Public and settable, so a caller that replaces it also changes which database
        /// NodesInfoCollection reads from.
        /// </summary>
        public IMongoDatabase Database;

        private string MongoUsername = ConfigurationManager.AppSettings["MongoUsername"];
        private string MongoPassword = ConfigurationManager.AppSettings["MongoPassword"];
        private string MongoPort = ConfigurationManager.AppSettings["MongoPort"];
        private string MongoHost = ConfigurationManager.AppSettings["MongoHost"];

        public string MongoConnectionString = ConfigurationManager.AppSettings["mongoConnectionString"];
        private string MongoDatabaseName = ConfigurationManager.AppSettings["MongoDatabaseNameApp"];

        public ApplicationServerDb()
        {
            var client = new MongoClient(MongoConnectionString);
            Database = client.GetDatabase(MongoDatabaseName);
        }

        public IMongoCollection<ApplicationServer> NodesInfoCollection
        {
            get
            {
                return Database.GetCollection<ApplicationServer>("NodesInfo");
            }
        }

        /// <summary>
        /// Builds a new client from the same connection string on each call. It then synchronously
        /// asks the server for the names of every collection in the Log database; no collection
        /// contents are read.
        /// </summary>
        public List<string> ApplicationLogCollection()
        {
            var client = new MongoClient(MongoConnectionString);
            var database = client.GetDatabase("Log");

            return database.ListCollectionNames().ToList();
        }
    }
}
