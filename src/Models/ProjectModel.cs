/*
 * MongoDB documents and form models for projects. A Project embeds its users as ProjectUser
 * entries and its weekly hours as OperatingHour entries, together with a time-zone name.
 * PendingUser is a separate document that links an email and a role to a project id. SLALevel and
 * AddProjectModel are plain data holders.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace BackEndTemplate.Models
{
    /// <summary>
    /// Unknown stored fields are skipped on read.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class Project
    {

        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        public string name { get; set; }

        [BsonRepresentation(BsonType.DateTime)]
        public DateTime updatedAt { get; set; }

        [BsonRepresentation(BsonType.DateTime)]
        public DateTime createdAt { get; set; }
        public bool activeOperatingHours { get; set; }

        public string createdBy { get; set; }

        public bool trialExpired { get; set; }

        public int trialDaysLeft { get; set; }

        public bool isActiveSubscription { get; set; }


        public string chatbotId { get; set; }

        /// <summary>
        /// The initializer runs before the driver fills the properties, so a stored project without
        /// this field reads back as 100, and so does a new Project.
        /// </summary>
        public int minUnservedQueue { get; set; } = 100;

        /// <summary>
        /// Embedded entries have no _id of their own; id_user points at the user.
        /// </summary>
        public List<ProjectUser> users { get; set; }

        public List<OperatingHour> operatingHours { get; set; }

        public string tzname { get; set; }
    }

    public class AddProjectModel
    {

        public string name { set; get; }
        public string userId { set; get; }
    }

    /// <summary>
    /// One user's role and group names inside a project, with its own timestamps.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class ProjectUser
    {
        [BsonRepresentation(BsonType.DateTime)]
        public DateTime updatedAt { get; set; }

        [BsonRepresentation(BsonType.DateTime)]
        public DateTime createdAt { get; set; }
        public string createdBy { get; set; }
        public string id_user { get; set; }
        public bool user_available { get; set; }
        public string role { get; set; }
        public List<string> groupsName { get; set; }

    }
    /// <summary>
    /// Stored on its own with projectId as a plain string and not as an ObjectId.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class PendingUser
    {

        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        public string email { get; set; }
        public string role { get; set; }

        public string projectId { get; set; }

        [BsonRepresentation(BsonType.DateTime)]
        public DateTime updatedAt { get; set; }

        [BsonRepresentation(BsonType.DateTime)]
        public DateTime createdAt { get; set; }
    }

    /// <summary>
    /// All limits are plain ints and no unit is stated in this model.
    /// </summary>
    public class SLALevel
    {

        public int slaLevelId { get; set; }
        public string name { get; set; }
        public int responseTime { get; set; }

        public int chatDuration { get; set; }
        public int totalChatsPercentage { get; set; }
        public int satisfactionPercentage { get; set; }
        public int ChatSlots { get; set; }


    }


    /// <summary>
    /// One weekday's hours, with separate morning and afternoon ranges kept as strings, so this
    /// model checks no time format; isOpenPM gates the second range.
    /// </summary>
    public class OperatingHour
    {
        public string weekday { get; set; }

        public string dayid { get; set; }

        public bool isOpen { get; set; }
        public bool isOpenPM { get; set; }

        /// <summary>
        /// A single string form of the hours, kept beside the four range fields.
        /// </summary>
        public string operatingHours { get; set; }
        public string operatingHoursAmStart { get; set; }
        public string operatingHoursAmEnd { get; set; }
        public string operatingHoursPmStart { get; set; }
        public string operatingHoursPmEnd { get; set; }
        

    }
}
