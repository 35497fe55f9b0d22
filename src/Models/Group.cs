/*
 * Group is the MongoDB document for a named group in a project, holding its members, trashed flag,
 * creator and timestamps.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace BackEndTemplate.Models
{
    public class Group
    {

        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Stored as a plain array of strings.
        /// </summary>
        public List<string> members { get; set; }
        public string id_project { get; set; }
        public bool trashed { get; set; }
        public string createdBy { get; set; }

        public DateTime updatedAt { get; set; }

        public DateTime createdAt { get; set; }
    }
}
