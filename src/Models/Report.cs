/*
 * Report is a stored monitoring snapshot taken at createdAt. It records the application node, the
 * MongoDB node, the backend nodes, server stats and per-API log statistics.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;
using System.Web;

namespace BackEndTemplate.Models
{
    [BsonIgnoreExtraElements]
    public class Report
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        public DateTime createdAt { get; set; }
        public ApplicationServer applicationNode { get; set; }
        public NodesStatus mongDBNode { get; set; }
        /// <summary>
        /// Lists may be null when read if the stored document has no such field.
        /// </summary>
        public List<BackendsNodes> backendsNodes { get; set; }
        public List<ServerStatsInfo> serverStatsInfo { get; set; }

        public List<LogStatistics> logStatistics { get; set; }
    }
}
