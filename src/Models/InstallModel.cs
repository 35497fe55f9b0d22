/*
 * Models for installation and Active Directory setup. InstallModel and ADSettingsView are form
 * models whose attributes set labels and validation. InstallerConfigModel is the stored
 * configuration, and it embeds ActiveDirectorySettings as ADSettings. GetDomainName builds an
 * address suffix from the directory's DC components.
 */
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.ComponentModel.DataAnnotations;
using MongoDB.Bson;
using System.Linq;
using System.Web;

namespace BackEndTemplate.Models
{
    /// <summary>
    /// Form model for the first install step; Domain and ChatBotId must be given for the model to
    /// be valid.
    /// </summary>
    public class InstallModel
    {

        [Required]
        [Display(Name = "Domain Name :")]
        public string Domain { get; set; }
        [Required]
        [Display(Name = "ChatBot Id :")]
        public string ChatBotId { get; set; }
        [Display(Name = "Use LDAP Authentication")]
        public bool UseLdap { get; set; }
        

    }
    /// <summary>
    /// Without BsonIgnoreExtraElements, a stored document with a field not listed here fails to
    /// deserialize.
    /// </summary>
    public class InstallerConfigModel
    {
        /// <summary>
        /// Kept as a BSON ObjectId and handled as its hex string.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }


        /// <summary>
        /// Stored as a BSON date, which keeps millisecond precision.
        /// </summary>
        [BsonRepresentation(BsonType.DateTime)]
        public DateTime updatedAt { get; set; }

        [BsonRepresentation(BsonType.DateTime)]
        public DateTime createdAt { get; set; }

        public string domain { get; set; }
        public string chatBotId { get; set; }
        public bool useLdap { get; set; }
        /// <summary>
        /// Embedded inside the config document rather than stored in a collection of its own.
        /// </summary>
        public ActiveDirectorySettings ADSettings { get; set; }
    }
    /// <summary>
    /// Stored settings that match the fields of ADSettingsView in lower camel case, plus domain and
    /// chatBotId.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class ActiveDirectorySettings
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { set; get; }
        public string domain { set; get; }
        public string chatBotId { set; get; }
        public string hostAddress { get; set; }
        public int port { get; set; }
        public bool useSSL { get; set; }
        public string mangerDistinguishedName { get; set; }
        public string mangerPassword { get; set; }
        public string dnSearchBase { get; set; }
        public string userSearchBase { get; set; }
        public string groupDnSearchBase { get; set; }
        public string adminGroupName { get; set; }
        public string agentGroupName { get; set; }
        public string supervisorGroupName { get; set; }
        public ActiveDirectoryIdentityType userIdentityType { get; set; }


        /// <summary>
        /// Returns null when dnSearchBase is null or empty; otherwise every non-empty piece left
        /// after splitting is joined with dots.
        /// </summary>
        public string GetDomainName()
        {
            // Turns the DC=domain,DC=com parts of dnSearchBase into @domain.com
            if (string.IsNullOrEmpty(dnSearchBase))
                return null;
            // Both forms are needed: "DC=" at the start has no leading comma, and every later part
            // does.
            string[] delimiters = new string[] { "DC=", ",DC=" };
            // Example: "DC=corp,DC=com" splits into "", "corp" and "com"; the empty piece is
            // dropped and the result is "@corp.com". The match is case-sensitive, so "dc=" is not
            // split.
            string[] tokens = dnSearchBase.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            return "@" + string.Join(".", tokens);
        }

        

    }
    /// <summary>
    /// Form model for editing directory settings; Display names set the field labels.
    /// </summary>
    public class ADSettingsView
    {
        [Required]
        [Display(Name = "Host Address")]
        public string HostAddress { set; get; }
        [Required]
        public int Port { set; get; }
        [Display(Name = "Use SSL")]
        public bool UseSSL { set; get; }
        [Display(Name = "Manger Distinguished Name")]
        public string MangerDistinguishedName { set; get; }
        /// <summary>
        /// Marks the field as a password so the view renders it as a masked input.
        /// </summary>
        [Display(Name = "Manger Password")]
        [DataType(DataType.Password)]
        public string MangerPassword { set; get; }
        [Display(Name = "Base DN Search")]
        public string DnSearchBase { set; get; }
        [Display(Name = "User Search Base")]
        public string UserSearchBase { set; get; }
        [Required]
        [Display(Name = "User Identity Type")]
        public ActiveDirectoryIdentityType UserIdentityType { set; get; }
        [Required]
        [Display(Name = "Base DN For Group Search")]
        public string GroupDnSearchBase { set; get; }
        [Display(Name = "Admin Group Name")]
        public string AdminGroupName { set; get; }
        [Display(Name = "Supervisor Group Name")]
        public string SupervisorGroupName { set; get; }
        [Display(Name = "Agent Group Name")]
        public string AgentGroupName { set; get; }

    }
    /// <summary>
    /// Plain pair of a department's id and name.
    /// </summary>
    public class DepartmentInfo
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
