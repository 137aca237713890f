/*
 * The back end's start: `Backend <jobId>`, as the front end's scheduled task runs it. It loads the
 * saved job and its source credentials from the stores, reads the licence once, and runs what the
 * job selects: the mailbox migration (mail, calendar, contacts, tasks), the OneDrive backup and the
 * SharePoint backup, one after another.
 */
using System;
using System.Threading.Tasks;
using CommonAPI;
using EnumMailBox;
using EnumOneDrive;
using EnumSharePoint;
using LicenseApi;
using LocalOprations;

namespace Backend
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 1 || string.IsNullOrEmpty(args[0]))
            {
                Console.WriteLine("Usage: Backend <jobId>");
                return 1;
            }

            string jobId = args[0];
            Job objJob = new XmlJobStorageService().GetJob(jobId);
            if (objJob == null)
            {
                Console.WriteLine($"No saved job with id {jobId}");
                return 2;
            }

            // The credential store holds the source credential the front end verified for this job.
            Credential objCredential = new XmlJobCredentialStorageService().GetCredentials(jobId);
            if (objCredential != null)
                objJob.SourceCredential = objCredential;

            LogGenerator logger = new LogGenerator("Backend", jobId);
            ToolVersion version = new LicenseController(AllConstants.toolId, "Office 365 Backup").GetLicenceStatus(15);
            logger.WriteLog($"Job {jobId} started, licence {version}", "Main");

            new MigrateMailBox().StartMigration(objJob, logger, version, new LicenseApiClient());
            if (objJob.isOneDriveSelected)
                await new OneDriveEnurum().startBackup(objJob, logger);
            if (objJob.isSitesSelected)
                await new MigrationSharePoint().startBackup(objJob, logger);

            logger.WriteLog($"Job {jobId} ended", "Main");
            return 0;
        }
    }
}
