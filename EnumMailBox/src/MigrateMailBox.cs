/*
 * Copies a user's mail folder tree and messages between two tenants, then hands calendar, contacts
 * and tasks to their own migrators. StartMigration checks each mapped user against the licence,
 * then starts one MigrateUser task per user and blocks until all of them end. MigrateUser gets a
 * token for each tenant and walks the folders through MigrateMailFoldersRecursive. That walk
 * matches or creates each destination folder and starts a MigrateMessagesInFolder task for it.
 * Each folder's messages go through MigrateMails, which runs DownloadMails and UploadMails as
 * producer and consumer over a shared queue, ended by a null sentinel. The job-wide fields are set
 * once in StartMigration before any task starts, and every level polls the execution handler for a
 * stop.
 */
using CommonAPI;
using LocalOprations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EnumMailBox
{
    /// <summary>
    /// One instance serves one job. StartMigration must run first, because it fills the credential,
    /// flag, job and handler fields that every user and folder task reads.
    /// </summary>
    public class MigrateMailBox
    {
        private const int MAX_User_DEMO = 1;
        /// <summary>
        /// Per-folder item cap in the demo version. It is counted against the items ItemsDb already
        /// records for that source folder, so a folder with 10 recorded items can take 15 more.
        /// </summary>
        private const int MAX_Item_DEMO = 25;

        /// <summary>
        /// Set in StartMigration. Commercial triggers the per-user server licence check, and Demo
        /// triggers the single-user rule and the per-folder item cap.
        /// </summary>
        private ToolVersion m_licenseVersion;

        /// <summary>
        /// App credentials for one tenant, copied from the job's source or destination credential
        /// and used by MigrateUser to build token handlers.
        /// </summary>
        internal class Credentials
        {
            public string TenantId { get; set; }
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
        }

        /// <summary>
        /// SrcCred and DesCred are assigned once, before any user task starts, and are only read
        /// afterwards by the concurrent MigrateUser tasks.
        /// </summary>
        private Credentials SrcCred;
        private Credentials DesCred;
        /// <summary>
        /// Polled for Stopped or Cancelled before each user, folder, message list, downloaded item
        /// and upload pass, so a stop takes effect at the next such check.
        /// </summary>
        CExecutionHandlerForBackend m_objExecutionHandler;
        private string m_JobId = "";
        /// <summary>
        /// Passed to every ItemsDb, so the records of copied items are keyed by destination domain,
        /// both user ids and the source folder.
        /// </summary>
        private string m_DesDomainName = "";
        /// <summary>
        /// A single progress writer shared by all user, folder and upload tasks of the job.
        /// </summary>
        private XmlFileProgressService m_objUserProgressService = new XmlFileProgressService();
        /// <summary>
        /// Allows at most three users to migrate at once. Extra user tasks are started anyway but
        /// block in MigrateUser on WaitOne until a running user releases its permit in the finally
        /// block.
        /// </summary>
        private Semaphore m_objUserSemaphore = new Semaphore(3, 3); // For migrating users in parallel
        /// <summary>
        /// The four selection flags are copied from the job before any user task is started, and
        /// each MigrateUser reads them to decide which areas to copy.
        /// </summary>
        private volatile bool m_isEmailMigration = false;
        private volatile bool m_isContactsMigration = false;
        private volatile bool m_isCalendarMigration = false;
        private volatile bool m_isTasksMigration = false;

        /// <summary>
        /// Kept so the calendar, contacts and task migrators get the whole job, and so MigrateMails
        /// can read the session id for history records.
        /// </summary>
        private Job m_objJob;
        /// <summary>
        /// Blocks the caller until every started user task has finished. A job without the mailbox
        /// selected returns at once and changes no state.
        /// </summary>
        public void StartMigration(Job objJob, LogGenerator logger, ToolVersion licenseVersion, LicenseApiClient licenseApiClient)
        {
            var tasks = new List<Task>();

            try
            {
                if (!objJob.isMailBoxSelected)
                {
                    logger.WriteLog("Mailbox was not selected", "StartMigration");
                    return;
                }
                m_licenseVersion = licenseVersion;
                var executionStatusService = new XmlExecutionStatusService();
                m_DesDomainName = objJob.DesDomainName;
                m_JobId = objJob.Id;

                DesCred = new Credentials()
                {
                    TenantId = objJob.DestinationCredential.TenantId,
                    ClientId = objJob.DestinationCredential.ClientId,
                    ClientSecret = objJob.DestinationCredential.ClientSecret
                };

                SrcCred = new Credentials()
                {
                    TenantId = objJob.SourceCredential.TenantId,
                    ClientId = objJob.SourceCredential.ClientId,
                    ClientSecret = objJob.SourceCredential.ClientSecret
                };

                // The handler is bound to this job's id, so status polls everywhere report this
                // job's stop or cancel.
                m_objExecutionHandler = new CExecutionHandlerForBackend(executionStatusService, m_JobId);
                try
                {
                    m_isEmailMigration = objJob.isEmailSelected;
                    m_isContactsMigration = objJob.isContactsSelected;
                    m_isCalendarMigration = objJob.isCalendarSelected;
                    m_isTasksMigration = objJob.isTasksSelected;
                    m_objJob = objJob;
                    for (int i = 0; i < objJob.UserMappingList.Count; i++)
                    {
                        try
                        {
                            // Users whose source is not flagged for mail are skipped without any
                            // licence check.
                            if (!objJob.UserMappingList[i].SourceUser.isMail)
                            {
                                continue;
                            }
                            MappedUser objMappedUsers = new MappedUser
                            {
                                srcUserId = objJob.UserMappingList[i].SourceUser.UserId,
                                desUserId = objJob.UserMappingList[i].DestinationUser.UserId
                            };
                            // The licence server call is made synchronously through Result, once
                            // per user. LimitExceeded breaks the loop, so this user and all later
                            // ones are not started, while users already started still run and are
                            // waited on below.
                            if (m_licenseVersion == ToolVersion.Commercial)
                            {
                                ItemStatus status = licenseApiClient.AddUserMailStatus(
                                AllConstants.machineGuid, AllConstants.toolId.ToString(), AllConstants.MailModuleId.ToString(), objMappedUsers.srcUserId).Result;
                                if (status == ItemStatus.LimitExceeded)
                                {
                                    logger.WriteLog($"User license limit excced. Status: {status}", "StartMigration");
                                    break;
                                }
                            }
                            // Only one source user is ever migrated in the demo version. When the
                            // stored demo id is "Empty", the current user is saved as the demo
                            // user and proceeds. Later, any other user is skipped. For example,
                            // with users A then B on a first run, A is saved and copied and B is
                            // skipped.
                            if (licenseVersion == ToolVersion.Demo)
                            {
                                string demoUserId = DemoUserTrack.DemoUserIdMailRetrive();
                                if (demoUserId == "Empty")
                                {
                                    DemoUserTrack.DemoUserIDMailSave(objMappedUsers.srcUserId);
                                }
                                else if (demoUserId != objMappedUsers.srcUserId)
                                {
                                    logger.WriteLog($"Demo limit reached. Skipping user {objMappedUsers.srcUserId} as demo user is {demoUserId}.", "StartMigration");
                                    continue;
                                }
                            }
                            // The stop check runs before each user is launched. The return still
                            // passes through the finally below, so users already started are
                            // waited on.
                            StatusEnum currentStatus = m_objExecutionHandler.GetCurrentJobStatus();
                            if (currentStatus == StatusEnum.Stopped || currentStatus == StatusEnum.Cancelled)
                                return;

                            // objMappedUsers is declared inside the loop body, so each task's
                            // lambda captures its own user pair.
                            Task task = Task.Run(() => MigrateUser(objMappedUsers));
                            tasks.Add(task);
                        }
                        catch (Exception e) { }
                    }
                }
                catch (Exception e)
                {
                    logger.WriteLog("Expection in Migrate Mail Messages StartMigration for loop " + e.Message + " ", "StartMigration");
                }
                finally
                {
                    try
                    {
                        // MigrateUser catches its own exceptions, so this wait mostly just holds
                        // StartMigration open until the last user task is done.
                        Task.WhenAll(tasks).Wait(); // Wait for all tasks before ending migration
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Runs on a pool thread for one user. The user's status goes to NotStarted, then
        /// InProgress once a user permit is held, then to a final value in the finally block. That
        /// final status depends on the four per-area error strings and the job status.
        /// </summary>
        private void MigrateUser(MappedUser objMappedUsers)
        {
            // This logger is used only until it is replaced below with the MailBox-suffixed one,
            // for example if the first status update throws.
            LogGenerator logger = new LogGenerator(objMappedUsers.srcUserId + "Mails", m_JobId);
            XmlUserMappingService objMappingService = new XmlUserMappingService();
            var taskList = new List<Task>();
            // A per-user limit of three concurrent folder message tasks. The recursion acquires a
            // permit before starting each task, and MigrateMessagesInFolder releases it in its
            // finally block.
            Semaphore objSemaphoreForFoldersMails = new Semaphore(3, 3);
            // Each area keeps its own error string. Any area whose string is non-empty gets a
            // Failed record in the finally block instead of a Completed one.
            string errorForUserMails = ""; // Use a separate variable for this user's Mails status
            string errorForUserContact = "";
            string errorForUserCalender = "";
            string errorForUserTask = "";
            try
            {
                // NotStarted is written before waiting on the user semaphore, so users queued
                // behind the three running ones are still listed.
                objMappingService.UpdateStatus(m_JobId, objMappedUsers.srcUserId, TypeEnum.User, StatusEnum.NotStarted);
                m_objUserSemaphore.WaitOne();
                objMappingService.UpdateStatus(m_JobId, objMappedUsers.srcUserId, TypeEnum.User, StatusEnum.InProgress);
                logger = new LogGenerator(objMappedUsers.srcUserId + "MailBox", m_JobId);
                //Get src graph service
                MOCommunicator.TokkenHandler objSrcTokken = new MOCommunicator.TokkenHandler(SrcCred.TenantId, SrcCred.ClientId, SrcCred.ClientSecret, logger);
                // GetToken reports failure only through the ref string. Reusing errorForUserMails
                // makes a token failure show up as a failed mail migration when the finally block
                // records status.
                objSrcTokken.GetToken(ref errorForUserMails);
                if (!string.IsNullOrEmpty(errorForUserMails))
                {
                    logger.WriteLog("error Unable to Get source Tokken " + errorForUserMails + " .....", "MigrateUser");
                    // The finally block still runs after this return, so the failure is recorded
                    // and the user permit is released.
                    return;
                }
                //Get Des graph service
                MOCommunicator.TokkenHandler objDesTokken = new MOCommunicator.TokkenHandler(DesCred.TenantId, DesCred.ClientId, DesCred.ClientSecret, logger);
                objDesTokken.GetToken(ref errorForUserMails);
                if (!string.IsNullOrEmpty(errorForUserMails))
                {
                    logger.WriteLog("error Unable to Get Destination Tokken " + errorForUserMails + " .....", "MigrateUser");
                    return;
                }

                // Both mail operation objects share this user's logger and the job's execution
                // handler.
                MOCommunicator.MailOperations objScrMail = new MOCommunicator.MailOperations(objSrcTokken, logger, m_objExecutionHandler);
                MOCommunicator.MailOperations objDesMail = new MOCommunicator.MailOperations(objDesTokken, logger, m_objExecutionHandler);

                // The paths start at the user ids and grow with Path.Combine per folder name. They
                // feed only progress records and logs.
                string srcPath = objMappedUsers.srcUserId;
                string desPath = objMappedUsers.desUserId;
                if (m_isEmailMigration)
                {
                    // Null parent ids start the walk at the root folders. The walk returns once
                    // every folder has been created and its message task started, not when the
                    // messages are copied. The finally block waits on taskList for those tasks.
                    MigrateMailFoldersRecursive(objScrMail, objDesMail, objMappedUsers.srcUserId, objMappedUsers.desUserId, null, null, logger, srcPath, desPath, ref errorForUserMails, objSemaphoreForFoldersMails, taskList);
                }
                if (m_isCalendarMigration)
                {
                    // Calendar, contacts and tasks run one after another on this thread, while
                    // mail message tasks may still be running. Each reports failure through its
                    // own ref string.
                    MigrateCalender calenderMigration = new MigrateCalender();
                    calenderMigration.StartCalenderMigration(m_objJob, objMappedUsers, ref errorForUserCalender, m_licenseVersion);
                }

                if (m_isContactsMigration)
                {
                    MigrateContacts contactMigration = new MigrateContacts();
                    contactMigration.StartContactMigration(m_objJob, objMappedUsers, ref errorForUserContact, m_licenseVersion);
                }

                if (m_isTasksMigration)
                {
                    MigrateTask taskMigration = new MigrateTask();
                    taskMigration.StartTaskMigration(m_objJob, objMappedUsers, ref errorForUserTask, m_licenseVersion);
                }
            }
            catch (Exception Ex)
            {
                logger.WriteLog("Exception catched in MigrateUser  " + Ex.Message + " ", "MigrateUser");
            }
            finally
            {
                try
                {
                    // Wait for all user Mails tasks to finish.
                    Task.WhenAll(taskList).Wait();
                    StatusEnum overallStatus = m_objExecutionHandler.GetCurrentJobStatus();
                    // A mail failure is recorded under the User type, with its text passed through
                    // JsonConvertor.GetErrorMessage. Contacts, calendar and task failures are
                    // recorded under their own types with the raw error text.
                    if (!string.IsNullOrEmpty(errorForUserMails) ||
                        !string.IsNullOrEmpty(errorForUserContact) ||
                        !string.IsNullOrEmpty(errorForUserCalender) ||
                        !string.IsNullOrEmpty(errorForUserTask))
                    {
                        if (!string.IsNullOrEmpty(errorForUserMails))
                        {
                            logger?.WriteLog($"[ERROR] Mail migration failed. userId={objMappedUsers.srcUserId}, Error={errorForUserMails}", "MigrateUser");
                            objMappingService.UpdateStatus(m_JobId, objMappedUsers.srcUserId, TypeEnum.User, StatusEnum.Failed, JsonConvertor.GetErrorMessage(errorForUserMails));
                        }
                        if (!string.IsNullOrEmpty(errorForUserContact))
                        {
                            logger?.WriteLog($"[ERROR] Contacts migration failed. userId={objMappedUsers.srcUserId}, Error={errorForUserContact}", "MigrateUser");
                            objMappingService.UpdateStatus(m_JobId, objMappedUsers.srcUserId, TypeEnum.Contacts, StatusEnum.Failed, errorForUserContact);
                        }
                        if (!string.IsNullOrEmpty(errorForUserCalender))
                        {
                            logger?.WriteLog($"[ERROR] Calendar migration failed. userId={objMappedUsers.srcUserId}, Error={errorForUserCalender}", "MigrateUser");
                            objMappingService.UpdateStatus(m_JobId, objMappedUsers.srcUserId, TypeEnum.Calender, StatusEnum.Failed, errorForUserCalender);
                        }
                        if (!string.IsNullOrEmpty(errorForUserTask))
                        {
                            logger?.WriteLog($"[ERROR] Tasks migration failed. userId={objMappedUsers.srcUserId}, Error={errorForUserTask}", "MigrateUser");
                            objMappingService.UpdateStatus(m_JobId, objMappedUsers.srcUserId, CommonAPI.TypeEnum.Task, StatusEnum.Failed, errorForUserTask);
                        }
                    }
                    else
                    {
                        // With no area errors, the user is marked Cancelled when the job has been
                        // stopped or cancelled by the time all its tasks end, and Completed
                        // otherwise.
                        if (overallStatus == StatusEnum.Stopped || overallStatus == StatusEnum.Cancelled)
                        {
                            objMappingService.UpdateStatus(m_JobId, objMappedUsers.srcUserId, TypeEnum.User, StatusEnum.Cancelled, "Stopped by User");
                        }
                        else
                        {
                            objMappingService.UpdateStatus(m_JobId, objMappedUsers.srcUserId, TypeEnum.User, StatusEnum.Completed, "Success");
                        }
                    }
                    // Releasing the permit lets the next user task waiting on WaitOne begin its
                    // migration.
                    m_objUserSemaphore.Release();
                }
                catch (Exception ex) { }
            }
        }

        /// <summary>
        /// Handles one level of the tree: the children of currentSrcParentId. For each child, it
        /// finds or creates the matching destination folder, starts a message task for it and
        /// recurses depth-first. Only this level's fetch failures are written to errorForUserMails.
        /// Deeper levels get a throwaway error string, so their failures are logged but do not fail
        /// the user.
        /// </summary>
        private void MigrateMailFoldersRecursive(MOCommunicator.MailOperations srcService, MOCommunicator.MailOperations desService, string srcUserId, string desUserId, string currentSrcParentId, string currentDesParentId, LogGenerator logger, string srcPath, string desPath, ref string errorForUserMails, Semaphore objSemaphoreForFoldersMails, List<Task> taskList)
        {
            // One progress record per level. It is written with false before listing, then with
            // true after the destination lookup is built, and again in the finally block.
            FileProgressStatus objPgsStatusOfParent = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), srcPath, desPath, "getting source folder", logger);
            try
            {
                m_objUserProgressService.Write(objPgsStatusOfParent, false);
                // Use the new overloaded method to get the list of child folders for the current parent
                List<MOCommunicator.GraphMailFolder> sourceFolders = srcService.GetMailFolders(ref errorForUserMails, srcUserId, currentSrcParentId);

                if (!string.IsNullOrEmpty(errorForUserMails))
                {
                    logger.WriteLog("Failed to fetch source Mails folders (Parent ID: " + (currentSrcParentId ?? "Root") + "): " + errorForUserMails, "MigrateMailFoldersRecursive");
                    return;
                }
                // Reaching a folder with no children is the normal end of the recursion, not an
                // error.
                if (sourceFolders == null || sourceFolders.Count == 0)
                {
                    // Base case for recursion: This folder has no sub-folders, so we stop.
                    logger.WriteLog("No Mails folders found at this level (Parent ID: " + (currentSrcParentId ?? "Root") + ")", "MigrateMailFoldersRecursive");
                    return;
                }
                // Cleared so that the destination fetch alone decides whether its error is
                // reported.
                errorForUserMails = "";

                // Get all existing folders at the current destination level using the new overloaded method
                List<MOCommunicator.GraphMailFolder> destFolders = desService.GetMailFolders(ref errorForUserMails, desUserId, currentDesParentId);
                if (!string.IsNullOrEmpty(errorForUserMails))
                {
                    logger.WriteLog("Failed to fetch destination mails folders: " + errorForUserMails, "MigrateMailFoldersRecursive");
                    return;
                }

                // Maps trimmed, lowercased destination names to their ids, so matching ignores
                // case and surrounding spaces. For example, a destination "Inbox " matches a
                // source "inbox". When two destination folders normalize alike, the first one
                // wins. A folder whose name throws during normalization is simply left out of the
                // lookup.
                var destinationFolderLookup = new Dictionary<string, string>();
                if (destFolders != null && destFolders.Count > 0)
                {
                    foreach (var folder in destFolders)
                    {
                        try
                        {
                            var folderNameNormalized = folder.displayName.Trim().ToLower();
                            if (!destinationFolderLookup.ContainsKey(folderNameNormalized))
                            {
                                destinationFolderLookup.Add(folderNameNormalized, folder.id);
                            }
                        }
                        catch (Exception) { }
                    }
                }
                m_objUserProgressService.Write(objPgsStatusOfParent, true);
                foreach (var folder in sourceFolders)
                {
                    string folderError = "";
                    try
                    {
                        FileProgressStatus objPgsStatus = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), srcPath, desPath, "Processing folder: " + folder.displayName, logger);
                        objPgsStatus.Type = "MailsFolder";
                        // Checked per folder. The return ends only this level, and each enclosing
                        // level makes the same check on its next folder.
                        StatusEnum currentStatus = m_objExecutionHandler.GetCurrentJobStatus();
                        if (currentStatus == StatusEnum.Stopped || currentStatus == StatusEnum.Cancelled)
                            return;
                        folderError = "";
                        // Normalized exactly like the lookup keys. Otherwise existing folders
                        // would not be found and duplicates would be created.
                        var normalizedFolderName = folder.displayName.Trim().ToLower();
                        string newDesFolderId = null;
                        string NewSrcPath = Path.Combine(srcPath, folder.displayName);
                        string NewDesPath = Path.Combine(desPath, folder.displayName);

                        // An existing folder is reused and still receives this folder's messages.
                        // Items copied earlier are skipped later through ItemsDb, not here.
                        if (destinationFolderLookup.ContainsKey(normalizedFolderName))
                        {
                            // Folder already exists in destination
                            objPgsStatus.Status = "Duplicate";
                            newDesFolderId = destinationFolderLookup[normalizedFolderName];
                            logger.WriteLog("Info: Mails folder already exists in destination: " + folder.displayName, "MigrateMailFoldersRecursive");
                        }
                        else
                        {
                            // Folder does not exist, create it
                            string newFolderId = desService.CreateFolder(folder.displayName, currentDesParentId, desUserId, ref folderError);
                            if (!string.IsNullOrEmpty(folderError) || newFolderId == null)
                            {
                                objPgsStatus.Status = "Failed";
                                logger.WriteLog("Error: Failed to create Mails folder '" + folder.displayName + "'. Error: " + folderError, "MigrateMailFoldersRecursive");
                                m_objUserProgressService.Write(objPgsStatus, true);
                                // Because the recursion comes after this point, skipping a folder
                                // whose creation failed also skips all of its subfolders.
                                continue; // Skip this folder and its messages if creation fails
                            }
                            newDesFolderId = newFolderId;
                            logger.WriteLog("Success: Created Mails folder '" + folder.displayName + "'", "MigrateMailFoldersRecursive");
                        }
                        m_objUserProgressService.Write(objPgsStatus, true);

                        // Start a task to migrate messages of the current folder. 
                        // This will run asynchronously and migrate all messages to the newly created destination folder.
                        objSemaphoreForFoldersMails.WaitOne();
                        // folder is a foreach variable and newDesFolderId is declared inside the
                        // loop body, so each task captures this iteration's folder and destination
                        // id.
                        Task task = Task.Run(() => MigrateMessagesInFolder(srcUserId, desUserId, newDesFolderId, folder.id, srcService, desService, logger, NewSrcPath, NewDesPath, objSemaphoreForFoldersMails));
                        taskList.Add(task);

                        // A separate error string per child, so a failure deep in the tree does
                        // not stop the remaining siblings or mark the whole user failed.
                        var tempForError = "";
                        MigrateMailFoldersRecursive(srcService, desService, srcUserId, desUserId, folder.id, newDesFolderId, logger, NewSrcPath, NewDesPath, ref tempForError, objSemaphoreForFoldersMails, taskList);
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog(" execption in  folder migration " + folder.displayName, "MigrateMailFoldersRecursive");
                    }
                }
            }
            catch (Exception eX)
            {
                logger.WriteLog(" execption in  MigrateMailFoldersRecursive " + eX.Message, "MigrateMailFoldersRecursive");
            }
            finally
            {
                try
                {
                    // Written again even when the level ended early through a return or an
                    // exception.
                    m_objUserProgressService.Write(objPgsStatusOfParent, true);
                }
                catch { }
            }

        }
        /// <summary>
        /// Runs as a task started by the folder walk, which has already taken a semaphore permit
        /// for it. Every path, including early returns and exceptions, ends in the finally block
        /// that releases that permit.
        /// </summary>
        private void MigrateMessagesInFolder(string SrcUserId, string DesUserId, string DesFolderId, string SrcFolderId, MOCommunicator.MailOperations objSrcMailOperation, MOCommunicator.MailOperations objDesMailOperation, LogGenerator logger, string srcPath, string desPath, Semaphore objSemaphoreForFoldersMails)
        {
            FileProgressStatus objPgsStatus = XmlFileProgressService.InitProgressStatus(SrcUserId, m_JobId, new MigrationStats(), srcPath, desPath, "Getting Source Mails", logger);
            try
            {
                StatusEnum currentStatus = m_objExecutionHandler.GetCurrentJobStatus();
                if (currentStatus == StatusEnum.Stopped || currentStatus == StatusEnum.Cancelled)
                    return;
                m_objUserProgressService.Write(objPgsStatus, false);
                string error = "";
                // The listing error is reported through the local error string, so a failed
                // listing only skips this folder.
                var itemList = objSrcMailOperation.GetMailItemList(SrcUserId, SrcFolderId, ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog(" error in MigrateMessagesInFolder  SrcItemslist " + error, "MigrateMessagesInFolder");
                    return;
                }
                if (itemList == null || itemList.Count == 0)
                {
                    logger.WriteLog("Info: No Mails found in folder (ID: " + SrcFolderId + ")", "MigrateMessagesInFolder");
                    return;
                }
                // The demo cap is computed per source folder from the items ItemsDb already holds.
                // For example, 20 recorded items with 40 listed gives a remaining allowance of 5,
                // so only the first 5 listed items are passed on. With 25 or more recorded, the
                // folder is skipped.
                if (m_licenseVersion == ToolVersion.Demo)
                {
                    // Demo version limitation: only a limited number of items per folder
                    ItemsDb itemsDb = new ItemsDb(m_DesDomainName, SrcUserId, DesUserId, TypeEnum.User, SrcFolderId, logger);
                    int currentFolderCount = itemsDb.GetItemCount();
                    int remainingAllowed = MAX_Item_DEMO - currentFolderCount;
                    if (remainingAllowed <= 0)
                    {
                        logger.WriteLog("Demo limit reached. No more items can be migrated.", "MigrateMessagesInFolder");
                        return;
                    }
                    itemList = itemList.Take(remainingAllowed).ToList();
                    logger.WriteLog("Demo version limitation: Only migrating first 50 mails in folder (ID: " + SrcFolderId + ")", "MigrateMessagesInFolder");
                }
                // Copying runs synchronously here, so the semaphore permit is held until every
                // message of the folder has been handled.
                MigrateMails(itemList, SrcFolderId, DesFolderId, logger, objSrcMailOperation, objDesMailOperation, SrcUserId, DesUserId, srcPath, desPath);
            }
            catch (Exception ex)
            {
                logger.WriteLog("Info: No Mails found in folder (ID: " + SrcFolderId + ")", "MigrateMessagesInFolder");
            }
            finally
            {
                try
                {
                    m_objUserProgressService.Write(objPgsStatus, true);
                    objSemaphoreForFoldersMails.Release();
                }
                catch (Exception ex) { }
            }
        }


        /// <summary>
        /// Copies one folder's messages in two concurrent halves. DownloadMails runs on a
        /// background task and fills the queue, and UploadMails runs on this thread and drains it.
        /// Both share stats, itemsDb, the queue and the cancel token. A history record for the
        /// folder is always added in the finally block with Type "Mails".
        /// </summary>
        private void MigrateMails(List<MOCommunicator.MailMessageInfo> mailItems, string SourceFolderId, string DesFolderId, LogGenerator logger, MOCommunicator.MailOperations objScrMail, MOCommunicator.MailOperations objDesMail, string SrcUserId, string DesUserId, string srcPath, string desPath)
        {
            FileProgressStatus objPgsStatus = XmlFileProgressService.InitProgressStatus(SrcUserId, m_JobId, new MigrationStats(), srcPath, desPath, "Processing mails", logger);
            MigrationHistoryService historyService = new MigrationHistoryService(m_JobId, m_objJob.SessionId, TypeEnum.User, DesUserId);
            try
            {
                // One token source is shared by both halves and passed by ref, so either side can
                // cancel it when it sees the job stopped.
                CancellationTokenSource objCancelToken = new CancellationTokenSource();
                QueueWrapper objQueueWrapper = new QueueWrapper(30, objCancelToken.Token);
                MigrationStats stats = new MigrationStats();
                // One ItemsDb for this source folder: DownloadMails reads it to skip items already
                // copied, and UploadMails adds each item only after it is created in the
                // destination.
                ItemsDb itemsDb = new ItemsDb(m_DesDomainName, SrcUserId, DesUserId, TypeEnum.User, SourceFolderId, logger);
                stats.Total = mailItems.Count;
                if (mailItems == null || mailItems.Count == 0)
                {
                    logger.WriteLog("Message list was empty for Path :" + srcPath, "MigrateMails");
                    return;
                }
                // The download task is not awaited. UploadMails returns only when it dequeues the
                // null sentinel that DownloadMails always enqueues, or when it sees a stop, so the
                // download side has normally finished or stopped by then.
                Task.Run(() => DownloadMails(mailItems, SourceFolderId, logger, objScrMail, SrcUserId, srcPath, objQueueWrapper, ref objCancelToken, itemsDb, stats)); // Fire and forget
                UploadMails(objDesMail, DesUserId, SrcUserId, SourceFolderId, DesFolderId, srcPath, desPath, logger, objQueueWrapper, ref objCancelToken, stats, itemsDb);
                m_objUserProgressService.Write(objPgsStatus, true);
                StatusEnum currentStatus = m_objExecutionHandler.GetCurrentJobStatus();
                // Rebuilt from stats after uploading ends, so the history record carries the
                // folder's final Migrated, Failed and Skipped counts.
                objPgsStatus = XmlFileProgressService.InitProgressStatus(SrcUserId, m_JobId, stats, srcPath, desPath, "status", logger);
                if (currentStatus == StatusEnum.Stopped || currentStatus == StatusEnum.Cancelled)
                {
                    objPgsStatus.Status = "stopped";
                }
                else
                {
                    objPgsStatus.Status = "completed";
                }

            }
            catch (Exception ex)
            {
                logger.WriteLog("[Expection] in migrating mails", "MigrateMails");
            }
            finally
            {
                try
                {
                    objPgsStatus.Type = "Mails";
                    historyService.Add(objPgsStatus);
                }
                catch { }
            }
        }

        /// <summary>
        /// The producer side of a folder copy. For each listed item it skips what ItemsDb already
        /// holds, checks for a stop, downloads the MIME bytes and enqueues them as a Chunk.
        /// Whatever happens, the finally block enqueues null so that UploadMails' loop can end.
        /// </summary>
        private void DownloadMails(
            List<MOCommunicator.MailMessageInfo> mailItems,
            string srcFolderId,
            LogGenerator logger,
            MOCommunicator.MailOperations objScrMail,
            string SrcUserId,
            string srcPath,
            QueueWrapper objQueueWrapper,
            ref CancellationTokenSource objCancelToken,
            ItemsDb itemsDb,
            MigrationStats stats)
        {
            try
            {
                for (int i = 0; i < mailItems.Count; i++)
                {
                    try
                    {
                        // The ItemsDb check comes first, so items copied in an earlier run count
                        // as Skipped even after a stop has been requested.
                        if (itemsDb.ItemExists(mailItems[i].MessageId))
                        {
                            stats.Skipped++;
                            continue;
                        }

                        MOCommunicator.MailMessageInfo mailItem = mailItems[i];
                        var chunk = new Chunk();
                        if (i == mailItems.Count - 1)
                        {
                            chunk.isLast = true;
                        }

                        StatusEnum currentStatus = m_objExecutionHandler.GetCurrentJobStatus();
                        if (currentStatus == StatusEnum.Stopped || currentStatus == StatusEnum.Cancelled)
                        {
                            // Cancels the shared token before leaving, and the finally block still
                            // enqueues the sentinel.
                            try { objCancelToken.Cancel(); } catch { }
                            return;
                        }

                        // An item without a message id cannot be fetched or recorded, so it counts
                        // as Skipped.
                        if (string.IsNullOrEmpty(mailItem.MessageId))
                        {
                            stats.Skipped++;
                            continue;
                        }

                        string downloadErrorMessage = "";


                        // Download Mail item
                        byte[] messageBytes = DownloadSingleMail(objScrMail, SrcUserId, mailItem, logger, ref downloadErrorMessage);
                        // A failed download counts as Failed and is not enqueued, so the consumer
                        // never sees it. A later run retries it because it was never recorded.
                        if (!string.IsNullOrEmpty(downloadErrorMessage))
                        {
                            lock (stats) stats.Failed++;
                            logger.WriteLog("Error:  in downloading mail Error: " + downloadErrorMessage, "DownloadMails");
                            continue;
                        }

                        chunk.Content = messageBytes;
                        // The source message id travels with the bytes so that UploadMails can
                        // record it in ItemsDb after a successful upload.
                        chunk.Id = mailItem.MessageId;
                        objQueueWrapper.Enqueue(chunk);

                        logger.WriteLog("Success: Mails migrated. Source ID: " + mailItem.MessageId + "  ", "DownloadMails");

                    }
                    catch (Exception exx)
                    {
                        logger.WriteLog("Error: Exception while migrating mail " + exx.Message, "DownloadMails");
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                return;
            }
            finally
            {
                // Signal that all items have been enqueued and processing is complete.
                try
                {
                    // The null sentinel is what breaks UploadMails out of its loop. Without it,
                    // the consumer would keep waiting on Dequeue.
                    objQueueWrapper.Enqueue(null); // Send a sentinel value
                }
                catch (Exception ex)
                {
                   
                }
            }
        }

        /// <summary>
        /// The consumer side of a folder copy. It loops taking chunks until the null sentinel,
        /// converts each MIME body to MAPI, creates the message in the destination folder, counts
        /// the outcome and records successes in ItemsDb. Progress is written periodically and once
        /// more at the end.
        /// </summary>
        private void UploadMails(
            MOCommunicator.MailOperations objDesMail,
            string DesUserId,
            string SrcUserId,
            string sourceParentId,
            string desFolderId,
            string srcPath,
            string desPath,
            LogGenerator logger,
            QueueWrapper objQueueWrapper,
            ref CancellationTokenSource objCancelToken,
            MigrationStats stats,
            ItemsDb itemsDb)
        {
            FileProgressStatus objPgsStatus = XmlFileProgressService.InitProgressStatus(SrcUserId, m_JobId, stats, srcPath, desPath, "status", logger);
            try
            {
                int counter = 0;
                while (true)
                {
                    try
                    {
                        // The progress write is throttled. The counter is tested before it is
                        // incremented, so the first write happens on the seventh pass and then on
                        // every sixth pass after the reset.
                        if (counter > 5)
                        {
                            objPgsStatus = XmlFileProgressService.InitProgressStatus(SrcUserId, m_JobId, stats, srcPath, desPath, "status", logger);
                            m_objUserProgressService.Write(objPgsStatus, false);
                            counter = 0;
                        }
                        counter++;
                        StatusEnum currentStatus = m_objExecutionHandler.GetCurrentJobStatus();
                        // A stop is checked on every pass before dequeuing, and the shared token
                        // is cancelled so that the download side is signalled as well.
                        if (currentStatus == StatusEnum.Stopped || currentStatus == StatusEnum.Cancelled)
                        {
                            try { objCancelToken.Cancel(); } catch { }
                            return;
                        }


                        Chunk chunk = objQueueWrapper.Dequeue();
                        // Null is the end-of-items sentinel from DownloadMails. A chunk with null
                        // content is a different case, handled below.
                        if (chunk == null) break;
                        var content = chunk.Content;

                        // This happens when DownloadSingleMail returned null without setting an
                        // error, for example when the MIME result reported no success.
                        if (content == null)
                        {   lock (stats) stats.Failed++;
                            logger.WriteLog("Mail content was null", "UploadMails");
                            continue;
                        }
                        string error = "";
                        // Convert Mime to Mapi
                        Aspose.Email.Mapi.MapiMessage mailMapiObj = objDesMail.ConvertMimeToMapi(content, ref error);
                        if (!string.IsNullOrEmpty(error))
                        {   lock (stats) stats.Failed++;
                            logger.WriteLog("Error in converting mime to Mapi :" + error, "UploadMails");
                            continue;
                        }
                        // Upload Mails
                        if (!UploadMailMessages(mailMapiObj, objDesMail, DesUserId, desFolderId, logger, ref error))
                        {
                            lock (stats) stats.Failed++;
                            logger.WriteLog("Error:  in Uploading mail Error: " + error, "UploadMails");
                            continue;
                        }
                        stats.Migrated++;
                        // The item is recorded only after a successful upload, so failed items
                        // stay unrecorded and are tried again on the next run.
                        itemsDb.InsertItems(chunk.Id);
                    }
                    catch (Exception exx)
                    {
                    }
                }

            }
            catch (Exception ex)
            {
                return;
            }
            finally
            {
                try
                {
                    // Written with true even after a stop or an exception, so the last counts
                    // reach the progress store.
                    m_objUserProgressService.Write(objPgsStatus, true);
                }
                catch (Exception ex)
                {
                   
                }
            }
        }

        /// <summary>
        /// Only download mail item from server
        /// </summary>
        private byte[] DownloadSingleMail(
            MOCommunicator.MailOperations objScrMail,
            string SrcUserId,
            MOCommunicator.MailMessageInfo mailItem,
            LogGenerator logger,
            ref string error)
        {
            try
            {
                var mailContent = objScrMail.GetMimeContent(SrcUserId, mailItem.MessageId, ref error);
                // A missing result or a false IsSuccess is treated as failure, just like an error
                // string. When no error string was set, the caller gets null bytes with an empty
                // error and enqueues a chunk with no content, which UploadMails counts as Failed.
                if (!string.IsNullOrEmpty(error) || mailContent == null || !mailContent.IsSuccess)
                {
                    logger.WriteLog("Error: Failed to get MIME content for Mail (ID: " + mailItem.MessageId + "). Error: " + error, "DownloadSingleMail");
                    return null;
                }
                return mailContent.MimeBytes;
            }
            catch (Exception ex)
            {
                // The exception message is copied into error so that DownloadMails counts the item
                // as Failed and does not enqueue it.
                error = ex.Message;
                logger.WriteLog(" error in download mails " + ex.Message, "DownloadSingleMail");
                return null;
            }
        }

        /// <summary>
        /// Uploads in two steps: it converts the MAPI message to a JSON body, then creates the
        /// message in the destination folder. Any failure gives a false return, which is what
        /// UploadMails checks, and the ref error string carries its text when there is one.
        /// </summary>
        private bool UploadMailMessages(Aspose.Email.Mapi.MapiMessage mailMapiObj, MOCommunicator.MailOperations objDesMail, string DesUserId, string DesFolderId, LogGenerator logger, ref string error)
        {
            try
            {
                string mailJsonString = objDesMail.ConvertMapiMsgToJson(mailMapiObj, ref error);
                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(mailJsonString))
                {
                    logger.WriteLog("Error: Failed to covert mapi to json  Error: " + error, "UploadMailMessages");
                    return false;
                }
                // CreateMail returns the new destination id. An empty id is treated as failure
                // even when no error string was set.
                string MailMessageResultId = objDesMail.CreateMail(mailJsonString, DesFolderId, DesUserId, ref error);
                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(MailMessageResultId))
                {
                    logger.WriteLog($"Error: Failed to create Mails in destination  Error: " + error, "UploadMailMessages");
                    return false;
                }

                logger.WriteLog("Success: Mails migrated.Destination ID: " + MailMessageResultId, "UploadMailMessages");
                return true;
            }
            catch (Exception ex)
            {
                logger.WriteLog("execption in upload mail", "UploadMailMessages");
                return false;
            }
        }
    }


}
