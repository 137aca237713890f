/*
 * Runs a backup job that copies each selected site's document libraries to a local folder.
 * startBackup reads the licence, builds the source credentials and a stop-aware execution handler,
 * then for each site checks licence and module state, honours a stop request and hands the site to
 * MigrateSite on a background task. MigrateSite gets an access token, lists the site's drives and
 * calls ProcessFolder for each drive, which walks folders recursively, applies trial or storage
 * limits and downloads files in chunks. One FileProgressStatus object per site is changed and
 * rewritten as each folder and file is reached, and site outcomes go to the mapping service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MOCommunicator;
using CommonAPI;
using static MOCommunicator.SitesOperations;
using LicenseApi;
using RestSharp;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using LocalOprations;
namespace EnumSharePoint
{
    /// <summary>
    /// Holds per-job state: each call to startBackup overwrites the session, job id, credentials
    /// and execution handler used by the other methods.
    /// </summary>
    public class MigrationSharePoint
    {
        /// <summary>
        /// Empty until startBackup fills it from the job, so MigrateSite must only run after that
        /// step.
        /// </summary>
        private Credentials m_SrcCred = new Credentials();
        private LicenseController m_LicController ;
        private int m_ToolId = 33;
        private int m_ModuleId = 35;
        private string m_ModuleName = "SharePoint Backup";
        private readonly string m_ToolName = "Solrevo Office 365 Backup";


        /// <summary>
        /// Stays Demo until startBackup reads the licence. ProcessFolder uses it to choose between
        /// the trial per-folder limits and the storage quota check.
        /// </summary>
        private ToolVersion m_ToolVersion = ToolVersion.Demo;
        private const int MAX_ITEMS_DEMO = 50;
        private const long MAX_SIZE_DEMO = 50L * 1024 * 1024;

        private readonly int m_chunkSize = 10 * 1024 * 1024; // 10 MB
        private bool m_DrivePermissionMigrationSelected = true;

        private string m_SessionId = string.Empty;
        private XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        private DemoLimitManager m_demoLimitManager =new DemoLimitManager(MAX_ITEMS_DEMO, MAX_SIZE_DEMO);
        private bool m_DemMaxFileLimitReached = false;
        private CExecutionHandlerForBackend m_objExecutionHandler;
        /// <summary>
        /// Three slots. Each site takes one before its task starts, and the task's finally returns
        /// it, so a failing site cannot leave a slot held.
        /// </summary>
        private Semaphore m_SemaphoreForSitesControl = new Semaphore(3, 3);
        private string m_jobId = "";
        private XmlUserMappingService objMappingService = new XmlUserMappingService();
        /// <summary>
        /// Last error text from MigrateSite or ProcessFolder. It is shared across sites and
        /// overwritten by each failure.
        /// </summary>
        private string remark = "";
        public async Task startBackup(Job objJob, LogGenerator objlogger)
        {
            try
            {
            m_LicController = new LicenseController(m_ToolId, m_ToolName);
            // The licence is read once per job, and every site is judged against this one value.
            m_ToolVersion = m_LicController.GetLicenceStatus(15);
            
            // A missing destination is only logged, and the job goes on.
            if (objJob.DestinationPath == null)
                objlogger.WriteLog("Localpath is not selected ", 68, "startBackup");
         
         
         m_SessionId = objJob.SessionId;
            m_jobId = objJob.Id;
            m_SrcCred = new Credentials
            {
                TenantId = objJob.SourceCredential.TenantId,
                ClientId = objJob.SourceCredential.ClientId,
                ClientSecret = objJob.SourceCredential.ClientSecret
            };

            var executionStatusService = new XmlExecutionStatusService();
            CExecutionHandlerForBackend executionHandler = new CExecutionHandlerForBackend(executionStatusService, objJob.Id);
            // Kept in a field so that ProcessFolder can check for a stop request each time it
            // enters a folder.
            m_objExecutionHandler = executionHandler;

            var tasks = new List<Task>();
            for (int si = 0; si < objJob.SitesList.Count; si++)
            {
                var site = objJob.SitesList[si];
                // An expired trial marks this site with TypeEnum.all and returns on the first
                // site, so no site is backed up.
                if(m_ToolVersion == ToolVersion.DemoExpired){
                            objMappingService.UpdateStatus(m_jobId, site.Id, TypeEnum.all, StatusEnum.Stopped, "Demo Experied");
                            return;
                }
                    // Paid licences only: a module that is NotSubscribed or Demo ends the whole
                    // job, while an item that cannot be added skips just this site.
                    if(m_ToolVersion != ToolVersion.Demo)
                    { if (m_LicController.GetModuleStatus(m_ModuleId, m_ModuleName) == ModuleStatus.NotSubscribed)
                    {
                        objMappingService.UpdateStatus(m_jobId, site.Id, TypeEnum.all, StatusEnum.Stopped, "Not subscribed");
                        return;
                    }
                    if (m_LicController.GetModuleStatus(m_ModuleId, m_ModuleName) == ModuleStatus.Demo)
                    {
                        objMappingService.UpdateStatus(m_jobId, site.Id, TypeEnum.all, StatusEnum.Stopped, "Modele Experied");
                        return;
                    }
                        string remark = "";
                        if (m_LicController.GetItemStatusOnAddItem(m_ModuleId, m_ModuleName, site.Id, out remark) == ItemStatus.NotAdded)
                            continue;
                   

                }
                    
                    // Checked before each site starts. A site that is already running is halted by
                    // the same check inside ProcessFolder.
                    if (executionHandler.GetCurrentJobStatus() == StatusEnum.Stopping)
                    {
                    System.Console.Write("stpop lofic");
                        objMappingService.UpdateStatus(m_jobId, site.Id, TypeEnum.specified, StatusEnum.Stopped, "stopped by user");
                        return; // ✅ Stop execution
                    }
                    // One status object per site, passed by reference to MigrateSite and every
                    // ProcessFolder call. Those calls overwrite FileName, SourcePath and FileSize
                    // as they go.
                    var initialStatus = new FileProgressStatus
                {
                    JobId = m_jobId,
                    UserId = site.Id,
                    FileId = "",
                    FileName = "",
                    SourcePath= $"SharePoint Site: {site.Id}",
                    DestinationPath = objJob.DestinationPath,
                    Status = "Running",
                    LastUpdated = DateTime.UtcNow,
                    Type = "Site"
                };
                // Blocks while all three slots are held.
                m_SemaphoreForSitesControl.WaitOne();
                var task = Task.Run(async () =>
                {

                    try
                    {
                        SiteMapping siteMapping = new SiteMapping()
                        {
                            Id = site.Id,
                            desitnationPath = objJob.DestinationPath,
                            driveId = site.driveId,
                            folderId = site.folderId,
                            fileId = site.fileId
                        };
                        await MigrateSite(siteMapping, objlogger, initialStatus);
                        // Reached whenever MigrateSite returns. A site it or ProcessFolder marked
                        // failed or stopped no longer reads "Running" and keeps that status.
                        if (initialStatus.Status == "Running")
                            objMappingService.UpdateStatus(m_jobId, siteMapping.Id, TypeEnum.specified, StatusEnum.Completed, null);
                        fileProgressStatusService.Write(initialStatus);
                    }
                    finally
                    {
                        // The finally writes Done after Completed, so Done is the last status
                        // recorded for the site, unless it was marked failed or stopped.
                        string remark = "Finally done Backup";
                        fileProgressStatusService.Write(initialStatus, true);
                        // 🔥 This will run even if exception occurs

                        if (initialStatus.Status == "Running")
                            objMappingService.UpdateStatus(objJob.Id, site.Id, TypeEnum.specified, StatusEnum.Done, remark);
                        m_SemaphoreForSitesControl.Release();


                    }
                });
                // Waiting here means each site finishes before the next iteration takes a slot.
                // Sites therefore run one after another, and WhenAll below only sees tasks that
                // have already finished.
                task.Wait();
                fileProgressStatusService.Write(initialStatus, true);
                tasks.Add(task);


            }

            // ✅ Wait for ALL parallel backup tasks to complete
            if (tasks.Count > 0)
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                // Logged and passed on, so the caller sees the job fail.
                objlogger.WriteLog($"Fatal error: {ex.Message}", 203, "startBackup");
                throw;
            }




        }

        public async Task MigrateSite(SiteMapping site, LogGenerator logger, FileProgressStatus initialStatus)
        {
            try
            {
                // Replaces the logger passed in with one named after the site, so each site's
                // entries are written separately.
                logger = new LogGenerator($"{site.Id} Site", "");
                TokkenHandler objTokenHandler = new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger);
                string tokenError = "";
                // One token per site, reused for every drive listing, folder listing and download
                // of that site.
                string token = objTokenHandler.GetToken(ref tokenError);
                if (!string.IsNullOrEmpty(tokenError))
                {
                    logger.WriteLog($"[Error]: Failed to get token {tokenError}", 228, "MigrateSite");
                    initialStatus.Status = "failed";
                    objMappingService.UpdateStatus(m_jobId, site.Id, TypeEnum.specified, StatusEnum.failed, tokenError);
                    return;
                }

                var sitesApi = new MOCommunicator.SitesOperations();
               
                // List Document Libraries
                var docs = await sitesApi.GetDrivesAsync(token, site.Id);

                if (docs == null || docs.Count == 0)
                {
                    logger.WriteLog("No drives found", 238, "MigrateSite");
                    initialStatus.Status = "failed";
                    objMappingService.UpdateStatus(m_jobId, site.Id, TypeEnum.specified, StatusEnum.failed, "No drives found");
                    return;
                }

                string destinationSiteParent = site.desitnationPath;

                // The last path segment becomes the local site folder, for example
                // "host/sites/hr/" trims to "host/sites/hr" and yields "hr".
                string siteName = site.Id.TrimEnd('/').Split('/').Last();

                // Built once per site, so all its drives share one timestamp folder, giving for
                // example Dest/sites_backup_2024-01-05_10-30-00/hr/Documents.
                string backupFolderName = "sites_backup_"+DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                foreach (var doc in docs)
                {
                    if (string.IsNullOrEmpty(doc.Item1))
                    {
                        logger.WriteLog("DriveId empty, skipping...", 249, "MigrateSite");
                        continue;
                    }

                    // A mapping that names both a drive and a folder backs up that drive alone.
                    if (site.driveId != null && site.folderId != null && doc.Item1 != site.driveId)
                        continue;

                    string driveLocalPath = GetSafePath(Path.Combine(destinationSiteParent, backupFolderName, siteName), doc.Item2);

                    if (!Directory.Exists(driveLocalPath))
                        Directory.CreateDirectory(driveLocalPath);

                    logger.WriteLog($"Processing Drive: {doc.Item2}", 263, "MigrateSite");
                    // When the mapping names both a drive and a folder, that folder is backed up
                    // into the drive's local folder. Otherwise each drive is walked from "root".
                    if (site.driveId != null && site.folderId != null)
                    {
                        await ProcessFolder(token, site.Id, site.driveId, site.folderId, driveLocalPath, logger, initialStatus);
                    }
                    else
                    {
                        await ProcessFolder(token, site.Id, doc.Item1, "root", driveLocalPath, logger, initialStatus);
                    }
                    


                }
            }
            catch (Exception ex)
            {
                // Any exception in the site marks it failed here and is not rethrown; startBackup
                // then leaves that status in place.
                remark = ex.ToString();
                initialStatus.Status = "failed";
                objMappingService.UpdateStatus(m_jobId, site.Id, TypeEnum.specified, StatusEnum.failed, remark);
                logger.WriteLog($"Fatal error: {ex.Message}", 286, "MigrateSite");
            }
        }


        private async Task ProcessFolder(string token, string siteid, string driveId, string folderId, string localPath, LogGenerator logger, FileProgressStatus initialStatus, string logicalPath = "")
        {

            try
            {
                // Checked on entry to every folder, so a stop takes effect at the next folder
                // boundary and not in the middle of a file.
                if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopping)
                {
                    initialStatus.Status = "Stopped";
                    objMappingService.UpdateStatus(m_jobId, siteid, TypeEnum.specified, StatusEnum.Stopped, "stopped by user");
                    return; // ✅ Stop execution
                }
                fileProgressStatusService.Write(initialStatus, true);
                var sitesApi = new MOCommunicator.SitesOperations();
                var items = await sitesApi.GetSharePointItemsAsync(token, siteid, driveId, folderId);

                // Counts files reached in this folder only and restarts at zero for each subfolder
                // call.
                int count= 0;
                foreach (var item in items)
                {
                    // Top-level items use their bare name. Deeper items append their name to the
                    // parent's logical path with a fixed separator string.
                    string documentLogicalPath = string.IsNullOrEmpty(logicalPath) ? item.Name : $"{logicalPath}//?//{item.Name}";

                    if (item.IsFolder)
                    {
                        // SourcePath is set to the parent's logical path, not the folder's own
                        // path.
                        initialStatus.SourcePath = logicalPath;
                        initialStatus.FileSize = item.Size.ToString();
                        initialStatus.FileName = item.Name;
                        fileProgressStatusService.Write(initialStatus);
                        string folderPath = GetSafePath(localPath, item.Name);
                        if (!Directory.Exists(folderPath))
                            Directory.CreateDirectory(folderPath);

                        logger.WriteLog($"Folder: {documentLogicalPath}", 347, "ProcessFolder");
                        await ProcessFolder(token, siteid, driveId, item.Id, folderPath, logger, initialStatus, documentLogicalPath );
                    }
                    else
                    {
                        string stopremark = "";
                        // Trial example: files are counted before the size test, so a folder's
                        // 21st file finds count at 20 and ends the loop. A 30 MB file still uses
                        // up one of the twenty without being downloaded. Paid versions skip any
                        // file for which the licence reports no storage left.
                        if (m_ToolVersion == ToolVersion.Demo)
                        {
                            if (count > 19)
                                break;
                            count++;
                            if (item.Size > 20L * 1024 * 1024)
                                continue;
                            
                        }
                        else if (m_ToolVersion != ToolVersion.Demo && !m_LicController.isStorageAvailable(m_ModuleId, m_ModuleName, siteid, item.Size,out stopremark ))
                            continue;
                        initialStatus.FileName = item.Name;
                        initialStatus.SourcePath = logicalPath;
                        initialStatus.FileSize = item.Size.ToString();
                        fileProgressStatusService.Write(initialStatus);

                        string filePath = GetSafePath(localPath, item.Name);

                        logger.WriteLog($"Downloading: {documentLogicalPath}", 386, "ProcessFolder");
                        bool done = false;

                        try
                        {
                            // The shared status object is passed in so the download can report
                            // progress into the same record.
                            await sitesApi.DownloadLargeFileInChunks(
                                    token, driveId, item.Id, filePath, item.Size, initialStatus);
                            
                            done = true;
                            // Storage is charged only after a download completes, using the item's
                            // listed size.
                            m_LicController.UpdateStorage(m_ModuleId, m_ModuleName, siteid, item.Size,out stopremark);

                        }
                        catch (Exception ex)
                        {
                            // A failed file is logged and the loop moves on to the next item.
                            logger.WriteLog($"Error downloading file {documentLogicalPath}: {ex.Message}", 398, "ProcessFolder");
                            done = false;
                        }

                        logger.WriteLog(done ? $"Download PASSED: {documentLogicalPath}" : $"Download FAILED: {documentLogicalPath}", 402, "ProcessFolder");

                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while listing or walking this folder marks the whole site failed. The
                // calling ProcessFolder still continues with the remaining sibling items.
                remark = ex.ToString();
                initialStatus.Status = "failed";
                objMappingService.UpdateStatus(m_jobId, siteid, TypeEnum.specified, StatusEnum.failed, remark);
                logger.WriteLog($"Error in folder processing at {logicalPath}: {ex.Message}", 410, "ProcessFolder");
            }
            finally
            {
                // Runs after every folder, successful or not, so the stored progress reflects the
                // latest file or folder touched.
                fileProgressStatusService.Write(initialStatus, true);

            }


        }


        /// <summary>
        /// Example on Windows: parent "C:\b" and child "a:b" gives "\\?\C:\b\a_b". Results are fed
        /// back in as parents for subfolders.
        /// </summary>
        private string GetSafePath(string parentPath, string childName)
        {
            string safeName = Sanitize(childName);
            string full = Path.Combine(Path.GetFullPath(parentPath), safeName);

            // The "\\?\" prefix lets Windows accept paths beyond the usual length limit. The check
            // stops a path that already carries the prefix, such as one passed back in as a
            // parent, from getting it twice.
            if (OperatingSystem.IsWindows() && !full.StartsWith(@"\\?\"))
                full = @"\\?\" + full;

            return full;
        }

        /// <summary>
        /// Replaces each character the platform rejects in file names with '_'. Names that differ
        /// only in such characters map to the same local name.
        /// </summary>
        private string Sanitize(string input)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                input = input.Replace(c, '_');

            return input;
        }




    }

    /// <summary>
    /// Source tenant and app credentials used to request the token in MigrateSite.
    /// </summary>
    internal class Credentials
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
    /// <summary>
    /// One selected site for MigrateSite. driveId and folderId must both be set to restrict the
    /// backup to that folder; otherwise drive roots are used.
    /// </summary>
    public class SiteMapping
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string desitnationPath { get; set; }
        public string driveId { get; set; }
        public string folderId { get; set; }
        public string fileId { get; set; }
        public StatusEnum Status { get; set; }
    }
    public class ItemDetails
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public long Size { get; set; }
    }
}
