/*
 * Maps monitoring data kept in MongoDB to classes. These cover application nodes and their failure
 * counts, replica-set snapshots, memory and disk status, archiving and backup runs, load-balancer
 * snapshots and settings, and daily log files. A class marked BsonIgnoreExtraElements skips stored
 * fields it does not declare, so documents with extra fields still deserialize. The classes
 * without BSON attributes are filled in code rather than read by this mapping. An _id marked
 * BsonRepresentation(ObjectId) is stored as an ObjectId but handled as a string.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace BackEndTemplate.Models
{
    /// <summary>
    /// Application nodes as the monitoring agent stores them in NodesInfo.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class ApplicationServer
    {
        /// <summary>
        /// The string must hold a valid 24-hex-digit ObjectId, or serializing it fails.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        /// <summary>
        /// It is stored beside nodes, and nothing keeps it equal to nodes.Count.
        /// </summary>
        public int nodesCount { get; set; }
        public int systemCapacity { get; set; }
        public List<Nodes> nodes { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class Nodes
    {
        public string nodeId { get; set; }
        /// <summary>
        /// By default the driver reads BSON dates back as UTC DateTime values, so local display
        /// needs conversion.
        /// </summary>
        public DateTime updateTime { get; set; }
        public int failurecount { get; set; }
    }

    /// <summary>
    /// One failure log collection of an application node, read from its name.
    /// </summary>
    public class ApplicationLog
    {
        public string nodeId { get; set; }
        public DateTime date { get; set; }
    }

    /// <summary>
    /// A replica-set status snapshot.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class NodesStatus
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        public DateTime date { get; set; }
        public List<Members> members { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class Members
    {
        public string name { get; set; }
        public string stateStr { get; set; }
        public int lag { get; set; }
        public DateTime optimeDate { get; set; }
    }

    public class NodesStatusCounter
    {
        public int count { get; set; }
        public DateTime date { get; set; }
    }

    public class ResponseAnalytical
    {
        public string nodeName { get; set; }
        /// <summary>
        /// There is one series of counts per node name; each NodesStatusCounter pairs a count with
        /// its date.
        /// </summary>
        public List<NodesStatusCounter> nodesStatusCounter { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class ServerStatsInfo
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        public string nodeIP { get; set; }
        public ResourceStatus memory { get; set; }
        public DiskStatus disk { get; set; }
        /// <summary>
        /// Element names are case-sensitive, so the stored field must be spelled GeneralStatus with
        /// a capital G.
        /// </summary>
        public string GeneralStatus { get; set; }
    }

    /// <summary>
    /// The status ("Normal", "Alarm" or "Error") of a server's memory or of one disk.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class ResourceStatus
    {
        public string status { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class DiskStatus : ResourceStatus
    {
        /// <summary>
        /// DiskStatus keeps the inherited status and adds one ResourceStatus per disk, so a disk
        /// document carries both.
        /// </summary>
        public List<ResourceStatus> disklist { get; set; }
    }

    /// <summary>
    /// One archiving or deleting run of a project (type "archiving" or "deleting").
    /// </summary>
    [BsonIgnoreExtraElements]
    public class Archiving
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        public string type { get; set; }
        public DateTime createdTime { get; set; }
        /// <summary>
        /// This is a long, so counts above int.MaxValue (2,147,483,647) still fit; nothing here
        /// requires processedCount to be at most matchedCount.
        /// </summary>
        public long matchedCount { get; set; }
        public long processedCount { get; set; }
    }

    public class ArchivingAnalysis
    {
        public long matchedCount { get; set; }
        public long processedCount { get; set; }
        public DateTime date { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class Backup
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        public string name { get; set; }
        public DateTime createdTime { get; set; }
    }

    /// <summary>
    /// A load balancer's runtime snapshot: its backends and their servers.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class RuntimeStats
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        public DateTime createdAt { get; set; }
        public List<Backends> backends { get; set; }
        /// <summary>
        /// Servers appear both here and inside each Backends entry; Servers.backend names the
        /// owning backend.
        /// </summary>
        public List<Servers> servers { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class Backends
    {
        public int iid { get; set; }
        public string name { get; set; }
        public string status { get; set; }
        public string balance { get; set; }
        /// <summary>
        /// It is typed object, so stats of any shape are kept without a class of their own.
        /// </summary>
        public object stats { get; set; }
        public List<string> stickTable { get; set; }
        public List<Servers> servers { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class Servers
    {
        public string name { get; set; }
        public string backend { get; set; }
        public string status { get; set; }
    }

    public class BackendsNodes
    {
        public string id { get; set; }
        public List<Backends> backends { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class ConfigurationState
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        public int runtimeStatsPeriod { get; set; }
        public int runtimeStatsExpireTime { get; set; }
        public bool getRequests { get; set; }
        public int requestsBufferSize { get; set; }
        public int backendLogsPeriod { get; set; }
        public int globalLogsPeriod { get; set; }
        public DateTime globalLogsTime { get; set; }
    }

    /// <summary>
    /// A day's log lines, keyed by the date string.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class LogsFile
    {
        /// <summary>
        /// A member named _id maps to the document id by convention. Without BsonRepresentation it
        /// stays a plain string, here the date.
        /// </summary>
        public string _id { get; set; }
        public List<string> logs { get; set; }
    }

    /// <summary>
    /// One line of a LogsFile, as $unwind on logs yields it.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class LogsFileUnwind
    {
        public string _id { get; set; }
        /// <summary>
        /// After $unwind each log line becomes its own document carrying the same _id, so logs is a
        /// single string and many values share one _id.
        /// </summary>
        public string logs { get; set; }
    }
}
