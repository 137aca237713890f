/*
 * Copies one mapped user's task folders and tasks from a source Exchange mailbox into a
 * destination mailbox, walking the folder tree depth first. StartTaskMigration must run first,
 * because it fills the shared fields that every later step reads: job id, domain, session, both
 * credential sets and the execution handler. MigrateUser builds an authenticated service for each
 * side, wraps each in a TaskOperations, and starts the recursion at the mailbox root. Each folder
 * level matches destination folders by name, creating the missing ones. It copies that folder's
 * tasks through MigrateTasksInFolder and MigrateTasks, which skip items already recorded in
 * ItemsDb. Every level checks the job status and returns early on Stopped or Deactivated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using MOCommunicator;
using CommonAPI;
using System.Diagnostics;
using LocalOprations;

namespace EnumMailBox
{
    /// <summary>
    /// Holds per-job state, so one instance serves one job and user at a time; the private methods
    /// assume StartTaskMigration has already set every field.
    /// </summary>
    public class MigrateTask
    {
        /// <summary>
        /// Job id used for progress files, item records, logs and history; set from the Job in
        /// StartTaskMigration.
        /// </summary>
        private string m_JobId = "";
        /// <summary>
        /// Destination domain name; part of the ItemsDb key that tracks which source tasks were
        /// already copied.
        /// </summary>
        private string m_DomainName = "";
        private string m_SessionId = string.Empty;

        /// <summary>
        /// One progress writer shared by every recursion level, so all progress for the user goes
        /// through the same instance.
        /// </summary>
        private XmlFileProgressService m_objUserProgressService = new XmlFileProgressService();

        private Credentials SrcCred;
        private Credentials DesCred;

        /// <summary>
        /// Created in StartTaskMigration; every stop check reads the job status through it, so it
        /// must exist before MigrateUser runs.
        /// </summary>
        CExecutionHandlerForBackend m_objExecutionHandler;

        /// <summary>
        /// Per-folder cap on copied items under a Demo licence, compared with the count ItemsDb has
        /// already recorded for that source folder.
        /// </summary>
        int MAX_Item_DEMO = 25;

        ToolVersion m_licenseVersion;

        /// <summary>
        /// Stores the licence and job fields, builds both credential sets and the status handler,
        /// then runs MigrateUser. Token and service failures come back through
        /// errorForFetchingTasks; exceptions are logged or written to the console, never rethrown.
        /// </summary>
        public void StartTaskMigration(Job objJob, MappedUser user, ref string errorForFetchingTasks, ToolVersion licenseVersion)
        {
            try
            {
                m_licenseVersion = licenseVersion;

                XmlExecutionStatusService executionStatusService = new XmlExecutionStatusService();

                this.m_JobId = objJob.Id;
                this.m_DomainName = objJob.DesDomainName;
                this.m_SessionId = objJob.SessionId;

                DesCred = new Credentials
                {
                    TenantId = objJob.DestinationCredential.TenantId,
                    ClientId = objJob.DestinationCredential.ClientId,
                    ClientSecret = objJob.DestinationCredential.ClientSecret
                };

                SrcCred = new Credentials
                {
                    TenantId = objJob.SourceCredential.TenantId,
                    ClientId = objJob.SourceCredential.ClientId,
                    ClientSecret = objJob.SourceCredential.ClientSecret
                };

                m_objExecutionHandler = new CExecutionHandlerForBackend(executionStatusService, m_JobId);

                // Log name is the source user id followed by "Tasks", so each user's task run logs
                // separately within the job.
                LogGenerator logger = new LogGenerator(user.srcUserId + "Tasks", m_JobId);

                try
                {
                    MigrateUser(user, ref errorForFetchingTasks, logger);
                }
                catch (Exception exUser)
                {
                    logger.WriteLog("[Expection] in Migrate StartMigration forloop of User  of migrateContects" + "   " + exUser.Message + " ", 61, "StartTaskMigration");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in StartCalenderMigration: " + ex.Message);
            }
        }

        /// <summary>
        /// Token and service errors are signalled only through the ref string. After each call a
        /// non-empty value logs the failure and ends the method, so later steps never run with a
        /// missing service.
        /// </summary>
        public void MigrateUser(
            MappedUser objMappedUsers,
            ref string errorForFetchingTasks,
            LogGenerator logger
            )
        {
            try
            {
                string srcUserId = objMappedUsers.srcUserId;
                string desUserId = objMappedUsers.desUserId;

                // Initialize TokkenHandler instances for source and destination
                TokkenHandler srcTokkenHandler = new TokkenHandler(
                    SrcCred.TenantId,
                    SrcCred.ClientId,
                    SrcCred.ClientSecret,
                    logger);
                // The source token is requested before anything else, so a bad source credential
                // stops the user before any destination call is made.
                srcTokkenHandler.GetToken(ref errorForFetchingTasks);
                if (!string.IsNullOrEmpty(errorForFetchingTasks))
                {
                    logger.WriteLog("Failed to get source token: " + errorForFetchingTasks, 90, "MigrateUser");
                    return;
                }
                else
                {
                    // Cleared so the later checks react only to errors from the destination and
                    // source service calls.
                    errorForFetchingTasks = "";
                }

                TokkenHandler desTokkenHandler = new TokkenHandler(
                    DesCred.TenantId,
                    DesCred.ClientId,
                    DesCred.ClientSecret,
                    logger);
                // Get ExchangeService instances
                ExchangeService destinationService = desTokkenHandler.GetExchangeService(ref errorForFetchingTasks);
                if (!string.IsNullOrEmpty(errorForFetchingTasks))
                {
                    logger.WriteLog("Failed to get destination token: " + errorForFetchingTasks, 106, "MigrateUser");
                    return;
                }

                // The source service is built after the destination one and is checked the same
                // way.
                ExchangeService sourceService = srcTokkenHandler.GetExchangeService(ref errorForFetchingTasks);
                if (!string.IsNullOrEmpty(errorForFetchingTasks))
                {
                    logger.WriteLog("Failed to get source exchange service: " + errorForFetchingTasks, 114, "MigrateUser");
                    return;
                }

                // Build TaskOperations instances with the matching TokkenHandler and Service
                TaskOperations taskOps_src = new TaskOperations(sourceService, logger, srcTokkenHandler, this.m_objExecutionHandler);
                TaskOperations taskOps_des = new TaskOperations(destinationService, logger, desTokkenHandler, this.m_objExecutionHandler);

                // Paths start as the user ids and grow by "/" plus the lower-cased folder name at
                // each level; they are used only for progress and history.
                string SourceUserPath = objMappedUsers.srcUserId;
                string DestUserPath = objMappedUsers.desUserId;

                MigrateTaskFoldersRecursive(
                    taskOps_src,
                    taskOps_des,
                    srcUserId,
                    desUserId,
                    null,  // start at root
                    null,  // start at root
                    logger, SourceUserPath, DestUserPath);
            }
            catch (Exception ex)
            {
                // Copied into the ref string so the caller sees the failure as well as the log.
                errorForFetchingTasks = ex.Message;
                logger.WriteLog("Fatal Exception: " + ex.Message + " | StackTrace: " + ex.StackTrace, 156, "MigrateUser");
            }
        }

        /// <summary>
        /// Handles one folder level. It lists source children of currentSrcParentId (null means
        /// root), maps destination children by name, and for each source folder reuses or creates
        /// the destination folder. It copies that folder's tasks, then recurses with both folder
        /// ids as the new parents. The recursion ends when a level has no source folders or a fetch
        /// fails.
        /// </summary>
        private void MigrateTaskFoldersRecursive(
            TaskOperations srcService,
            TaskOperations desService,
            string srcUserId,
            string desUserId,
            string currentSrcParentId,
            string currentDesParentId,
            LogGenerator logger, string SrcPath, string DesPath)
        {
            try
            {
                string error = "";
                // The status object is built before the stop check but written only when the job
                // is still running.
                var status = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Uploading Folders", logger);
                var currState = this.m_objExecutionHandler.GetCurrentJobStatus();
                if (currState == StatusEnum.Stopped || currState == StatusEnum.Deactivated)
                {
                    return;
                }
                this.m_objUserProgressService.Write(status);

                // 1. Fetch task folders for current level
                var sourceFolders = srcService.GetTaskFolders(srcUserId, currentSrcParentId, ref error);

                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"Failed to fetch source task folders (Parent ID: {currentSrcParentId ?? "Root"}): {error}", 204, "MigrateTaskFoldersRecursive");
                    return;
                }

                // An empty level is the normal end of the recursion for a leaf folder.
                if (sourceFolders == null || sourceFolders.Count == 0)
                {
                    logger.WriteLog($"No task folders found at this level (Parent ID: {currentSrcParentId ?? "Root"})", 210, "MigrateTaskFoldersRecursive");
                    return;
                }

                logger.WriteLog($"Found {sourceFolders.Count} task folders at this level", 214, "MigrateTaskFoldersRecursive");

                // 2. Fetch destination task folders (only once)
                error = "";
                var desFolders = desService.GetTaskFolders(desUserId, currentDesParentId, ref error);

                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"Failed to fetch destination task folders: {error}", 222, "MigrateTaskFoldersRecursive");
                    return;
                }

                // 3. Build a dictionary of destination folder names to IDs (for fast lookup)
                var desFolderDict = new Dictionary<string, string>();
                if (desFolders != null && desFolders.Count > 0)
                {
                    foreach (var folder in desFolders)
                    {
                        try
                        {
                            string normalizedName = folder.DisplayName.Trim().ToLower();
                            if (!desFolderDict.ContainsKey(normalizedName))
                            {
                                desFolderDict.Add(normalizedName, folder.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.WriteLog($"Error processing destination folder for dictionary: {ex.Message}", 243, "MigrateTaskFoldersRecursive");
                        }
                    }
                }




                this.m_objUserProgressService.Write(status, true);

                // 4. For each source folder, check if exists at destination, create if not found, then recursively process
                foreach (var srcFolder in sourceFolders)
                {
                    try
                    {
                        FileProgressStatus folderProgress = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Processing folder: {srcFolder.DisplayName}", logger);
                        folderProgress.Type = "TaskFolders";
                        // Checked again per folder, so a stop request takes effect between sibling
                        // folders, not only between levels.
                        currState = this.m_objExecutionHandler.GetCurrentJobStatus();
                        if (currState == StatusEnum.Stopped || currState == StatusEnum.Deactivated)
                        {
                            return;
                        }

                        error = "";

                        // Normalized the same way as the dictionary keys, so matching ignores case
                        // and outer spaces. The lower-cased form is also what goes into the
                        // progress paths.
                        string folderName = srcFolder.DisplayName.Trim().ToLower();
                        string newFolderSrcPath = SrcPath + "/" + folderName;
                        string newFolderDestPath = DesPath + "/" + folderName;

                        string newDesFolderId = null;

                        // 1️⃣ Check if folder already exists in destination
                        if (desFolderDict.ContainsKey(folderName))
                        {
                            folderProgress.Status = "Duplicate";
                            // Folder exists - use existing ID
                            newDesFolderId = desFolderDict[folderName];
                            logger.WriteLog($"Info: Task folder already exists in destination: {srcFolder.DisplayName}", 286, "MigrateTaskFoldersRecursive");
                        }
                        else
                        {
                            // 2️⃣ Create new folder
                            FolderId newDesFolder = desService.CreateTaskFolder(
                                currentDesParentId,
                                srcFolder.DisplayName,
                                desUserId,
                                ref error);

                            if (!string.IsNullOrEmpty(error) || newDesFolder == null)
                            {
                                logger.WriteLog($"Error: Failed to create task folder '{srcFolder.DisplayName}'. Error: {error}", 299, "MigrateTaskFoldersRecursive");
                                folderProgress.Status = "Failed";
                                this.m_objUserProgressService.Write(folderProgress, true);
                                // On a failed create, this folder's tasks and its whole subtree
                                // are skipped, and the loop moves on to the next sibling.
                                continue;
                            }

                            newDesFolderId = newDesFolder.UniqueId;

                            // Added so a later source sibling with the same normalized name merges
                            // into this new folder. Source siblings "Work" and "WORK" give a
                            // single destination folder.
                            desFolderDict.Add(folderName, newDesFolderId);

                            logger.WriteLog($"Success: Created task folder '{srcFolder.DisplayName}'", 308, "MigrateTaskFoldersRecursive");
                        }
                        this.m_objUserProgressService.Write(folderProgress, true);

                        // 3️⃣ Migrate tasks inside this folder
                        MigrateTasksInFolder(
                            srcService,
                            desService,
                            srcUserId,
                            desUserId,
                            srcFolder.Id,
                            newDesFolderId,
                            logger, newFolderSrcPath, newFolderDestPath);

                        // 4️⃣ Process child folders (recursion)
                        MigrateTaskFoldersRecursive(
                            srcService,
                            desService,
                            srcUserId,
                            desUserId,
                            srcFolder.Id,          // current source folder becomes parent
                            newDesFolderId,        // current destination folder becomes parent
                            logger,
                            newFolderSrcPath,
                            newFolderDestPath);
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog($"Error: Exception processing task folder '{srcFolder.DisplayName}': {ex.Message}", 340, "MigrateTaskFoldersRecursive");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Error: Exception in MigrateTaskFoldersRecursive: {ex.Message}", 347, "MigrateTaskFoldersRecursive");
            }
            finally
            {
                // Runs even after an early return or exception, so a final status is always
                // attempted; any failure here is ignored.
                try
                {
                    var status = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Uploading Folders", logger);
                    this.m_objUserProgressService.Write(status, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Fetches the task list of one source folder, caps it under a Demo licence, and passes it
        /// to MigrateTasks with the destination id wrapped in a FolderId. It returns early on a
        /// stop, a fetch error or an empty folder.
        /// </summary>
        private void MigrateTasksInFolder(
            TaskOperations srcService,
            TaskOperations desService,
            string srcUserId,
            string desUserId,
            string srcFolderId,
            string desFolderId,
            LogGenerator logger, string SrcPath, string DesPath)
        {
            try
            {
                string error = "";
                var status = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Uploading Folders", logger);
                var currState = this.m_objExecutionHandler.GetCurrentJobStatus();
                if (currState == StatusEnum.Stopped || currState == StatusEnum.Deactivated)
                {
                    return;
                }
                this.m_objUserProgressService.Write(status);

                // Fetch tasks in the source folder
                var tasks = srcService.GetTaskItemsList(srcUserId, srcFolderId, ref error);

                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"Error: Failed to fetch tasks from folder (ID: {srcFolderId}). Error: {error}", 397, "MigrateTasksInFolder");
                    return;
                }

                if (tasks == null || tasks.Count == 0)
                {
                    logger.WriteLog($"Info: No tasks found in folder (ID: {srcFolderId})", 403, "MigrateTasksInFolder");
                    return;
                }

                logger.WriteLog($"Info: Found {tasks.Count} tasks in folder. Starting migration...", 407, "MigrateTasksInFolder");

                // Under Demo, the number of items ItemsDb already holds for this user pair and
                // source folder is subtracted from the cap. For example, with a cap of 25 and 18
                // recorded, a list of 40 tasks is cut to its first 7; with 25 or more recorded,
                // nothing is copied.
                if (m_licenseVersion == ToolVersion.Demo && m_licenseVersion == ToolVersion.Demo)
                {
                    ItemsDb itemsDb = new ItemsDb(this.m_DomainName, srcUserId, desUserId, TypeEnum.Tasks, srcFolderId, logger);
                    var itemCount = itemsDb.GetItemCount();
                    var remainingItems = this.MAX_Item_DEMO - itemCount;
                    if (remainingItems <= 0)
                    {
                        logger.WriteLog("Demo limit reached. No more items can be migrated.", 420, "MigrateTasksInFolder");
                        return;
                    }
                    // Limit the number of tasks to migrate to the remaining allowed items
                    tasks = tasks.Take(remainingItems).ToList();
                    logger.WriteLog($"Demo version limitation: Only migrating first 50 mails in folder (ID: {srcFolderId})", 426, "MigrateTasksInFolder");
                }

                this.m_objUserProgressService.Write(status, true);



                // Migrate each task
                MigrateTasks(
                    tasks,
                    srcFolderId,
                    new FolderId(desFolderId),
                    logger, srcService, desService, srcUserId, desUserId, SrcPath, DesPath);
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Error: Exception in MigrateTasksInFolder: {ex.Message}", 451, "MigrateTasksInFolder");
            }
            finally
            {
                // Always attempts a last status write for this folder; errors are ignored.
                try
                {
                    var status = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Uploading Folders", logger);
                    this.m_objUserProgressService.Write(status, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies tasks one at a time and counts each as Migrated, Skipped or Failed. Each task's
        /// source id is recorded in ItemsDb after a successful create, which is how reruns and the
        /// Demo count see earlier work. A history entry is added in the finally block whatever the
        /// outcome.
        /// </summary>
        private void MigrateTasks(List<TaskInfo> tasks, string sourceParentFolderId, FolderId destinationParentId, LogGenerator logger,
          TaskOperations srcService, TaskOperations desService, string srcUserId, string desUserId, string SrcPath, string DesPath)
        {
            // Created before the try so the finally block always has a status object to record in
            // history.
            FileProgressStatus fileProgress = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Processing Tasks", logger);
            fileProgress.Type = "Tasks";
            try
            {
                MigrationStats stats = new MigrationStats();
                // Keyed by domain, both user ids, type and source folder id, the same key
                // MigrateTasksInFolder uses for the Demo count.
                ItemsDb itemsDb = new ItemsDb(
                m_DomainName, srcUserId, desUserId, TypeEnum.Tasks, sourceParentFolderId, logger);

                // An empty list returns at once; the finally block still adds a history entry.
                if (tasks == null || tasks.Count == 0)
                {
                    return;
                }

                stats.Total = tasks.Count;
                fileProgress = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, $"migrating Tasks", logger);
                stats.Migrated = 0;
                m_objUserProgressService.Write(fileProgress);

                // Counts items since the last progress write. It reaches 6 after six items, and
                // the check before the seventh item writes stats and resets it, so progress is
                // written before items 7, 13, 19 and so on.
                int counter = 0;
                foreach (var taskInfo in tasks)
                {
                    try
                    {

                        if (counter > 5)
                        {
                            fileProgress = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, $"migrating Tasks", logger);
                            this.m_objUserProgressService.Write(fileProgress);
                            counter = 0;
                        }
                        counter++;

                        // Already-copied tasks are counted as Skipped before the stop check, so a
                        // rerun steps past them without extra calls.
                        if (itemsDb.ItemExists(taskInfo.Id))
                        {
                            stats.Skipped++;
                            continue;
                        }
                        // Check if stop is requested
                        var currState = this.m_objExecutionHandler.GetCurrentJobStatus();
                        if (currState == StatusEnum.Stopped || currState == StatusEnum.Deactivated)
                        {
                            return;
                        }

                        // Tasks without an id cannot be fetched or recorded, so they count as
                        // Skipped.
                        if (string.IsNullOrEmpty(taskInfo.Id))
                        {
                            logger.WriteLog("Warning: Skipping task because ID is null or empty.", 543, "MigrateTasks");
                            stats.Skipped++;
                            continue;
                        }

                        string error = "";

                        // Fetch full task content from source
                        var sourceTask = srcService.GetTaskContent(srcUserId, taskInfo.Id, ref error);

                        if (!string.IsNullOrEmpty(error) || sourceTask == null)
                        {
                            logger.WriteLog($"Error: Failed to fetch task details (ID: {taskInfo.Id}). Error: {error}", 557, "MigrateTasks");
                            stats.Failed++;
                            continue;
                        }

                        // Create task in target destination
                        error = "";
                        // The returned destination id string is the success signal; an empty id
                        // counts as a failure even when no error text is set.
                        var createdTask = desService.CreateTaskInTarget(sourceTask, destinationParentId, desUserId, ref error);

                        if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(createdTask))
                        {
                            logger.WriteLog($"Error: Failed to create task in destination (Source ID: {taskInfo.Id}). Error: {error}", 572, "MigrateTasks");
                            stats.Failed++;
                            continue;
                        }

                        stats.Migrated++;
                        logger.WriteLog($"Success: Task migrated. Source ID: {taskInfo.Id} | Subject: {taskInfo.Subject} | Destination ID: {createdTask}", 579, "MigrateTasks");
                        // Recorded only after a successful create, so failed tasks are tried again
                        // on the next run.
                        itemsDb.InsertItems(taskInfo.Id);
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog($"Error: Exception while migrating task (ID: {taskInfo.Id}): {ex.Message}", 586, "MigrateTasks");
                        stats.Failed++;
                        continue;
                    }
                }
                // Final counts are written once the loop ends; an early return on stop skips this
                // write.
                fileProgress = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, $"migrating Tasks", logger);
                m_objUserProgressService.Write(fileProgress, true);

            }
            catch (Exception)
            {
                logger.WriteLog($"Exception: Exception while migrating tasks of Folder:{SrcPath} of User {srcUserId} ", 601, "MigrateTasks");
            }
            finally
            {
                try
                {
                    // The history entry is marked Stopped only when the job status is Stopped at
                    // this point. Every other case, including Deactivated or an exception, takes
                    // the else branch.
                    MigrationHistoryService migrationHistoryService = new MigrationHistoryService(m_JobId, m_SessionId, TypeEnum.Tasks, desUserId);
                    if (this.m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                    {
                        fileProgress.Status = "Stopped";
                        migrationHistoryService.Add(fileProgress);
                    }
                    else
                    {
                        fileProgress.Status = " Completed";
                        migrationHistoryService.Add(fileProgress);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Tenant, client id and secret for one side's app sign-in; one instance each for source
        /// and destination.
        /// </summary>
        internal class Credentials
        {
            public string TenantId { get; set; }
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
        }
    }
}
