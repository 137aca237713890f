/*
 * The stores of the saved job: the job itself, its source credentials and its execution status,
 * each one XML file per job id under the data path.
 */
using CommonAPI;

namespace LocalOprations
{
    public class XmlJobStorageService
    {
        public void SaveJob(Job job)
        {
            XmlStore.Save(XmlStore.FilePath("Jobs", job.Id), job);
        }

        /// <summary>
        /// Null when no job is saved under this id.
        /// </summary>
        public Job GetJob(string jobId)
        {
            return XmlStore.Load<Job>(XmlStore.FilePath("Jobs", jobId));
        }
    }

    public class XmlJobCredentialStorageService
    {
        public void SaveCredentials(string jobId, Credential credential)
        {
            XmlStore.Save(XmlStore.FilePath("Credentials", jobId), credential);
        }

        public Credential GetCredentials(string jobId)
        {
            return XmlStore.Load<Credential>(XmlStore.FilePath("Credentials", jobId));
        }
    }

    /// <summary>
    /// The front end sets a job's status (for example Stopped) and the running back end reads it.
    /// </summary>
    public class XmlExecutionStatusService
    {
        public StatusEnum GetStatus(string jobId)
        {
            string path = XmlStore.FilePath("Status", jobId);
            return System.IO.File.Exists(path) ? XmlStore.Load<StatusEnum>(path) : StatusEnum.InProgress;
        }

        public void SetStatus(string jobId, StatusEnum status)
        {
            XmlStore.Save(XmlStore.FilePath("Status", jobId), status);
        }
    }

    public class CExecutionHandlerForBackend
    {
        private readonly XmlExecutionStatusService m_statusService;
        private readonly string m_jobId;

        public CExecutionHandlerForBackend(XmlExecutionStatusService statusService, string jobId)
        {
            m_statusService = statusService;
            m_jobId = jobId;
        }

        public StatusEnum GetCurrentJobStatus()
        {
            return m_statusService.GetStatus(m_jobId);
        }
    }
}
