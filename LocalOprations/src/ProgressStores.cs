/*
 * The stores a running job reports into: the latest progress record per user, the status of each
 * user or site per type, and the history of finished folders.
 */
using System;
using System.Collections.Generic;
using CommonAPI;

namespace LocalOprations
{
    public class XmlFileProgressService
    {
        /// <summary>
        /// Keeps the latest record in Progress/<jobId>/<userId>.xml; isFinal marks the record that
        /// closes a step and is written the same way.
        /// </summary>
        public void Write(FileProgressStatus status, bool isFinal = false)
        {
            status.LastUpdated = DateTime.UtcNow;
            XmlStore.Save(XmlStore.FilePath(System.IO.Path.Combine("Progress", status.JobId ?? ""), status.UserId), status);
        }

        public static FileProgressStatus InitProgressStatus(string userId, string jobId, MigrationStats stats, string srcPath, string desPath, string status, LogGenerator logger)
        {
            return new FileProgressStatus
            {
                JobId = jobId,
                UserId = userId,
                SourcePath = srcPath,
                DestinationPath = desPath,
                Status = status,
                LastUpdated = DateTime.UtcNow,
                Total = stats.Total,
                Migrated = stats.Migrated,
                Failed = stats.Failed,
                Skipped = stats.Skipped
            };
        }
    }

    /// <summary>
    /// The status of one user or site for one type of data.
    /// </summary>
    public class UserMappingStatus
    {
        public string UserId { get; set; }
        public TypeEnum Type { get; set; }
        public StatusEnum Status { get; set; }
        public string Remark { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// The job's selected items and the status of each, kept together in one file.
    /// </summary>
    public class UserMappingRecord
    {
        public List<Items> Items { get; set; } = new List<Items>();
        public List<UserMappingStatus> Statuses { get; set; } = new List<UserMappingStatus>();
    }

    public class XmlUserMappingService
    {
        /// <summary>
        /// One record per user and type: a later status replaces the earlier one.
        /// </summary>
        public void UpdateStatus(string jobId, string userId, TypeEnum type, StatusEnum status, string remark = null)
        {
            XmlStore.Update<UserMappingRecord>(XmlStore.FilePath("UserMapping", jobId), record =>
            {
                record.Statuses.RemoveAll(s => s.UserId == userId && s.Type == type);
                record.Statuses.Add(new UserMappingStatus { UserId = userId, Type = type, Status = status, Remark = remark, LastUpdated = DateTime.UtcNow });
            });
        }

        public void Write(string jobId, List<Items> items)
        {
            XmlStore.Update<UserMappingRecord>(XmlStore.FilePath("UserMapping", jobId), record => record.Items = items);
        }
    }

    public class MigrationHistoryService
    {
        private readonly string m_jobId;
        private readonly string m_sessionId;
        private readonly TypeEnum m_type;
        private readonly string m_desUserId;

        public MigrationHistoryService(string jobId, string sessionId, TypeEnum type, string desUserId)
        {
            m_jobId = jobId;
            m_sessionId = sessionId;
            m_type = type;
            m_desUserId = desUserId;
        }

        /// <summary>
        /// Appends one entry to History/<jobId>.xml.
        /// </summary>
        public void Add(FileProgressStatus status)
        {
            XmlStore.Update<List<MigrationHistoryEntry>>(XmlStore.FilePath("History", m_jobId), history =>
                history.Add(new MigrationHistoryEntry { SessionId = m_sessionId, Type = m_type, DesUserId = m_desUserId, Progress = status }));
        }
    }

    public class MigrationHistoryEntry
    {
        public string SessionId { get; set; }
        public TypeEnum Type { get; set; }
        public string DesUserId { get; set; }
        public FileProgressStatus Progress { get; set; }
    }

    /// <summary>
    /// The tenant accounts the front end has verified, one file per role.
    /// </summary>
    public class CredentialXmlRepository
    {
        private readonly string m_path;

        public CredentialXmlRepository(EnumDomainRole role)
        {
            m_path = XmlStore.FilePath("Accounts", role.ToString());
        }

        public List<Credential> ReadAll()
        {
            return XmlStore.Load<List<Credential>>(m_path) ?? new List<Credential>();
        }

        /// <summary>
        /// A credential of the same tenant replaces the saved one.
        /// </summary>
        public void Write(Credential credential)
        {
            XmlStore.Update<List<Credential>>(m_path, list =>
            {
                list.RemoveAll(c => c.TenantId == credential.TenantId);
                list.Add(credential);
            });
        }
    }
}
