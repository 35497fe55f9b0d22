/*
 * Tests MonitorSystemService over monitoring data: replica set snapshots and the lag of each node,
 * server resource states, archiving runs, chatbot projects, backups, application nodes with their
 * failure logs, load balancer stats and configuration, and reports. Tests that read a shared
 * collection clear it first with DeleteMany so that counts are exact. The others write under a key
 * made unique by a Guid or by the current ticks. SeedApplicationNodes serves both the node test
 * and the report test, and it drops and refills the Log database each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BackEndTemplate.App_Start;
using BackEndTemplate.ApplicationServices;
using BackEndTemplate.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace BackEndTemplate.Tests
{
    public class MonitorSystemServiceTests
    {
        readonly MonitorSystemService service = new MonitorSystemService();
        readonly MonitorSystemDB db = new MonitorSystemDB();
        readonly DateTime now = DateTime.UtcNow;

        static Members Member(string name, string state, int lag, DateTime optime)
        {
            return new Members { name = name, stateStr = state, lag = lag, optimeDate = optime };
        }

        [Fact]
        public async Task ReplicaSetIsPagedAndGivesEachNodesLatencyOfTheDay()
        {
            db.ReplicaSetCollection.DeleteMany(FilterDefinition<NodesStatus>.Empty);
            // Three snapshots, one second apart. n1 is primary with lag 0, n2's lag equals i, and
            // n3 has lag 5 with the same optime in every snapshot.
            for (var i = 0; i < 3; i++)
                db.ReplicaSetCollection.InsertOne(new NodesStatus
                {
                    date = now.AddSeconds(i),
                    members = new List<Members> { Member("n1", "PRIMARY", 0, now.AddSeconds(i)), Member("n2", "SECONDARY", i, now.AddSeconds(i)), Member("n3", "SECONDARY", 5, now) }
                });

            // Three snapshots on pages of two give two pages. Page 1 lists the newest first, so
            // n2's lags read 2, then 1.
            var page = service.GetReplicaSet(1, 2);
            Assert.Equal(2, page.totalPage);
            Assert.Equal(new[] { 2, 1 }, ((List<NodesStatus>)page.dataSource).Select(s => s.members[1].lag));
            // Page 3 lies past the end and is empty.
            Assert.Empty((List<dynamic>)service.GetReplicaSet(3, 2).dataSource);

            var one = await service.GetNodeOneLatency(now);
            Assert.Equal("n1", one.nodeName);
            // For the primary, each of the three snapshots is counted as -1.
            Assert.Equal(new[] { -1, -1, -1 }, one.nodesStatusCounter.Select(c => c.count));
            // n2's counts come oldest first: 0, 1, 2.
            Assert.Equal(new[] { 0, 1, 2 }, (await service.GetNodeTwoLatency(now)).nodesStatusCounter.Select(c => c.count));
            // n3 has the same optimeDate in every snapshot and gives a single entry.
            Assert.Equal(5, (await service.GetNodeThreeLatency(now)).nodesStatusCounter.Single().count);
            // No snapshot exists three days back, so the answer is null.
            Assert.Null(await service.GetNodeOneLatency(now.AddDays(-3)));
            // The status info is the newest snapshot, in which n2 lags 2.
            Assert.Equal(2, (await service.GetNodesStatusInfo()).members[1].lag);
        }

        static ServerStatsInfo Server(string ip, string memory, params string[] disks)
        {
            return new ServerStatsInfo
            {
                nodeIP = ip,
                memory = new ResourceStatus { status = memory },
                disk = new DiskStatus { status = "Normal", disklist = disks.Select(d => new ResourceStatus { status = d }).ToList() }
            };
        }

        [Fact]
        public async Task ServerStatsAreSortedIntoAlarmsAndErrors()
        {
            db.ServerStatsInfoCollection.DeleteMany(FilterDefinition<ServerStatsInfo>.Empty);
            // Server a has memory in Alarm. Server b has one disk in Error. Server c is Normal
            // everywhere and appears in neither list.
            db.ServerStatsInfoCollection.InsertMany(new[] { Server("a", "Alarm", "Normal"), Server("b", "Normal", "Normal", "Error"), Server("c", "Normal", "Normal") });

            Assert.Equal(3, (await service.GetServerStatsInfo()).Count);
            Assert.Equal("a", (await service.GetServerStatsAlarm()).Single().nodeIP);
            Assert.Equal("b", (await service.GetServerStatsError()).Single().nodeIP);
        }

        [Fact]
        public async Task ArchivingRunsAreListedAnalysedAndTheirProjectsNamed()
        {
            var key = Guid.NewGuid().ToString("N");
            new MonitorSystemDB(key).ArchivingCollection.InsertMany(new[]
            {
                new Archiving { type = "archiving", createdTime = now.AddHours(-2), matchedCount = 10, processedCount = 9 },
                new Archiving { type = "archiving", createdTime = now.AddHours(-1), matchedCount = 5, processedCount = 5 },
                new Archiving { type = "deleting", createdTime = now, matchedCount = 3, processedCount = 3 }
            });

            // Runs of every type come back newest first.
            Assert.Equal(new[] { "deleting", "archiving", "archiving" }, (await service.GetArchiving(key)).Select(a => a.type));
            // Only the archiving runs come back, oldest first, so matched counts read 10, then 5.
            Assert.Equal(new long[] { 10, 5 }, (await service.GetArchivingAnalysis(key)).Select(a => a.matchedCount));
            Assert.Equal(3, (await service.GetDeletingArchivingAnalysis(key)).Single().processedCount);

            // A chatbot whose _id equals the archiving key is what lists the project, with its
            // name.
            new ChatbotDB().ChatbotCollection.InsertOne(new ChatBotProject { _id = key, name = "Bot" });
            Assert.Contains(TestSupport.Json(await service.GetArchivingProjects())["dataSource"], p => (string)p["_id"] == key);
        }

        [Fact]
        public async Task GetProjectsLeavesOutDeletedChatbots()
        {
            var chatbots = new ChatbotDB().ChatbotCollection;
            // The ticks keep both ids unique between runs, and the chatbot marked deleted must not
            // be listed.
            chatbots.InsertMany(new[] { new ChatBotProject { _id = "live" + now.Ticks, name = "Live" }, new ChatBotProject { _id = "gone" + now.Ticks, name = "Gone", deleted = true } });

            var names = TestSupport.Json(await service.GetProjects())["dataSource"].Select(p => (string)p["_id"]).ToList();
            Assert.Contains("live" + now.Ticks, names);
            Assert.DoesNotContain("gone" + now.Ticks, names);
        }

        [Fact]
        public async Task BackupFilesOfTodayAndTheBackupCollectionAreFound()
        {
            db.BackupCollection.DeleteMany(FilterDefinition<Backup>.Empty);
            // Only the backup made today is returned. The one from two days ago is left out.
            db.BackupCollection.InsertMany(new[] { new Backup { name = "today", createdTime = DateTime.Now }, new Backup { name = "old", createdTime = DateTime.Now.AddDays(-2) } });

            Assert.Equal("today", (await service.GetBackupFile()).Single().name);
            // dataSource is a boolean, true here once the backup collection holds entries.
            Assert.True((bool)TestSupport.Json(await service.GetBackupCollection())["dataSource"]);
        }

        void SeedApplicationNodes()
        {
            var app = new ApplicationServerDb();
            app.NodesInfoCollection.DeleteMany(FilterDefinition<ApplicationServer>.Empty);
            // There are three node entries, two of them for nodeId 1 at different times.
            app.NodesInfoCollection.InsertOne(new ApplicationServer
            {
                nodesCount = 2,
                systemCapacity = 100,
                nodes = new List<Nodes> { new Nodes { nodeId = "2", updateTime = now }, new Nodes { nodeId = "1", updateTime = now.AddMinutes(-1) }, new Nodes { nodeId = "1", updateTime = now } }
            });
            var client = new MongoClient(app.MongoConnectionString);
            client.DropDatabase("Log");
            // The first name is a failure log of node 1 for today, the second is an older log with
            // its date written another way, and the third does not follow the pattern.
            foreach (var name in new[] { "Failure-Node1-" + DateTime.Now.ToString("yyyy-MM-dd"), "Failure-Node1-05-01-2020", "not a log" })
                client.GetDatabase("Log").GetCollection<BsonDocument>(name).InsertOne(new BsonDocument("x", 1));
        }

        [Fact]
        public async Task NodeInfoTrimsTheNodesAndCountsTheirRecentFailureLogs()
        {
            SeedApplicationNodes();

            var info = await service.GetNodeInfo();
            Assert.Equal(100, info.systemCapacity);
            // Only the two entries with nodeId 1 come back, the newest first.
            Assert.Equal(new[] { "1", "1" }, info.nodes.Select(n => n.nodeId));
            Assert.Equal(now.ToString("s"), info.nodes[0].updateTime.ToString("s"));
            // Only today's failure collection counts toward the node's failurecount.
            Assert.Equal(1, info.nodes[0].failurecount);

            var logs = TestSupport.Json(await service.ParseApplicationLogAll())["dataSource"];
            // Both failure collections are parsed by the date in their names, giving 2020 and the
            // current year, with one entry each. The third collection is ignored.
            Assert.Equal(new[] { 2020, DateTime.Now.Year }, logs.Select(l => ((DateTime)l["date"]).Year));
            Assert.All(logs, l => Assert.Equal(1, (int)l["count"]));
        }

        [Fact]
        public async Task LoadBalancerBackendsAreReadPerNodeAndSortedByTheirDownServers()
        {
            // The older snapshot is empty. The calls below read the newer one.
            new LoadBalancerDB("7").RuntimeStatsCollection.InsertMany(new[]
            {
                new RuntimeStats { createdAt = now.AddHours(-1), backends = new List<Backends>(), servers = new List<Servers>() },
                new RuntimeStats
                {
                    createdAt = now,
                    backends = new List<Backends>
                    {
                        new Backends { iid = 1, name = "web", status = "UP", stickTable = new List<string> { "k1 a", "k2 b", "k3 a" } },
                        new Backends { iid = 2, name = "api", status = "DOWN" },
                        new Backends { iid = 3, name = "db", status = "UP" }
                    },
                    servers = new List<Servers> { new Servers { name = "w1", backend = "web", status = "UP" }, new Servers { name = "w2", backend = "web", status = "DOWN" }, new Servers { name = "a1", backend = "api", status = "DOWN" } }
                }
            });

            Assert.Contains("7", await service.GetDataBaseName());
            Assert.Equal(3, (await service.GetRuntimeStats("7")).backends.Count);
            // Servers are grouped under their backend by name, so web holds w1 and w2.
            Assert.Equal(new[] { "w1", "w2" }, (await service.GetBackends("7"))[0].servers.Select(s => s.name));
            Assert.Equal("a1", (await service.GetBackendInfo("7", "api")).servers.Single().name);
            // The filter a matches k1 a and k3 a, so totalitem is 2. Page 1 with size 1 shows k1
            // a.
            var stick = TestSupport.Json((object)await service.GetStickTable("7", "web", "a", 1, 1));
            Assert.Equal(2, (int)stick["totalitem"]);
            Assert.Equal("k1 a", (string)stick["stick"].Single());

            // Across the stored load balancers, three backends come back. api, which is DOWN, is
            // the error case, and web, which is UP with one DOWN server, is the alarm case.
            Assert.Equal(3, (await service.GetBackendsDown()).SelectMany(n => n.backends).Count());
            Assert.Equal("api", (await service.GetBackendsDownError()).SelectMany(n => n.backends).Single().name);
            Assert.Equal("web", (await service.GetBackendsDownAlarm()).SelectMany(n => n.backends).Single().name);
        }

        [Fact]
        public async Task LoadBalancerConfigurationIsUpdatedAndItsLogsPaged()
        {
            var lb = new LoadBalancerDB("8", "web");
            var configuration = new ConfigurationState { getRequests = true, globalLogsPeriod = 5, globalLogsTime = now };
            lb.ConfigurationCollection.InsertOne(configuration);
            // The object is changed after it was inserted, so the update writes the new values.
            configuration.getRequests = false;
            configuration.runtimeStatsPeriod = 30;
            await service.UpdateConfiguration("8", configuration);

            var stored = await service.GetConfiguration("8");
            Assert.False(stored.getRequests);
            // After the update, globalLogsPeriod reads 0, not the 5 that was inserted.
            Assert.Equal(0, stored.globalLogsPeriod);
            Assert.Equal(30, stored.runtimeStatsPeriod);

            lb.LogsCollection.InsertOne(new LogsFile { _id = "2026-12-14", logs = new List<string> { "l1" } });
            Assert.Equal("l1", (await service.GetLogs("8", "web", "2026-12-14")).logs.Single());
            lb.GlobleLogsCollection.InsertOne(new LogsFile { _id = "d1", logs = new List<string> { "g1", "g2", "g3" } });
            // Page 2 of size 2 over three lines holds only the third line, and totalitem still
            // counts all three.
            var page = TestSupport.Json((object)await service.GetGlobleLogs("8", "d1", 2, 2));
            Assert.Equal(3, (int)page["totalitem"]);
            Assert.Equal("g3", (string)page["logs"].Single()["logs"]);
        }

        [Fact]
        public async Task ReportsAreBuiltAddedPagedAndExpireAfterThirtyDays()
        {
            db.ReportCollection.DeleteMany(FilterDefinition<Report>.Empty);
            SeedApplicationNodes();

            var report = await service.GetReport();
            // The report holds the two node entries that GetNodeInfo gives for the seeded nodes.
            Assert.Equal(2, report.applicationNode.nodes.Count);
            await service.AddReport(report);
            // This report is 31 days old. After CreateIndexs, GetReports shows only the fresh
            // report, in a single page.
            db.ReportCollection.InsertOne(new Report { createdAt = now.AddDays(-31) });
            db.CreateIndexs();

            var page = service.GetReports(1, 10);
            Assert.Equal(1, page.totalPage);
            Assert.Equal(2, ((List<Report>)page.dataSource).Single().applicationNode.nodes.Count);
        }
    }
}
