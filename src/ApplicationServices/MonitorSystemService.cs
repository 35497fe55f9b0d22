/*
 * Answers monitoring queries and one settings update over several MongoDB data contexts. These
 * cover replica-set snapshots and server stats, archiving and backup records, application-server
 * node info, per-node load-balancer runtime stats with configuration and logs, and per-middleware
 * request logs. The class has no fields, so calls share no state and can come in any order, and
 * each method creates the contexts it needs per call. Most readers sort descending and take one
 * document, then reshape it in memory. GetReport combines several readers, and private helpers
 * parse log collection names, dd-MM-yyyy or yyyy-MM-dd dates and failure rates for it.
 */
using BackEndTemplate.App_Start;
using BackEndTemplate.Models;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using System.Configuration;
using MongoDB.Bson;

namespace BackEndTemplate.ApplicationServices
{
    public class MonitorSystemService
    {
        /// <summary>
        /// Pages replica-set snapshots newest first. totalPage is the ceiling of count over
        /// pageSize: 25 documents with pageSize 10 give 3 pages, and asking for page 4 returns an
        /// empty list with totalPage 3. An empty collection gives totalPage 0, so page 1 and above
        /// return the empty result.
        /// </summary>
        public PagedData GetReplicaSet(int pageNumber, int pageSize)
        {
            var _db = new MonitorSystemDB();
            var documentCount = _db.ReplicaSetCollection.CountDocuments("{}");
            var totalPage = (int)Math.Ceiling((double)documentCount / pageSize);

            if (pageNumber > totalPage)
            {
                return new PagedData() {
                    dataSource= new List<dynamic>(),
                    totalPage= totalPage,
                };
            }

            // Skip is (pageNumber - 1) * pageSize, so page 3 of size 10 skips 20 and returns at
            // most 10. The task is read through Result, which blocks the caller until the query
            // finishes.
            var documents = _db.ReplicaSetCollection.Find("{ }").SortByDescending(a => a.date).Skip((pageNumber - 1) * pageSize).Limit(pageSize).ToListAsync();

            return new PagedData()
            {
                dataSource= documents.Result,
                totalPage= totalPage,
            };
        }

        /// <summary>
        /// Builds a latency series for the replica-set member at index 0 of each snapshot taken on
        /// the given calendar day. Returns null when the collection is empty or when no snapshot
        /// falls on that day; GetNodeTwoLatency and GetNodeThreeLatency do the same for indexes 1
        /// and 2.
        /// </summary>
        public async Task<ResponseAnalytical> GetNodeOneLatency(DateTime date)
        {
            var _db = new MonitorSystemDB();

            ResponseAnalytical response = null;
            // All snapshots are loaded and filtered in memory, and only the date parts are
            // compared, so the time of day in the argument is ignored.
            var AllNode = await _db.ReplicaSetCollection.Find("{ }").ToListAsync();
            if (AllNode.Count <= 0)
            {
                return response;
            }

            var Members = new List<Members>();
            foreach (var item in AllNode)
            {
                if (item.date.Date == date.Date)
                {

                    // A primary reporting lag 0 is given lag -1 so a caller can tell it apart from
                    // a secondary with no lag. The change is made on the loaded object and is not
                    // written back here.
                    if (item.members[0].stateStr == "PRIMARY" && item.members[0].lag == 0)
                    {
                        item.members[0].lag = -1;
                        Members.Add(item.members[0]);
                    }
                    else
                    {
                        Members.Add(item.members[0]);
                    }

                }
            }

            if (Members.Count <= 0)
            {
                return response;
            }

            // The node name comes from the first kept snapshot in load order.
            var name = Members[0].name;
            // Snapshots are grouped by optime, and each group yields the lag of its first member,
            // so several snapshots sharing one optime collapse to one point. For example, three
            // snapshots with the same optime and lags 2, 5 and 0 give one point with count 2.
            var nodesStatusCounter =
                Members.GroupBy(z => new { z.optimeDate }).Select(x => new NodesStatusCounter
                {
                    count = x.Select(a => a.lag).FirstOrDefault(),
                    date = x.Select(z => z.optimeDate).FirstOrDefault()
                }).ToList();

            response = new ResponseAnalytical
            {
                nodeName = name,
                nodesStatusCounter = nodesStatusCounter
            };
            return response;
        }

        /// <summary>
        /// Same steps as GetNodeOneLatency but reads the member at index 1 of each snapshot.
        /// </summary>
        public async Task<ResponseAnalytical> GetNodeTwoLatency(DateTime date)
        {

            var _db = new MonitorSystemDB();

            ResponseAnalytical response = null;
            var AllNode = await _db.ReplicaSetCollection.Find("{ }").ToListAsync();
            if (AllNode.Count <= 0)
            {
                return response;
            }

            var Members = new List<Members>();
            foreach (var item in AllNode)
            {
                if (item.date.Date == date.Date)
                {

                    if (item.members[1].stateStr == "PRIMARY" && item.members[1].lag == 0)
                    {
                        item.members[1].lag = -1;
                        Members.Add(item.members[1]);
                    }
                    else
                    {
                        Members.Add(item.members[1]);
                    }
                }
            }

            if (Members.Count <= 0)
            {
                return response;
            }

            var name = Members[0].name;
            var nodesStatusCounter =
                Members.GroupBy(z => new { z.optimeDate }).Select(x => new NodesStatusCounter
                {
                    count = x.Select(a => a.lag).FirstOrDefault(),
                    date = x.Select(z => z.optimeDate).FirstOrDefault()
                }).ToList();

            response = new ResponseAnalytical
            {
                nodeName = name,
                nodesStatusCounter = nodesStatusCounter
            };
            return response;
        }

        /// <summary>
        /// Same steps as GetNodeOneLatency but reads the member at index 2 of each snapshot.
        /// </summary>
        public async Task<ResponseAnalytical> GetNodeThreeLatency(DateTime date)
        {

            var _db = new MonitorSystemDB();

            ResponseAnalytical response = null;
            var AllNode = await _db.ReplicaSetCollection.Find("{ }").ToListAsync();
            if (AllNode.Count <= 0)
            {
                return response;
            }

            var Members = new List<Members>();
            foreach (var item in AllNode)
            {
                if (item.date.Date == date.Date)
                {
                    if (item.members[2].stateStr == "PRIMARY" && item.members[2].lag == 0)
                    {
                        item.members[2].lag = -1;
                        Members.Add(item.members[2]);
                    }
                    else
                    {
                        Members.Add(item.members[2]);
                    }
                }
            }

            if (Members.Count <= 0)
            {
                return response;
            }

            var name = Members[0].name;
            var nodesStatusCounter =
                Members.GroupBy(z => new { z.optimeDate }).Select(x => new NodesStatusCounter
                {
                    count = x.Select(a => a.lag).FirstOrDefault(),
                    date = x.Select(z => z.optimeDate).FirstOrDefault()
                }).ToList();

            response = new ResponseAnalytical
            {
                nodeName = name,
                nodesStatusCounter = nodesStatusCounter
            };
            return response;
        }

        /// <summary>
        /// Returns the snapshot with the latest date, or null when the collection is empty.
        /// Limit(1) keeps SingleOrDefaultAsync from ever seeing more than one document.
        /// </summary>
        public async Task<NodesStatus> GetNodesStatusInfo()
        {
            var _db = new MonitorSystemDB();

            var NodesStatus = await _db.ReplicaSetCollection.Find("{ }")
                .Sort("{ 'date': -1}")
                .Limit(1).SingleOrDefaultAsync();

            return NodesStatus;
        }

        public async Task<List<ServerStatsInfo>> GetServerStatsInfo()
        {
            var _db = new MonitorSystemDB();

            return await _db.ServerStatsInfoCollection.Find("{ }").ToListAsync();
        }

        /// <summary>
        /// Collects servers whose memory status, overall disk status or any single disk entry is
        /// "Alarm". The else-if chain adds each server at most once even when several of these are
        /// set.
        /// </summary>
        public async Task<List<ServerStatsInfo>> GetServerStatsAlarm()
        {
            var _db = new MonitorSystemDB();

            var ServerStats = await _db.ServerStatsInfoCollection.Find("{ }").ToListAsync();

            var resultError = new List<ServerStatsInfo>();
            foreach (var serverState in ServerStats)
            {
                if (serverState.memory.status == "Alarm")
                {
                    resultError.Add(serverState);
                }
                else if (serverState.disk.status == "Alarm")
                {
                    resultError.Add(serverState);
                }
                else if (serverState.disk.disklist.Exists(a => a.status == "Alarm"))
                {
                    resultError.Add(serverState);
                }

                serverState.GeneralStatus = "Alarm";
            }

            return resultError;
        }

        /// <summary>
        /// Same selection as GetServerStatsAlarm, with the status value "Error".
        /// </summary>
        public async Task<List<ServerStatsInfo>> GetServerStatsError()
        {
            var _db = new MonitorSystemDB();

            var ServerStats = await _db.ServerStatsInfoCollection.Find("{ }").ToListAsync();

            var resultError = new List<ServerStatsInfo>();
            foreach (var serverState in ServerStats)
            {
                if (serverState.memory.status == "Error")
                {
                    resultError.Add(serverState);
                }
                else if (serverState.disk.status == "Error")
                {
                    resultError.Add(serverState);
                }
                else if (serverState.disk.disklist.Exists(a => a.status == "Error"))
                {
                    resultError.Add(serverState);
                }

                serverState.GeneralStatus = "Error";
            }

            return resultError;
        }

        /// <summary>
        /// The project id is passed to the context constructor, which selects the archiving data to
        /// read; records come back newest createdTime first.
        /// </summary>
        public async Task<List<Archiving>> GetArchiving(string projectId)
        {
            var _db = new MonitorSystemDB(projectId);
            var state = await _db.ArchivingCollection.Find("{ }").SortByDescending(a => a.createdTime)
                .ToListAsync();

            return state;
        }

        public async Task<List<ArchivingAnalysis>> GetArchivingAnalysis(string projectId)
        {
            var _db = new MonitorSystemDB(projectId);

            // Only records typed "archiving" are read; GetDeletingArchivingAnalysis uses
            // "deleting" instead.
            FilterDefinition<Archiving> filter = Builders<Archiving>.Filter.Eq(x => x.type, "archiving");
            var archiving = await _db.ArchivingCollection.Find(filter).ToListAsync();

            // Gives one point per distinct createdTime, taking the counts of the first record in
            // that group. No sort is applied, so points follow the order in which each timestamp
            // first appears in the query result.
            var result =
                archiving.GroupBy(a => new { a.createdTime }).Select(x => new ArchivingAnalysis
                {
                    matchedCount = x.Select(a => a.matchedCount).FirstOrDefault(),
                    processedCount = x.Select(a => a.processedCount).FirstOrDefault(),
                    date = x.Select(a => a.createdTime).FirstOrDefault()
                }).ToList();
            return result;
        }

        /// <summary>
        /// Mirror of GetArchivingAnalysis for records typed "deleting".
        /// </summary>
        public async Task<List<ArchivingAnalysis>> GetDeletingArchivingAnalysis(string projectId)
        {
            var _db = new MonitorSystemDB(projectId);

            FilterDefinition<Archiving> filter = Builders<Archiving>.Filter.Eq(x => x.type, "deleting");
            var archiving = await _db.ArchivingCollection.Find(filter).ToListAsync();

            var result =
                archiving.GroupBy(a => new { a.createdTime }).Select(x => new ArchivingAnalysis
                {
                    matchedCount = x.Select(a => a.matchedCount).FirstOrDefault(),
                    processedCount = x.Select(a => a.processedCount).FirstOrDefault(),
                    date = x.Select(a => a.createdTime).FirstOrDefault()
                }).ToList();
            return result;
        }

        /// <summary>
        /// Returns backup records created on today's local date. All records are loaded and
        /// compared by date part, so a record from any time today matches, and an empty collection
        /// gives an empty list.
        /// </summary>
        public async Task<List<Backup>> GetBackupFile()
        {
            var _db = new MonitorSystemDB();
            var result = new List<Backup>();
            var date = DateTime.Now.Date;
            var backup = await _db.BackupCollection.Find("{ }").ToListAsync();
            if (backup.Count > 0)
            {
                foreach (var item in backup)
                {
                    if (item.createdTime.Date == date)
                    {
                        result.Add(item);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reports whether a collection named exactly "BackupSnapshots" exists in the monitor
        /// database, wrapped as dataSource so the value is true or false. The name listing is
        /// synchronous, and the loop stops at the first match.
        /// </summary>
        public async Task<object> GetBackupCollection()
        {
            var _dbM = new MonitorSystemDB();

            var collections = _dbM.Database.ListCollectionNames().ToList();
            var status = false;
            foreach (var item in collections)
            {
                if (item == "BackupSnapshots")
                {
                    status = true;
                    break;
                }
            }
            return new
            {
                dataSource = status
            };
        }

        /// <summary>
        /// Returns the undeleted projects that have an archiving collection, ordered as the
        /// collection names are listed rather than by project creation.
        /// </summary>
        public async Task<object> GetArchivingProjects()
        {
            var _db = new ChatbotDB("mivatec");
            var _dbM = new MonitorSystemDB();

            var ChatbotProjects = await _db.ChatbotCollection
                .Find(a => a.deleted == false)
                .Sort("{created: 1}")
                .Project(x => new { _id = x._id, name = x.name }).ToListAsync();

            var collections = _dbM.Database.ListCollectionNames().ToList();

            var archivingProjects = new List<string>();
            foreach (var item in collections)
            {
                // Any name containing "Archiving_" counts, and the id is the segment after the
                // first underscore: "Archiving_abc" gives "abc", while "Archiving_a_b" gives only
                // "a".
                if (item.Contains("Archiving_"))
                {
                    archivingProjects.Add(item.Split('_')[1]);
                }
            }
            var dataSource = new List<object>();
            if (archivingProjects.Count > 0)
            {
                // For each archiving id, the project list is scanned and the first project with
                // that id is added. Ids with no undeleted project are dropped, and a project
                // appears once per matching collection.
                for (int i = 0; i < archivingProjects.Count(); i++)
                {
                    foreach (var item in ChatbotProjects)
                    {
                        if (item._id == archivingProjects[i])
                        {
                            dataSource.Add(item);
                            break;
                        }
                    }
                }
            }

            return new
            {
                dataSource = dataSource
            };
        }

        /// <summary>
        /// Reads the first node-info document. When it lists at least nodesCount nodes, the list is
        /// trimmed to nodesCount and each node gets a failure count. Otherwise the stored document
        /// is returned as loaded, with no failure counts set.
        /// </summary>
        public async Task<ApplicationServer> GetNodeInfo()
        {
            var _db = new ApplicationServerDb();
            var ApplicationLogCollection = _db.ApplicationLogCollection();

            // Failure entries come only from log collections dated today or yesterday, as
            // ParseApplicationLog filters them.
            var ApplicationFailureLog = ParseApplicationLog(ApplicationLogCollection);
            var ApplicationNode = new ApplicationServer();
            var nodes = new List<Nodes>();
            var ApplicationNodeInfo = await _db.NodesInfoCollection.Find("{ }").FirstOrDefaultAsync();

            if (ApplicationNodeInfo.nodesCount <= ApplicationNodeInfo.nodes.Count())
            {
                nodes = ApplicationNodeInfo.nodes;
                // OrderBy is stable, so after these two sorts the nodes are ordered by nodeId and,
                // within one nodeId, newest updateTime first. Take then keeps the first nodesCount
                // entries: with nodesCount 3 and entries with ids 1, 1, 2, 3 and 4, the result is
                // the newer id 1, the older id 1 and id 2.
                nodes = nodes.OrderByDescending(a => a.updateTime).ToList();
                nodes = nodes.OrderBy(a => a.nodeId).ToList();
                nodes = nodes.Take(ApplicationNodeInfo.nodesCount).ToList();
                foreach (var node in nodes)
                {
                    // A node's failure count is the number of parsed log collections whose
                    // single-character node id equals this node's id.
                    node.failurecount = ApplicationFailureLog.Where(a => a.nodeId == node.nodeId).Count();
                }

                ApplicationNode = new ApplicationServer () {
                    _id = ApplicationNodeInfo._id,
                    nodesCount = ApplicationNodeInfo.nodesCount,
                    systemCapacity = ApplicationNodeInfo.systemCapacity,
                    nodes = nodes
                };
            }
            else
            {
                ApplicationNode = ApplicationNodeInfo;
            }

            return ApplicationNode;
        }

        /// <summary>
        /// Returns the newest runtime stats document by createdAt for the given load-balancer
        /// database, or null if it has none.
        /// </summary>
        public async Task<RuntimeStats> GetRuntimeStats(string dataBaseName)
        {
            var _dbLb = new LoadBalancerDB(dataBaseName);
            var runtimeStats = await _dbLb.RuntimeStatsCollection.Find("{ }")
                .Sort("{ 'createdAt': -1}")
                .Limit(1).SingleOrDefaultAsync();
            return runtimeStats;
        }

        /// <summary>
        /// Rebuilds each backend of the newest runtime stats with its servers attached. A missing
        /// stats document gives an empty list.
        /// </summary>
        public async Task<List<Backends>> GetBackends(string dataBaseName)
        {
            var _dbLb = new LoadBalancerDB(dataBaseName);
            var runtimeStats = await _dbLb.RuntimeStatsCollection.Find("{ }")
                .Sort("{ 'createdAt': -1}")
                .Limit(1).SingleOrDefaultAsync();

            var backends = new List<Backends>();
            if (runtimeStats != null)
            {
                var servers = new List<Servers>();
                for (int i = 0; i < runtimeStats.backends.Count; i++)
                {
                    // Servers are matched to a backend by exact name, so a server whose backend
                    // name matches no backend entry is left out of every group.
                    servers = runtimeStats.servers.Where(a => a.backend == runtimeStats.backends[i].name).ToList();

                    backends.Add(new Backends
                    {
                        iid = runtimeStats.backends[i].iid,
                        name = runtimeStats.backends[i].name,
                        status = runtimeStats.backends[i].status,
                        balance = runtimeStats.backends[i].balance,
                        stats = runtimeStats.backends[i].stats,
                        servers = servers,
                    });
                }
            }
            return backends;
        }

        /// <summary>
        /// Returns the named backend with its servers attached. The result is an empty Backends
        /// when there is no runtime stats document and null when no backend has that name;
        /// SingleOrDefault throws if two backends share the name.
        /// </summary>
        public async Task<Backends> GetBackendInfo(string dataBaseName, string backendName)
        {
            var _dbLb = new LoadBalancerDB(dataBaseName);
            var runtimeStats = await _dbLb.RuntimeStatsCollection.Find("{ }")
                .Sort("{ 'createdAt': -1}")
                .Limit(1).SingleOrDefaultAsync();

            var backend = new Backends();
            var servers = new List<Servers>();
            if (runtimeStats != null)
            {
                backend = runtimeStats.backends.Where(a => a.name == backendName).SingleOrDefault();
                if (backend != null)
                {
                    servers = runtimeStats.servers.Where(a => a.backend == backend.name).ToList();
                    backend.servers = servers;
                }
            }

            return backend;
        }

        /// <summary>
        /// Pages the stick-table entries of one backend in the newest runtime stats. Page numbers
        /// and sizes of zero or below fall back to 1 and 10, and page 3 of size 10 skips 20
        /// entries.
        /// </summary>
        public async Task<dynamic> GetStickTable(string dataBaseName, string backendName, string keySearch, int pageNumber, int pageSize)
        {
            var _dbLb = new LoadBalancerDB(dataBaseName);

            if (pageNumber <= 0)
            {
                pageNumber = 1;
            }
            if (pageSize <= 0)
            {
                pageSize = 10;
            }

            int skip = (pageNumber - 1) * pageSize;
            int limit = pageSize;
            var runtimeStats = await _dbLb.RuntimeStatsCollection.Find("{ }").Sort("{ 'createdAt': -1}").FirstOrDefaultAsync();
            var backend = new Backends();
            var Stick = new List<string>();
            if (runtimeStats != null)
            {
                backend = runtimeStats.backends.Where(a => a.name == backendName).SingleOrDefault();
                if (backend != null)
                {
                    Stick = backend.stickTable.ToList();
                }
            }

            if (!string.IsNullOrEmpty(keySearch))
            {
                // The key filter is a case-sensitive substring match on each entry.
                Stick = Stick.Where(a => a.Contains(keySearch)).ToList();
            }

            // totalitem is counted after the key filter, so it covers only the matches.
            int totalitemCount = Stick.Count;

            Stick = Stick.Skip(skip).Take(limit).ToList();

            return new { stick = Stick, totalitem = totalitemCount, };
        }

        /// <summary>
        /// Reads the first configuration document and moves globalLogsTime back by the whole hours
        /// of the local UTC offset, undoing the shift that UpdateConfiguration stores.
        /// </summary>
        public async Task<ConfigurationState> GetConfiguration(string dataBaseName)
        {
            var _dbLb = new LoadBalancerDB(dataBaseName);
            var LastConfiguration = await _dbLb.ConfigurationCollection.Find("{ }").FirstOrDefaultAsync();
            TimeZone curTimeZone = TimeZone.CurrentTimeZone;
            var currentOffset = curTimeZone.GetUtcOffset(DateTime.Now);
            // Only the Hours part of the offset is used, so the minutes of a half-hour zone are
            // not removed.
            LastConfiguration.globalLogsTime= LastConfiguration.globalLogsTime.AddHours(-currentOffset.Hours);

            return LastConfiguration;
        }

        /// <summary>
        /// Writes the listed settings to the configuration document with the given id, and other
        /// fields stay as stored. The returned task is the update itself, so callers await it to
        /// observe completion or errors.
        /// </summary>
        public Task UpdateConfiguration(string dataBaseName, ConfigurationState configuration)
        {
            var _dbLb = new LoadBalancerDB(dataBaseName);

            DateTime globalLogsTime = new DateTime();

            var filterConfiguration = Builders<ConfigurationState>.Filter
                .Eq(x => x._id, configuration._id);

            // With request capture off, the period is forced to 0 and the time is set to now. With
            // it on, ConvertDate gives now plus the offset hours plus three minutes: at offset +2
            // hours and 10:00 that stores 12:03, which GetConfiguration reads back as 10:03.
            if (configuration.getRequests == false)
            {
                configuration.globalLogsPeriod = 0;
                globalLogsTime = DateTime.Now;
            }
            else
            {
                globalLogsTime = ConvertDate();
            }

            var updateConfiguration = Builders<ConfigurationState>.Update
                .Set(a => a.runtimeStatsPeriod, configuration.runtimeStatsPeriod)
                .Set(a => a.runtimeStatsExpireTime, configuration.runtimeStatsExpireTime)
                .Set(a => a.getRequests, configuration.getRequests)
                .Set(a => a.requestsBufferSize, configuration.requestsBufferSize)
                .Set(a => a.backendLogsPeriod, configuration.backendLogsPeriod)
                .Set(a => a.globalLogsPeriod, configuration.globalLogsPeriod)
                .Set(a => a.globalLogsTime, globalLogsTime);
            return _dbLb.ConfigurationCollection.UpdateOneAsync(filterConfiguration, updateConfiguration);
        }

        /// <summary>
        /// Looks up the log document whose id equals the date string, in the data selected by node
        /// database and backend name; returns null when there is none.
        /// </summary>
        public async Task<LogsFile> GetLogs(string dataBaseName, string backendName, string date)
        {
            var _dbLb = new LoadBalancerDB(dataBaseName, backendName);

            FilterDefinition<LogsFile> filter = Builders<LogsFile>.Filter
                .Eq(x => x._id, date);

            var logs = await _dbLb.LogsCollection.Find(filter).SingleOrDefaultAsync();

            return logs;
        }

        /// <summary>
        /// Returns one page of entries from the global log document whose id is the date string.
        /// Unwind turns each element of its logs array into its own result, so paging counts log
        /// entries rather than documents.
        /// </summary>
        public async Task<dynamic> GetGlobleLogs(string dataBaseName, string date, int pageNumber, int pageSize)
        {
            var _dbLb = new LoadBalancerDB(dataBaseName);

            FilterDefinition<LogsFile> filter = Builders<LogsFile>.Filter
                .Eq(x => x._id, date);

            if (pageNumber <= 0)
            {
                pageNumber = 1;
            }
            if (pageSize <= 0)
            {
                pageSize = 10;
            }

            int skip = (pageNumber - 1) * pageSize;
            int limit = pageSize;

            // The count pass runs the same pipeline without paging and loads every entry to count
            // it, then a second query fetches only the page. With 45 entries, pageSize 10 and page
            // 5, it skips 40 and returns 5.
            var totalitem = _dbLb.GlobleLogsCollection.Aggregate().Match(filter)
               .Unwind<LogsFile, LogsFileUnwind>(a => a.logs).ToList();

            int totalitemCount = totalitem.Count;

            var Logs = await _dbLb.GlobleLogsCollection.Aggregate().Match(filter)
                .Unwind<LogsFile, LogsFileUnwind>(a => a.logs).Skip(skip).Limit(limit).ToListAsync();

            return new { totalitem = totalitemCount, logs = Logs, };
        }

        /// <summary>
        /// Lists load-balancer node suffixes from database names containing "HALogs_Node", with
        /// that text removed: "HALogs_Node2" yields "2". Other names are ignored, and an empty
        /// listing gives an empty list. No await occurs, so the method completes synchronously.
        /// </summary>
        public async Task<List<string>> GetDataBaseName()
        {
            var _db = new LoadBalancerDB();
            List<string> DataBasesName = new List<string>();
            List<string> databaseList = _db.GetDataBasesName();
            int index = -1;
            string node = "";
            if (databaseList.Count > 0)
            {
                foreach (var item in databaseList)
                {
                    index = item.IndexOf("HALogs_Node");

                    if (index >= 0)
                    {
                        node = item.Replace("HALogs_Node", "");
                        DataBasesName.Add(node);
                    }
                }
            }

            return DataBasesName;
        }

        /// <summary>
        /// For each node database, rebuilds all backends of its newest runtime stats with their
        /// servers. Every database adds one entry, even when it has no stats and its backend list
        /// is empty.
        /// </summary>
        public async Task<List<BackendsNodes>> GetBackendsDown()
        {
            var databaseList = await GetDataBaseName();
            var BackendsNodes = new List<BackendsNodes>();
            if (databaseList.Count > 0)
            {
                foreach (var item in databaseList)
                {
                    var _dbLb = new LoadBalancerDB(item);
                    var runtimeStats = await _dbLb.RuntimeStatsCollection.Find("{ }")
                        .Sort("{ 'createdAt': -1}")
                        .Limit(1).SingleOrDefaultAsync();

                    var backends = new List<Backends>();
                    if (runtimeStats != null)
                    {
                        var servers = new List<Servers>();
                        for (int i = 0; i < runtimeStats.backends.Count; i++)
                        {
                            servers = runtimeStats.servers.Where(a => a.backend == runtimeStats.backends[i].name).ToList();

                            backends.Add(new Backends
                            {
                                iid = runtimeStats.backends[i].iid,
                                name = runtimeStats.backends[i].name,
                                status = runtimeStats.backends[i].status,
                                balance = runtimeStats.backends[i].balance,
                                stats = runtimeStats.backends[i].stats,
                                servers = servers,
                            });
                        }
                    }

                    BackendsNodes.Add(new BackendsNodes
                    {
                        id = "1",
                        backends = backends
                    });
                }
            }

            return BackendsNodes;
        }

        /// <summary>
        /// Like GetBackendsDown, but keeps only backends with status "DOWN" and fewer than two
        /// servers marked "DOWN". A down backend with zero or one down server is kept, and one with
        /// two or more is left out.
        /// </summary>
        public async Task<List<BackendsNodes>> GetBackendsDownError()
        {
            var databaseList = await GetDataBaseName();
            var BackendsNodes = new List<BackendsNodes>();
            if (databaseList.Count > 0)
            {
                foreach (var item in databaseList)
                {
                    var _dbLb = new LoadBalancerDB(item);
                    var runtimeStats = await _dbLb.RuntimeStatsCollection.Find("{ }")
                        .Sort("{ 'createdAt': -1}")
                        .Limit(1).SingleOrDefaultAsync();

                    var backends = new List<Backends>();
                    if (runtimeStats != null)
                    {
                        var servers = new List<Servers>();
                        for (int i = 0; i < runtimeStats.backends.Count; i++)
                        {
                            if (runtimeStats.backends[i].status == "DOWN")
                            {
                                servers = runtimeStats.servers.Where(a => a.backend == runtimeStats.backends[i].name).ToList();
                                int errorCount = servers.Count(a => a.status == "DOWN");
                                if (errorCount < 2)
                                {
                                    backends.Add(new Backends
                                    {
                                        iid = runtimeStats.backends[i].iid,
                                        name = runtimeStats.backends[i].name,
                                        status = runtimeStats.backends[i].status,
                                        balance = runtimeStats.backends[i].balance,
                                        stats = runtimeStats.backends[i].stats,
                                        servers = servers,
                                    });
                                }
                            }
                        }
                    }

                    BackendsNodes.Add(new BackendsNodes
                    {
                        id = "1",
                        backends = backends
                    });
                }
            }

            return BackendsNodes;
        }

        /// <summary>
        /// Keeps only backends with status "UP" that have exactly one server marked "DOWN", since
        /// the count must be above 0 and below 2.
        /// </summary>
        public async Task<List<BackendsNodes>> GetBackendsDownAlarm()
        {
            var databaseList = await GetDataBaseName();
            var BackendsNodes = new List<BackendsNodes>();
            if (databaseList.Count > 0)
            {
                foreach (var item in databaseList)
                {
                    var _dbLb = new LoadBalancerDB(item);
                    var runtimeStats = await _dbLb.RuntimeStatsCollection.Find("{ }")
                        .Sort("{ 'createdAt': -1}")
                        .Limit(1).SingleOrDefaultAsync();

                    var backends = new List<Backends>();
                    if (runtimeStats != null)
                    {
                        var servers = new List<Servers>();
                        for (int i = 0; i < runtimeStats.backends.Count; i++)
                        {
                            if (runtimeStats.backends[i].status == "UP")
                            {
                                servers = runtimeStats.servers.Where(a => a.backend == runtimeStats.backends[i].name).ToList();
                                int errorCount = servers.Count(a => a.status == "DOWN");
                                if (errorCount < 2 && errorCount > 0)
                                {
                                    backends.Add(new Backends
                                    {
                                        iid = runtimeStats.backends[i].iid,
                                        name = runtimeStats.backends[i].name,
                                        status = runtimeStats.backends[i].status,
                                        balance = runtimeStats.backends[i].balance,
                                        stats = runtimeStats.backends[i].stats,
                                        servers = servers,
                                    });
                                }
                            }
                        }
                    }

                    BackendsNodes.Add(new BackendsNodes
                    {
                        id = "1",
                        backends = backends
                    });
                }
            }

            return BackendsNodes;
        }

        /// <summary>
        /// Builds a report snapshot from the application nodes with failure counts, the newest
        /// replica-set snapshot, servers that have a nodeIP, each load-balancer node's backends and
        /// middleware failure statistics from yesterday onward. Nothing is stored here; AddReport
        /// inserts a report.
        /// </summary>
        public async Task<Report> GetReport()
        {
            var _db = new MonitorSystemDB();
            var _dbApp = new ApplicationServerDb();
            var ApplicationLogCollection = _dbApp.ApplicationLogCollection();

            var ApplicationFailureLog = ParseApplicationLog(ApplicationLogCollection);
            var report = new Report();

            var ApplicationNodeInfo = await _dbApp.NodesInfoCollection.Find("{ }").FirstOrDefaultAsync();
            var ApplicationNode = new ApplicationServer();
            var nodes = new List<Nodes>();
            // The node list is trimmed to nodesCount only when it holds strictly more entries.
            // Otherwise every node is kept, and in both branches the nodes are sorted by nodeId,
            // then newest updateTime first.
            if (ApplicationNodeInfo.nodesCount < ApplicationNodeInfo.nodes.Count())
            {
                nodes = ApplicationNodeInfo.nodes;
                nodes = nodes.OrderByDescending(a => a.updateTime).ToList();
                nodes = nodes.OrderBy(a => a.nodeId).ToList();
                nodes = nodes.Take(ApplicationNodeInfo.nodesCount).ToList();
                foreach (var node in nodes)
                {
                    node.failurecount = ApplicationFailureLog.Where(a => a.nodeId == node.nodeId).Count();
                }
                ApplicationNode = new ApplicationServer
                {
                    _id = ApplicationNodeInfo._id,
                    nodesCount = ApplicationNodeInfo.nodesCount,
                    nodes = nodes
                };
            }
            else
            {
                nodes = ApplicationNodeInfo.nodes;
                nodes = nodes.OrderByDescending(a => a.updateTime).ToList();
                nodes = nodes.OrderBy(a => a.nodeId).ToList();
                foreach (var node in nodes)
                {
                    node.failurecount = ApplicationFailureLog.Where(a => a.nodeId == node.nodeId).Count();
                }
                ApplicationNode = new ApplicationServer
                {
                    _id = ApplicationNodeInfo._id,
                    nodesCount = ApplicationNodeInfo.nodesCount,
                    nodes = nodes
                };
            }

            var MongoNodes = await _db.ReplicaSetCollection.Find("{ }")
                .Sort("{ 'date': -1}")
                .Limit(1).SingleOrDefaultAsync();

            var databaseList = await GetDataBaseName();
            var BackendsNodes = new List<BackendsNodes>();
            var filterBuilder = Builders<ServerStatsInfo>.Filter;
            var filter = filterBuilder.Empty;
            // Server stats documents without a nodeIP are left out of the report.
            filter = filter & filterBuilder.Ne(a => a.nodeIP, null);
            var ServerStatsInfo = await _db.ServerStatsInfoCollection.Find(filter).ToListAsync(); 

            if (databaseList.Count > 0)
            {
                foreach (var item in databaseList)
                {
                    var _dbLb = new LoadBalancerDB(item);
                    var runtimeStats = await _dbLb.RuntimeStatsCollection.Find("{ }")
                        .Sort("{ 'createdAt': -1}")
                        .Limit(1).SingleOrDefaultAsync();

                    var backends = new List<Backends>();
                    if (runtimeStats != null)
                    {
                        var servers = new List<Servers>();
                        for (int i = 0; i < runtimeStats.backends.Count; i++)
                        {
                            servers = runtimeStats.servers.Where(a => a.backend == runtimeStats.backends[i].name).ToList();

                            backends.Add(new Backends
                            {
                                iid = runtimeStats.backends[i].iid,
                                name = runtimeStats.backends[i].name,
                                status = runtimeStats.backends[i].status,
                                balance = runtimeStats.backends[i].balance,
                                stats = runtimeStats.backends[i].stats,
                                servers = servers,
                            });
                        }
                    }

                    BackendsNodes.Add(new BackendsNodes
                    {
                        id = "1",
                        backends = backends
                    });
                }
            }

            // Yesterday is formatted as dd-MM-yyyy. ParseDateDDMMYYYY fails the yyyy-MM-dd pattern
            // on it and then parses it with this one, giving midnight yesterday.
            string yesterday = DateTime.Now.Date.AddDays(-1).ToString("dd-MM-yyyy");
            report.createdAt = DateTime.Now;
            report.applicationNode = ApplicationNode;
            report.mongDBNode = MongoNodes;
            report.backendsNodes = BackendsNodes;
            report.serverStatsInfo = ServerStatsInfo;
            report.logStatistics = await GetLogFailure(yesterday);
            return report;
        }

        public async Task AddReport(Report report)
        {
            var _db = new MonitorSystemDB();
            report._id = "";
            await _db.ReportCollection.InsertOneAsync(report);
        }

        /// <summary>
        /// Pages stored reports newest createdAt first, with the same page arithmetic and
        /// empty-page rule as GetReplicaSet.
        /// </summary>
        public PagedData GetReports(int pageNumber, int pageSize)
        {
            var _db = new MonitorSystemDB();

            var documentCount = _db.ReportCollection.CountDocuments("{ }");
            var totalPage = (int)Math.Ceiling((double)documentCount / pageSize);
            if (pageNumber > totalPage)
            {
                return new PagedData()
                {
                    dataSource = new List<dynamic>(),
                    totalPage = totalPage,
                };
            }
            var documents = _db.ReportCollection.Find("{ }").SortByDescending(a => a.createdAt).Skip((pageNumber - 1) * pageSize).Limit(pageSize).ToListAsync();

            return new PagedData()
            {
                dataSource = documents.Result,
                totalPage = totalPage,
            };
        }

        /// <summary>
        /// Returns undeleted projects oldest created first, projected to id and name and wrapped as
        /// dataSource.
        /// </summary>
        public async Task<object> GetProjects()
        {
            var _db = new ChatbotDB("mivatec");


            var ChatbotProjects = await _db.ChatbotCollection
                .Find(a => a.deleted == false)
                .Sort("{created: 1}")
                .Project(x => new { _id = x._id, name = x.name }).ToListAsync();

            return new
            {
                dataSource = ChatbotProjects
            };
        }

        /// <summary>
        /// Lists middleware whose failure rate since the given day is above 30 percent. 40 failures
        /// out of 100 requests give 40 and are listed, while 30 out of 100 give exactly 30 and are
        /// not.
        /// </summary>
        public async Task<List<LogStatistics>> GetLogFailure(string date)
        {
            DateTime newDate = ParseDateDDMMYYYY(date);
            var MWName = await listOfMWName();
            List<LogStatistics> list = new List<LogStatistics>();
            foreach (var item in MWName)
            {
                var logStatistics = GetLogStatistics(item, newDate);
                // The failure filter only adds conditions to the request filter, so totalFailure
                // above 0 means totalRequest is at least as large and the division never divides
                // by zero.
                if (logStatistics.totalFailure > 0)
                {

                    var FailurePercentage = Convert.ToDouble(logStatistics.totalFailure) / Convert.ToDouble(logStatistics.totalRequest) * 100;

                    if (FailurePercentage > 30)
                    {
                        list.Add(logStatistics);
                    }
                }

            }

            return list;
        }

        /// <summary>
        /// Counts requests and failures in one middleware's log collection from the given time
        /// onward. There is no upper bound, so an older date counts everything since then.
        /// </summary>
        private LogStatistics GetLogStatistics(string collectionName, DateTime date)
        {
            var _db = new LoggerDBContext(collectionName);

            LogStatistics logStatistics;
            var filterBuilder = Builders<LoggerModel>.Filter;

            var filter = filterBuilder.Empty;
            filter = filter & filterBuilder.Gte(r => r.logInfo.createdAt, date);

            long totalRequest = _db.LoggerCollection.CountDocuments(filter);

            // A failure is a record that has a backend response status and a middleware status
            // code other than Status.Success; these conditions are added to the time filter.
            filter = filter & filterBuilder.Ne(r => r.bkApi.responseStatus, null);
            filter = filter & filterBuilder.Ne(r => r.mwApi.response.statusCode, Status.Success);

            long totalFailure = _db.LoggerCollection.CountDocuments(filter);

            logStatistics = new LogStatistics
            {
                mWName = collectionName,
                totalRequest = totalRequest,
                totalFailure = totalFailure
            };

            return logStatistics;
        }

        /// <summary>
        /// Returns the middleware name field of every counters document; each name selects a log
        /// collection in GetLogStatistics.
        /// </summary>
        private async Task<List<string>> listOfMWName()
        {
            var _db = new LoggerDBContext();
            return await _db.CountersCollection.Find("{ }").Project(a => a.middleWareName).ToListAsync();
        }

        /// <summary>
        /// Returns local now moved forward by the whole hours of the local UTC offset and then by
        /// three minutes; GetConfiguration subtracts the same hours when reading.
        /// </summary>
        private DateTime ConvertDate()
        {
            TimeZone curTimeZone = TimeZone.CurrentTimeZone;
            var currentOffset = curTimeZone.GetUtcOffset(DateTime.Now);

            var curDate = DateTime.Now;
            curDate = curDate.AddHours(currentOffset.Hours);
            curDate = curDate.AddMinutes(3);

            return curDate;
        }

        /// <summary>
        /// Turns log collection names into node and date entries and keeps only those dated today
        /// or yesterday by local date.
        /// </summary>
        private List<ApplicationLog> ParseApplicationLog(List<string> CollectionName)
        {
            var output = new List<ApplicationLog>();
            string NodeId;
            DateTime Date;
            var now = DateTime.Now;
            var yesterday = DateTime.Now.AddDays(-1);
            foreach (var item in CollectionName)
            {
                // A name with too few segments or an unparsable date throws inside the try and is
                // skipped, so it adds no failure entry.
                try
                {
                    // Spaces become dashes before splitting, so segment 1 supplies the node and
                    // segments 2 to 4 the date. A name "a-node3-x-y-z" gives node "3" and date
                    // text "x-y-z"; only the last character is kept, so a segment ending in "12"
                    // gives "2".
                    string name = item.Replace(' ', '-');
                    NodeId = name.Split('-')[1].Last().ToString();
                    Date = ParseDateDDMMYYYY(name.Split('-')[2] + "-" + name.Split('-')[3] + "-" + name.Split('-')[4]);

                    if (Date.Date == now.Date || Date.Date == yesterday.Date)
                    {
                        output.Add(new ApplicationLog
                        {
                            nodeId = NodeId,
                            date = Date
                        });
                    }
                }
                catch
                {

                }

            }
            return output;
        }

        /// <summary>
        /// Uses the same name parsing as ParseApplicationLog but over all dates, then counts
        /// collections per node and date and orders the groups by date. For example, two
        /// collections for node 3 on one date give one row with count 2.
        /// </summary>
        public async Task<object> ParseApplicationLogAll()
        {
            var _db = new ApplicationServerDb();
            var CollectionName = _db.ApplicationLogCollection();

            var result = new List<ApplicationLog>();
            foreach (var item in CollectionName)
            {
                try
                {
                    string name = item.Replace(' ', '-');
                    string NodeId = name.Split('-')[1].Last().ToString();
                    DateTime Date = ParseDateDDMMYYYY(name.Split('-')[2] + "-" + name.Split('-')[3] + "-" + name.Split('-')[4]);

                    result.Add(new ApplicationLog
                    {
                        nodeId = NodeId,
                        date = Date
                    });
                }
                catch
                {

                }

            }

            var output = result.GroupBy(p => new { p.nodeId, p.date })
                    .Select(g => new { nodeId = g.Key.nodeId, date = g.Key.date, count = g.Count() })
                    .OrderBy(a => a.date);

            return new
            {
                dataSource = output
            };
        }

        /// <summary>
        /// Parses yyyy-MM-dd first and falls back to dd-MM-yyyy. A null input returns today's date.
        /// Text matching neither pattern throws a FormatException from the fallback, because the
        /// catch clauses here do not cover exceptions thrown inside another catch.
        /// </summary>
        private DateTime ParseDateDDMMYYYY(string date)
        {
            DateTime outputDate;
            CultureInfo culture = CultureInfo.InvariantCulture;
            try
            {
                outputDate = DateTime.ParseExact(date, "yyyy-MM-dd", culture);
            }
            catch (FormatException)
            {
                outputDate = DateTime.ParseExact(date, "dd-MM-yyyy", culture);
            }
            catch (ArgumentNullException)
            {
                return DateTime.Today;
            }

            return outputDate;
        }
    }
}
