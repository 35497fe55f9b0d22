/*
 * Covers LoggerService storing log entries, querying them with filters and pages, and summing them
 * by outcome and by API, together with its masking and channel helpers and
 * MonitorSystemService.GetLogFailure. Seed writes entries into a database with a fresh name, so
 * each test counts only its own entries. Log builds an entry with a middleware API name, an
 * optional response status, parameters and a channel, stamped with the current time so that it
 * falls within today's date filters.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BackEndTemplate.App_Start;
using BackEndTemplate.ApplicationServices;
using BackEndTemplate.Logger;
using BackEndTemplate.Models;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEndTemplate.Tests
{
    public class LoggerServiceTests
    {
        readonly LoggerService service = new LoggerService();
        /// <summary>
        /// This is dd/MM/yyyy, while the start date at 412 and the date at 472 are written
        /// dd-MM-yyyy, so the tests use both forms.
        /// </summary>
        readonly string today = DateTime.Today.ToString("dd/MM/yyyy");

        /// <summary>
        /// A null status leaves the middleware response null, for entries that have no response at
        /// all.
        /// </summary>
        static LoggerModel Log(string api, Status? status, string parameters = "{}", string channel = "web")
        {
            return new LoggerModel
            {
                logInfo = new LogInfo { channel = channel, createdAt = DateTime.Now },
                mwApi = new MWApiInfo { apiName = api, paramters = parameters, response = status == null ? null : new MWResponse { statusCode = status.Value } },
                bkApi = new BkApiInfo { apiName = "bk-" + api, responseStatus = "200" }
            };
        }

        static string Seed(params LoggerModel[] logs)
        {
            var name = "mw" + Guid.NewGuid().ToString("N");
            new LoggerDBContext(name).LoggerCollection.InsertMany(logs);
            return name;
        }

        [Fact]
        public async Task LogAndControllerLogStoreUnderTheProgramsMiddlewareWithRisingStepIds()
        {
            // Step ids are numeric strings that rise by one on each call.
            var step = long.Parse(service.getStepId());
            Assert.Equal(step + 1, long.Parse(service.getStepId()));

            service.Log(Log("logged", Status.Success));
            service.ControllerLog(Log("controller", Status.Failed));
            // Both Log and ControllerLog write to the database named after the program.
            var names = new LoggerDBContext("BackEndTemplate").LoggerCollection.Find(FilterDefinition<LoggerModel>.Empty).ToList().Select(l => l.mwApi.apiName);
            Assert.Contains("logged", names);
            Assert.Contains("controller", names);
            Assert.Contains("BackEndTemplate", await service.GetMiddlewareName());
        }

        [Fact]
        public void GetFiltersPagesAndSearchesTheParameters()
        {
            // Four entries are seeded: pay Success and pay Failed on web, balance Error on sms,
            // and balance with no response.
            var name = Seed(Log("pay", Status.Success, "{\"card\":\"visa\"}"), Log("pay", Status.Failed, "{\"card\":\"amex\"}"), Log("balance", Status.Error, "{}", "sms"), Log("balance", null));
            JToken Get(Action<LoggerRequest> set)
            {
                var request = new LoggerRequest { collectionName = name, pageNumber = 1, pageSize = 10 };
                set(request);
                return TestSupport.Json(service.Get(request));
            }

            Assert.Equal(2, (int)Get(r => r.mwFunctionName = "pay")["totalDocumentsCount"]);
            Assert.Equal(1, (int)Get(r => r.channel = "sms")["totalDocumentsCount"]);
            // All Failure matches both Failed and Error, which gives 2, while Failed matches one
            // entry. The entry without a response counts in neither.
            Assert.Equal(2, (int)Get(r => r.mwResponseStatus = "All Failure")["totalDocumentsCount"]);
            Assert.Equal(1, (int)Get(r => r.mwResponseStatus = "Failed")["totalDocumentsCount"]);
            // A start date of tomorrow excludes all four entries. An end date of today keeps all
            // four.
            Assert.Equal(0, (int)Get(r => r.startDate = DateTime.Today.AddDays(1).ToString("dd-MM-yyyy"))["totalDocumentsCount"]);
            Assert.Equal(4, (int)Get(r => r.endDate = today)["totalDocumentsCount"]);
            // The search finds text inside the stored parameters string, and only the amex entry
            // matches.
            Assert.Contains("amex", (string)Get(r => r.mwParamterSearch = "amex")["data"].Single()["mwApi"]["paramters"]);

            // Four entries on pages of three give two pages, and page 2 holds the one entry left
            // over.
            var page = Get(r => { r.pageSize = 3; r.pageNumber = 2; });
            Assert.Equal(2, (int)page["totalPages"]);
            Assert.Single(page["data"]);
        }

        [Fact]
        public void GetSettingsListsTheDistinctNames()
        {
            // Each list holds every distinct value once: the two API names, the two channels and
            // the two statuses.
            var settings = TestSupport.Json(service.GetSettings(Seed(Log("pay", Status.Success), Log("pay", Status.Failed, "{}", "sms"), Log("balance", Status.Success))));
            Assert.Equal(new[] { "balance", "pay" }, settings["middlewareApiNames"].Select(n => (string)n).OrderBy(n => n));
            Assert.Equal(new[] { "sms", "web" }, settings["channelNames"].Select(n => (string)n).OrderBy(n => n));
            Assert.Equal(new[] { (int)Status.Failed, (int)Status.Success }, settings["mwLoggerResponses"].Select(n => (int)n).OrderBy(n => n));
        }

        [Fact]
        public void LogStatisticsCountsEachOutcomeSinceTheDate()
        {
            // Of the five entries, 2 are successes, and the three others, one each of Failed,
            // InvaildInput and Error, give the three counts of one.
            var name = Seed(Log("a", Status.Success), Log("a", Status.Success), Log("a", Status.Failed), Log("a", Status.InvaildInput), Log("a", Status.Error));

            var statistics = TestSupport.Json(service.LogStatistics(name, today));
            Assert.Equal(5, (int)statistics["totalRequests"]);
            Assert.Equal(2, (int)statistics["successRequest"]);
            Assert.Equal(1, (int)statistics["invalidRequests"]);
            Assert.Equal(1, (int)statistics["failedRequests"]);
            Assert.Equal(1, (int)statistics["failed"]);
        }

        [Fact]
        public async Task LogsAnalyticalRatesEachApiAgainstItsOwnRequests()
        {
            // pay has 8 successes and stays Normal. bal has 1 success, 1 Failed and 1 Error, so
            // totalFailure counts both failing kinds as 2. low fails 1 of 2. Each rate is taken
            // over the API's own requests.
            var logs = Enumerable.Repeat(Status.Success, 8).Select(s => Log("pay", s)).Concat(new[] { Log("bal", Status.Success), Log("bal", Status.Failed), Log("bal", Status.Error), Log("low", Status.Success), Log("low", Status.Failed) });

            var analytics = await service.LogsAnalytical(Seed(logs.ToArray()), today);
            var pay = analytics.Single(a => a.apiName == "pay");
            var bal = analytics.Single(a => a.apiName == "bal");
            Assert.Equal("Normal", pay.status);
            Assert.Equal(8, pay.totalsuccess);
            Assert.Equal("Critical", bal.status);
            Assert.Equal(2, bal.totalFailure);
            Assert.Equal("Critical", analytics.Single(a => a.apiName == "low").status);
        }

        [Fact]
        public void FileLogTakesLinesFromManyThreadsAtOnce()
        {
            // Fifty writes run at once, and the test passes if none of them throws.
            Parallel.For(0, 50, i => LogHelper.Log(LogTarget.File, "line " + i));
        }

        [Fact]
        public async Task GetLogFailureReportsMiddlewaresFailingOverThirtyPercent()
        {
            // failing has 2 failures in 3 requests (about 67 percent), above thirty percent.
            // healthy has 1 in 4 (25 percent), below it.
            var failing = Seed(Log("a", Status.Failed), Log("a", Status.Failed), Log("a", Status.Success));
            var healthy = Seed(Log("a", Status.Failed), Log("a", Status.Success), Log("a", Status.Success), Log("a", Status.Success));
            new LoggerDBContext(failing).GetLoggerStepId();
            new LoggerDBContext(healthy).GetLoggerStepId();

            var failures = await new MonitorSystemService().GetLogFailure(DateTime.Today.ToString("dd-MM-yyyy"));
            Assert.Equal(2, failures.Single(s => s.mWName == failing).totalFailure);
            Assert.DoesNotContain(failures, s => s.mWName == healthy);
        }

        [Fact]
        public void GetMwParamtersMasksTheUserIdAndThePassword()
        {
            // The user id keeps its first four characters and masks the rest. The password comes
            // back as eight asterisks even though it had two characters. Other keys are left
            // unchanged.
            var masked = JObject.Parse(service.GetMwParamters(JObject.Parse("{\"sys_userId\":\"abcdef12\",\"sys_userPassword\":\"pw\",\"amount\":5}")));
            Assert.Equal("abcd****", (string)masked["sys_userId"]);
            Assert.Equal("********", (string)masked["sys_userPassword"]);
            Assert.Equal(5, (int)masked["amount"]);
            // An id of four characters or fewer comes back as it is.
            Assert.Equal("abc", (string)JObject.Parse(service.GetMwParamters(JObject.Parse("{\"sys_userId\":\"abc\"}")))["sys_userId"]);
        }

        [Fact]
        public void GetChannelIdentityReadsItsThreeKeys()
        {
            var identity = service.getChannelIdentity(JObject.Parse("{\"sys_userId\":\"u1\",\"chatBotId\":\"b1\",\"channel\":\"web\"}"));
            Assert.Equal(new[] { "u1", "b1", "web" }, new[] { identity.channelUserId, identity.chatBotId, identity.channel });
            // Without sys_userId the call throws NullReferenceException.
            Assert.Throws<NullReferenceException>(() => service.getChannelIdentity(JObject.Parse("{\"chatBotId\":\"b1\"}")));
        }
    }
}
