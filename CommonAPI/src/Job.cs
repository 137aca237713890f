/*
 * The saved backup or migration job and the records it carries: the tenant credentials, the mapped
 * mailbox users and the selected OneDrive users, mailboxes and sites. The front end fills it and
 * the stores keep it as XML, so every member is a plain read/write property.
 */
using System.Collections.Generic;

namespace CommonAPI
{
    public class Job
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SessionId { get; set; }
        public string DesDomainName { get; set; }
        public string DestinationPath { get; set; }
        public Credential SourceCredential { get; set; }
        public Credential DestinationCredential { get; set; }
        public bool isMailBoxSelected { get; set; }
        public bool isEmailSelected { get; set; }
        public bool isContactsSelected { get; set; }
        public bool isCalendarSelected { get; set; }
        public bool isTasksSelected { get; set; }
        public bool isOneDriveSelected { get; set; }
        public bool isSitesSelected { get; set; }
        public List<UserMapping> UserMappingList { get; set; } = new List<UserMapping>();
        public List<Items> OneDriveUsersList { get; set; } = new List<Items>();
        public List<Items> MailBoxUsersList { get; set; } = new List<Items>();
        public List<Items> SitesList { get; set; } = new List<Items>();
    }

    /// <summary>
    /// App credentials of one tenant; Domain is its default domain, filled once it is verified.
    /// </summary>
    public class Credential
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Domain { get; set; }
    }

    /// <summary>
    /// One source mailbox and the destination mailbox it is migrated into.
    /// </summary>
    public class UserMapping
    {
        public MappingUser SourceUser { get; set; }
        public MappingUser DestinationUser { get; set; }
    }

    public class MappingUser
    {
        public string UserId { get; set; }
        public bool isMail { get; set; }
    }

    /// <summary>
    /// One selected user or site; driveId and folderId narrow a site to one folder of one drive.
    /// </summary>
    public class Items
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool isSelected { get; set; }
        public string driveId { get; set; }
        public string folderId { get; set; }
        public string fileId { get; set; }
    }
}
