/*
 * Connects to a chatbot database and exposes its project collection, and declares the BSON-mapped
 * shapes of chatbot projects and their channel integrations. The constructor picks the database
 * and falls back to the default name field when given null or empty. ChatbotCollection reads
 * ChatbotCollectionName on every access, so changing that public field redirects later reads. The
 * data classes all carry BsonIgnoreExtraElements, so stored documents with fields not declared
 * here still deserialize instead of throwing.
 */
using System.Configuration;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BackEndTemplate.App_Start
{
    public class ChatbotDB
    {
        public MongoDB.Driver.IMongoDatabase Database;

        public string MongoConnectionString = ConfigurationManager.AppSettings["mongoConnectionString"];
        public string MongoDatabaseName = "mivatec";

        public string ChatbotCollectionName = "ChatBot";


        /// <summary>
        /// The parameter default and the MongoDatabaseName field hold the same name, so omitting
        /// the argument and passing an empty string open the same database.
        /// </summary>
        public ChatbotDB(string databaseName = "mivatec")
        {
            if (string.IsNullOrEmpty(databaseName))
                databaseName = MongoDatabaseName;
            MongoClient client = new MongoClient(MongoConnectionString);
            Database = client.GetDatabase(databaseName);
        }

        public IMongoCollection<ChatBotProject> ChatbotCollection
        {
            get
            {
                return Database.GetCollection<ChatBotProject>(ChatbotCollectionName);
            }
        }
    }


    [BsonIgnoreExtraElements]
    public class Integrations
    {
        public bool web { get; set; }
        public Facebook facebook { get; set; }
        public WhatsApp whatsApp { get; set; }
        public TwitterApp twitterApp { get; set; }
    }
    [BsonIgnoreExtraElements]
    public class Facebook
    {
        public string verifyToken { get; set; }
        public string pageAccessToken { get; set; }
    }
    [BsonIgnoreExtraElements]
    public class WhatsApp
    {
        public int providor { get; set; }
        public string accountId { get; set; }
        public string authToken { get; set; }
        public string phone { get; set; }
        public bool sandbox { get; set; }
    }
    [BsonIgnoreExtraElements]
    public class TwitterApp
    {
        public string consumerKey { get; set; }
        public string consumerKeySecret { get; set; }
        public string accessToken { get; set; }
        public string accessTokenSecret { get; set; }
        public bool enabled { get; set; }
    }
    [BsonIgnoreExtraElements]
    public class LiveChatSys
    {
        public string type { get; set; }
        public string url { get; set; }
    }
    [BsonIgnoreExtraElements]
    public class ChatBotProject
    {
        public string _id { get; set; }
        public string name { get; set; }

        public bool deleted { get; set; }
    }

}
