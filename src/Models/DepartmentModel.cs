/*
 * Department is the MongoDB document for a department of a project. It holds per-language names,
 * who created it, an optional group link and its own operating hours with a time zone. The
 * DataAnnotations attributes drive model validation, and the Bson attributes control how the
 * driver maps it.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;


namespace BackEndTemplate.Models
{
    /// <summary>
    /// Stored fields with no matching property are skipped on read instead of failing
    /// deserialization.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class Department
    {
        /// <summary>
        /// Kept as a BSON ObjectId but handled here as its 24-character hex string, so any other
        /// string fails to serialize.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        public DateTime updatedAt { get; set; }

        public DateTime createdAt { get; set; }

        [Required]
        public string botId { get; set; }

        /// <summary>
        /// Required only rejects null, so an empty list passes validation.
        /// </summary>
        [Required]
        public List<DepartmentName> names { get; set; }
        
        [Required]
        public string projectId { get; set; }
        public string groupId { get; set; }

        /// <summary>
        /// Renames the property only for Newtonsoft JSON, where it appears as "default".
        /// </summary>
        [JsonProperty("default")]
        public bool Default { get; set; }

        [Required]
        public string createdByID { get; set; }
        [Required]
        public string createdByEmail { get; set; }
        [Required]
        public string createdByName { get; set; }

        /// <summary>
        /// {0} is replaced with the member's name, since no Display attribute gives another.
        /// </summary>
        [Required(ErrorMessage = "{0} is required")]
        public bool isActiveOperatingHours { get; set; }

        /// <summary>
        /// The same OperatingHour shape that Project uses, kept per department.
        /// </summary>
        public List<OperatingHour> operatingHours { get; set; }
        public string tzname { get; set; }

        public bool groupHasBeenTrashed { get; set; }
    }
    public class DepartmentName
    {
        public string lang { get; set; }
        public string value { get; set; }
    }
}
