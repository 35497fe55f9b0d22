/*
 * Entry of the API call log stored in MongoDB. One LoggerModel groups the context of a step with
 * the middleware call and the backend call made for it. LogStatistics and LogAnalytical hold
 * computed counts per API, and PagedData wraps one page of results with the page total.
 */
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Web;


namespace BackEndTemplate.Models
{
    /// <summary>
    /// Unknown stored fields are ignored on read.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class LoggerModel
    {
        /// <summary>
        /// Creates all three parts at once, so callers can set fields such as logInfo.stepId
        /// without a null check. A stored document that lacks a part keeps the empty object made
        /// here.
        /// </summary>
        public LoggerModel()
        {
            logInfo = new LogInfo();
            mwApi = new MWApiInfo();
            bkApi = new BkApiInfo();
        }

        /// <summary>
        /// Kept as a BSON ObjectId and handled as its hex string.
        /// </summary>
        [BsonId]
        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        public string _id { get; set; }
        public LogInfo logInfo { get; set; }
        public MWApiInfo mwApi { get; set; }
        public BkApiInfo bkApi { get; set; }
    }
    [BsonIgnoreExtraElements]
    public class LogInfo
    {
        public DateTime createdAt { get; set; }
        public string stepId { get; set; }
        public string sysUserId { get; set; }
        public string chatBotId { get; set; }
        public string channel { get; set; }
    }
    [BsonIgnoreExtraElements]
    public class MWApiInfo
    {
        public string apiName { get; set; }
        /// <summary>
        /// Parameters are kept as one string and are not parsed by this model.
        /// </summary>
        public string paramters { get; set; }
        public MWResponse response { get; set; }
    }
    [BsonIgnoreExtraElements]
    public class BkApiInfo
    {
        public string apiName { get; set; }
        public string url { get; set; }
        public string postData { get; set; }
        public string headers { get; set; }
        public string responseStatus { get; set; }
        public string responseBody { get; set; }
        public string exception { get; set; }

    }

    /// <summary>
    /// Counts are long, so large totals over many requests do not overflow.
    /// </summary>
    public class LogStatistics
    {
        public string mWName { get; set; }
        public long totalRequest { get; set; }
        public long totalFailure { get; set; }

    }
    public class LogAnalytical
    {

        public string apiName { get; set; }
        public int totalsuccess { get; set; }
        public int totalFailure { get; set; }
        public string status { get; set; }

    }
    public class FactorViewModel
    {

        public string Purpose { get; set; }


    }

    /// <summary>
    /// output is typed object, so any shape can be returned and callers must cast it.
    /// </summary>
    public class MWResponse
    {
        public Status statusCode { get; set; }
        public object output { get; set; }
        public string message { get; set; }


    }
    /// <summary>
    /// totalPage is set by the caller; nothing here computes it from dataSource.
    /// </summary>
    public class PagedData
    {

        public object dataSource { get; set; }
        public int totalPage { get; set; }


    }
}
