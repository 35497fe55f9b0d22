/*
 * Stores log entries in MongoDB through LoggerDBContext and reads them back as filtered pages,
 * distinct filter values, status counts from a given day onward, and per-API success and failure
 * tallies. Each method creates its own LoggerDBContext, naming a collection when the caller
 * supplies one, so no state is shared between calls. Day strings from callers go through
 * ParseDateDDMMYYYY and become bounds on logInfo.createdAt, the same field that the insert methods
 * stamp with local time. GetMwParamters returns a masked JSON copy of middleware parameters.
 */
using BackEndTemplate.App_Start;
using BackEndTemplate.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace BackEndTemplate.Logger
{
    public class LoggerService
    {

        /// <summary>
        /// Works on the caller's object: it clears _id, stamps createdAt with local time, inserts
        /// the object into the default collection and returns that same instance. The steps match
        /// Log.
        /// </summary>
        public LoggerModel ControllerLog(LoggerModel logger)
        {
            LoggerDBContext db = new LoggerDBContext();
            // Clearing the id means a model that already carries one is not inserted with that
            // value.
            logger._id = null;
            logger.logInfo.createdAt = DateTime.Now;
            db.LoggerCollection.InsertOne(logger);
            return logger;
        }
        /// <summary>
        /// Returns the JSON text of a masked copy. The caller's JObject keeps its real values.
        /// </summary>
        public string GetMwParamters(JObject MwParamter)
        {
            // The JObject copy constructor clones the tokens, so the edits below never reach the
            // argument.
            MwParamter = new JObject(MwParamter);
            if (MwParamter["sys_userId"] != null)
            {
                string sys_userId = MwParamter["sys_userId"].ToString();
                int lenth = sys_userId.Length;
                // Only ids longer than four characters are cut. "abcdef123" becomes "abcd****",
                // while "abcd" is left as it is.
                if (lenth > 4)
                {
                    sys_userId = sys_userId.Remove(4);
                    sys_userId = sys_userId + "****";
                    MwParamter["sys_userId"] = sys_userId;
                }
            }
            // The password is replaced by a fixed eight-star string whenever the key is present,
            // so its length is not revealed.
            if (MwParamter["sys_userPassword"] != null)
            {
                MwParamter["sys_userPassword"] = "********";
            }
            return MwParamter.ToString();
        }
        public LoggerModel Log(LoggerModel logger)
        {
            LoggerDBContext db = new LoggerDBContext();
            logger._id = null;
            logger.logInfo.createdAt = DateTime.Now;
            db.LoggerCollection.InsertOne(logger);
            return logger;
        }
        /// <summary>
        /// Projects middleWareName from every document in the counters collection. Duplicates and
        /// missing names stay in the list.
        /// </summary>
        public async Task<List<string>> GetMiddlewareName()
        {
            LoggerDBContext _db = new LoggerDBContext();
            return await _db.CountersCollection.Find(@"{}")
                .Project(a => a.middleWareName)
                .ToListAsync();
        }

        /// <summary>
        /// Tries "dd/MM/yyyy" first and falls back to "dd-MM-yyyy" on a FormatException, giving
        /// midnight at the start of that day. A string that matches neither format throws a
        /// FormatException from the second attempt.
        /// </summary>
        private DateTime ParseDateDDMMYYYY(string date)
        {
            DateTime parsedDate;

            CultureInfo culture = CultureInfo.InvariantCulture;
            try
            {
                parsedDate = DateTime.ParseExact(date, "dd/MM/yyyy", culture);
            }
            catch (FormatException)
            {
                parsedDate = DateTime.ParseExact(date, "dd-MM-yyyy", culture);

            }
            catch (ArgumentNullException)
            {
                // A null date falls back to the start of today, which callers then use as a lower
                // bound.
                return DateTime.Today;
            }
            return parsedDate;
        }
        /// <summary>
        /// Runs five Distinct queries over the whole named collection with an empty filter. They
        /// return the API names, channels and status values that Get can filter on.
        /// </summary>
        internal object GetSettings(string collectionName)
        {
            LoggerDBContext db = new LoggerDBContext(collectionName);
            var distinctTags = db.LoggerCollection.Distinct(x => x.bkApi.apiName, new BsonDocument()).ToList();
            var middlewareTags = db.LoggerCollection.Distinct(x => x.mwApi.apiName, new BsonDocument()).ToList();
            var referenceTags = db.LoggerCollection.Distinct(x => x.logInfo.channel, new BsonDocument()).ToList();
            var bkresponseTags = db.LoggerCollection.Distinct(x => x.bkApi.responseStatus, new BsonDocument()).ToList();
            var mwresponseTags = db.LoggerCollection.Distinct(x => x.mwApi.response.statusCode, new BsonDocument()).ToList();
            return new
            {
                bkApiNames = distinctTags,
                middlewareApiNames = middlewareTags,
                channelNames = referenceTags,
                bkLoggerResponses = bkresponseTags,
                mwLoggerResponses = mwresponseTags
            };
        }
        /// <summary>
        /// Builds one filter by ANDing a condition for each request field that is not null or
        /// empty. An empty request matches every document in the collection.
        /// </summary>
        public object Get(LoggerRequest loggerReq)
        {
            LoggerDBContext _db = new LoggerDBContext(loggerReq.collectionName);
            var filterBuilder = Builders<LoggerModel>.Filter;
            var filter = filterBuilder.Empty;
            if (!String.IsNullOrEmpty(loggerReq.channel)) filter &= filterBuilder.Eq(r => r.logInfo.channel, loggerReq.channel);
            if (!String.IsNullOrEmpty(loggerReq.channelUserId)) filter &= filterBuilder.Eq(r => r.logInfo.sysUserId, loggerReq.channelUserId);
            if (!String.IsNullOrEmpty(loggerReq.mwFunctionName)) filter &= filterBuilder.Eq(r => r.mwApi.apiName, loggerReq.mwFunctionName);
            if (!String.IsNullOrEmpty(loggerReq.bkAPIName)) filter &= filterBuilder.Eq(r => r.bkApi.apiName, loggerReq.bkAPIName);
            if (!String.IsNullOrEmpty(loggerReq.responseStatus))
            {
                filter &= filterBuilder.Eq(r => r.bkApi.responseStatus, loggerReq.responseStatus);
            }
            if (!String.IsNullOrEmpty(loggerReq.mwResponseStatus))
            {
                // "All Failure" is a fixed keyword. It requires a middleware response to exist and
                // its status to be anything other than Success.
                if (loggerReq.mwResponseStatus == "All Failure")
                {
                    filter &= filterBuilder.Ne(r => r.mwApi.response, null);
                    filter &= filterBuilder.Ne(r => r.mwApi.response.statusCode, Status.Success);
                }
                else
                {
                    // Any other value must be the exact name of a Status member. Enum.Parse is
                    // case-sensitive and throws an ArgumentException for an unknown name.
                    Status mwStatus = (Status)Enum.Parse(typeof(Status), loggerReq.mwResponseStatus);

                    filter &= filterBuilder.Eq(r => r.mwApi.response.statusCode, mwStatus);
                }
            }
            if (!String.IsNullOrEmpty(loggerReq.startDate))
            {

                // The start bound is inclusive and begins at midnight of the start day.
                filter &= filterBuilder.Gte<DateTime>(r => r.logInfo.createdAt, ParseDateDDMMYYYY(loggerReq.startDate));
            }
            if (!String.IsNullOrEmpty(loggerReq.endDate))
            {
                // The end bound is midnight at the start of the day after the end date, so the
                // whole end day is included.
                filter &= filterBuilder.Lt<DateTime>(r => r.logInfo.createdAt, ParseDateDDMMYYYY(loggerReq.endDate).AddDays(1));
            }
            if (!String.IsNullOrEmpty(loggerReq.requestId))
            {
                filter &= filterBuilder.Eq(r => r.logInfo.stepId, loggerReq.requestId);
            }
            if (!String.IsNullOrEmpty(loggerReq.mwParamterSearch))
            {
                // A $text filter needs a text index, so one on mwApi.paramters is requested before
                // every such search. MongoDB accepts a repeated identical index request without
                // creating a second index.
                IndexKeysDefinition<LoggerModel> keys = Builders<LoggerModel>.IndexKeys.Text(r => r.mwApi.paramters);
                CreateIndexModel<LoggerModel> model = new CreateIndexModel<LoggerModel>(keys);
                _db.LoggerCollection.Indexes.CreateOne(model);
                filter &= filterBuilder.Text(loggerReq.mwParamterSearch);
            }
            // The count is held as a double so the division below is not truncated. With 45
            // matches and pageSize 20, 2.25 rounds up to 3 pages.
            double totalDocuments = _db.LoggerCollection.CountDocuments(filter);
            int TotalPages = (int)Math.Ceiling(totalDocuments / loggerReq.pageSize);
            // Every matching document is loaded and then sorted newest first in memory before
            // paging. pageNumber is 1-based, so page 2 of size 20 skips 20 and takes the next 20.
            var Logs = _db.LoggerCollection.Find(filter).ToList();
            Logs = Logs.OrderByDescending(a => a.logInfo.createdAt).Skip((loggerReq.pageNumber - 1) * loggerReq.pageSize).Take(loggerReq.pageSize).ToList();

            var result = new
            {
                status = "success",
                data = Logs,
                totalPages = TotalPages,
                totalDocumentsCount = totalDocuments,
                loggerReq.pageNumber,
                loggerReq.pageSize
            };
            return result;
        }

        public object LogStatistics(string collectionName, string date)
        {
            LoggerDBContext _db = new LoggerDBContext(collectionName);
            // Every count in this method uses createdAt at or after midnight of the given day,
            // with no upper bound.
            DateTime parsedDate = ParseDateDDMMYYYY(date);
            var filterBuilder = Builders<LoggerModel>.Filter;
            var filter = filterBuilder.Empty;
            filter &= filterBuilder.Gte<DateTime>(r => r.logInfo.createdAt, parsedDate);
            long totalDocuments = _db.LoggerCollection.CountDocuments(filter);
            // From here the filter also requires a backend status and a middleware status of
            // Success, so the success figure counts the successful responses.
            filter &= filterBuilder.Ne(r => r.bkApi.responseStatus, null);
            filter &= filterBuilder.Eq(r => r.mwApi.response.statusCode, Status.Success);

            var totalDocumentsSuccess = _db.LoggerCollection.CountDocuments(filter);

            // The filter is rebuilt from empty because &= would otherwise keep the Success
            // condition and no document would match.
            filter = filterBuilder.Empty;
            filter &= filterBuilder.Gte<DateTime>(r => r.logInfo.createdAt, parsedDate);
            filter &= filterBuilder.Ne(r => r.bkApi.responseStatus, null);
            filter &= filterBuilder.Eq(r => r.mwApi.response.statusCode, Status.InvaildInput);

            var totalDocumentsInvalid = _db.LoggerCollection.CountDocuments(filter);

            filter = filterBuilder.Empty;
            filter &= filterBuilder.Gte<DateTime>(r => r.logInfo.createdAt, parsedDate);
            filter &= filterBuilder.Ne(r => r.bkApi.responseStatus, null);
            filter &= filterBuilder.Eq(r => r.mwApi.response.statusCode, Status.Failed);

            var totalDocumentsFailed = _db.LoggerCollection.CountDocuments(filter);

            filter = filterBuilder.Empty;
            filter &= filterBuilder.Gte<DateTime>(r => r.logInfo.createdAt, parsedDate);
            filter &= filterBuilder.Ne(r => r.bkApi.responseStatus, null);
            filter &= filterBuilder.Eq(r => r.mwApi.response.statusCode, Status.Error);

            var totalDocumentsError = _db.LoggerCollection.CountDocuments(filter);
            // The Failed count is returned as failedRequests and the Error count as failed.
            var result = new
            {
                totalRequests = totalDocuments,
                successRequest = totalDocumentsSuccess,
                invalidRequests = totalDocumentsInvalid,
                failedRequests = totalDocumentsFailed,
                failed = totalDocumentsError
            };
            return result;
        }
        /// <summary>
        /// Loads every log from the given day onward that has both a backend status and a
        /// middleware response. It then tallies successes and non-successes per middleware API name
        /// in memory.
        /// </summary>
        public async Task<List<LogAnalytical>> LogsAnalytical(string collectionName, String date)
        {
            LoggerDBContext _db = new LoggerDBContext(collectionName);
            DateTime newDate = ParseDateDDMMYYYY(date);
            var filterBuilder = Builders<LoggerModel>.Filter;
            var filter = filterBuilder.Empty;
            filter &= filterBuilder.Gte<DateTime>(r => r.logInfo.createdAt, newDate);
            filter &= filterBuilder.Ne(r => r.bkApi.responseStatus, null);
            filter &= filterBuilder.Ne(r => r.mwApi.response, null);
            List<LogAnalytical> analytices = new List<LogAnalytical>();
            var Logs = await _db.LoggerCollection.Find(filter).ToListAsync();

            // The distinct names use the same filter as the loaded logs, so each name has at least
            // one log. This keeps the total passed to GetApiStatus above zero.
            var ApiName = await _db.LoggerCollection.Distinct(a => a.mwApi.apiName, filter).ToListAsync();
            int SuccessCount = 0, FailureCount = 0;
            string status = "";
            foreach (var item in ApiName)
            {
                SuccessCount = Logs.Where(A => A.mwApi.apiName == item && A.mwApi.response.statusCode == Status.Success).Count();
                FailureCount = Logs.Where(A => A.mwApi.apiName == item && A.mwApi.response.statusCode != Status.Success).Count();
                // The failure rate divides by that API's own request count: with 5 failures out of
                // 20 requests to it, the rate is 25%.
                status = GetApiStatus(SuccessCount + FailureCount, FailureCount);
                analytices.Add(new LogAnalytical
                {
                    apiName = item,
                    totalsuccess = SuccessCount,
                    totalFailure = FailureCount,
                    status = status
                });
            }
            return analytices;
        }

        /// <summary>
        /// Marks an API "Critical" only when failures exceed 10% of its requests. 2 of 20 is
        /// exactly 10% and stays "Normal", while 3 of 20 is 15% and becomes "Critical".
        /// </summary>
        private static string GetApiStatus(int TotalRequest, int FailureCount)
        {
            string status = "Normal";
            // Converting to double avoids integer division. With a zero total the result is NaN or
            // Infinity, giving "Normal" for 0/0 and "Critical" otherwise.
            double FailureRate = (Convert.ToDouble(FailureCount) / Convert.ToDouble(TotalRequest) * 100);

            if (FailureRate > 10)
            {
                status = "Critical";
            }
            return status;
        }

        public String getStepId()
        {
            LoggerDBContext db = new LoggerDBContext();
            // The step id comes from LoggerDBContext.GetLoggerStepId on the default context.
            String stepId = db.GetLoggerStepId();
            return stepId;
        }
        public ChannelIdentity getChannelIdentity(JObject json)
        {
            // A missing key makes the indexer return null, so ToString throws a
            // NullReferenceException. The user id is copied unmasked.
            string channelUserId = json["sys_userId"].ToString();
            String chatBotId = json["chatBotId"].ToString();
            String channel = json["channel"].ToString();

            ChannelIdentity channelIdentity = new ChannelIdentity();
            channelIdentity.chatBotId = chatBotId;
            channelIdentity.channel = channel;
            channelIdentity.channelUserId = channelUserId;
            return channelIdentity;
        }
    }
}
