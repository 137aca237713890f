/*
 * Copies one user's calendar folder tree and its appointments from a source mailbox to a
 * destination mailbox. StartCalenderMigration stores job, license and credential values in fields,
 * then MigrateUser builds both services and starts MigrateFoldersRecursive at the root with null
 * parent IDs. Each level matches folders by trimmed, lowercased name, creating missing ones, then
 * passes each folder to MigrateCalendarEventsInFolder for the free-edition cap and to
 * MigrateCalendarItems, which copies events not yet recorded in ItemsDb. Every stage returns when
 * the shared execution handler reports Stopped or Paused, and errors are logged rather than thrown
 * to the caller.
 */
using CommonAPI;
using LocalOprations;
using Microsoft.Exchange.WebServices.Data;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EnumMailBox
{
    public  class MigrateCalender
    {

        #region Members

        /// <summary>
        /// Holds the tenant, client ID and secret copied from the job, so each side's token handler
        /// can be built without keeping the whole job.
        /// </summary>
        internal class Credentials
        {
            public string TenantId { get; set; }
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
        }

        /// <summary>
        /// Set by StartCalenderMigration and read by MigrateUser, so MigrateUser needs
        /// StartCalenderMigration to have run first on this instance, or the null credentials throw
        /// and the exception is only logged.
        /// </summary>
        private Credentials SrcCred;
        private Credentials DesCred;
        /// <summary>
        /// Compared against ToolVersion.FREE to decide whether the per-folder item cap applies.
        /// </summary>
        private CommonAPI.ToolVersion m_licenseVersion;
        private string m_JobId = "";
        private string m_DomainName = "";
        private string m_sessionId = string.Empty;
        /// <summary>
        /// Cap on calendar items for the FREE license, compared with the count already recorded in
        /// ItemsDb for a folder.
        /// </summary>
        private int MAX_Item_DEMO = 25;
        /// <summary>
        /// Shared by every method to read the current job status; a Stopped or Paused status makes
        /// each stage return early.
        /// </summary>
        private LocalOprations.CExecutionHandlerForBackend m_objExecutionHandler;
        /// <summary>
        /// One progress writer reused for every progress record this instance writes, at every
        /// folder level and for every item.
        /// </summary>
        private LocalOprations.XmlFileProgressService m_objUserProgressService = new LocalOprations.XmlFileProgressService();

        #endregion

        #region StartCalenderMigration

        /// <summary>
        /// Entry point to start calendar migration for a specific user
        /// </summary>
        public void StartCalenderMigration(
            CommonAPI.Job objJob,
            MappedUser user,
            ref string errorForFetchingCalendars,
            CommonAPI.ToolVersion licenseVersion)
        {
            try
            {
                // These fields feed every later stage: the domain and job ID key ItemsDb and the
                // progress records, and the session ID goes into migration history.
                m_licenseVersion = licenseVersion;
                m_DomainName = objJob.DesDomainName;

                LocalOprations.XmlExecutionStatusService executionStatusService = new LocalOprations.XmlExecutionStatusService();
                m_JobId = objJob.Id;
                m_sessionId = objJob.SessionId;

                // The log name joins the source user ID with "Calendar", so each user's calendar
                // run writes to its own log within the job.
                CommonAPI.LogGenerator logger = new CommonAPI.LogGenerator(user.srcUserId + "Calendar", m_JobId);

                // Both credential sets are copied before the execution handler is built, since
                // MigrateUser reads them as soon as it starts.
                DesCred = new Credentials()
                { TenantId = objJob.DestinationCredential.TenantId, ClientId = objJob.DestinationCredential.ClientId, ClientSecret = objJob.DestinationCredential.ClientSecret };
                SrcCred = new Credentials()
                { TenantId = objJob.SourceCredential.TenantId, ClientId = objJob.SourceCredential.ClientId, ClientSecret = objJob.SourceCredential.ClientSecret };


                // Built once per run and shared by both CalendarOperations instances and by all
                // status checks below.
                m_objExecutionHandler = new LocalOprations.CExecutionHandlerForBackend(executionStatusService, m_JobId);


                try
                {
                    // The error string is passed by reference so the caller can read why fetching
                    // failed; exceptions thrown by the migration are logged here and not rethrown.
                    MigrateUser(user,  logger, ref errorForFetchingCalendars);
                }
                catch (Exception exUser)
                {
                    logger.WriteLog("[Expection] in Migrate StartMigration forloop of User  of migrateContects   " + exUser.Message + " ", 57, "StartCalenderMigration");
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised before or outside the inner call, such as a null credential on
                // the job, go to the console because the logger may not exist yet.
                Console.WriteLine("Error in StartCalenderMigration: " + ex.Message);
            }
        }

        #endregion


        #region Private methods

        /// <summary>
        /// Sets up token handlers and Exchange services for both tenants, then starts the recursive
        /// folder copy at the root. Each setup step writes failures into errorForFetchingCalendars,
        /// and a non-empty value after any step ends the run with a log entry, so the caller sees
        /// the first failure only.
        /// </summary>
        public void MigrateUser(MappedUser objMappedUsers,
            LogGenerator logger,
            ref string errorForFetchingCalendars )
        {
            try
            {
                string srcUserId = objMappedUsers.srcUserId;
                string desUserId = objMappedUsers.desUserId;

                // Each tenant gets its own token handler, so source reads and destination writes
                // authenticate separately with their own credentials.
                TokkenHandler srcTokkenHandler = new TokkenHandler(SrcCred.TenantId, SrcCred.ClientId, SrcCred.ClientSecret,
                                logger);

                    TokkenHandler desTokkenHandler = new TokkenHandler(DesCred.TenantId, DesCred.ClientId, DesCred.ClientSecret, logger);
                // A non-empty error after this call ends the migration before any service is
                // created.
                srcTokkenHandler.GetToken(ref errorForFetchingCalendars);
                    if (!string.IsNullOrEmpty(errorForFetchingCalendars))
                    {
                        logger.WriteLog("Failed to get source token: " + errorForFetchingCalendars, 93, "MigrateUser");
                        return;
                    }
                    errorForFetchingCalendars = "";

                    // The destination service is built before the source service; a failure here
                    // stops the run before any source data is read.
                    ExchangeService destExchangeService = desTokkenHandler.GetExchangeService(ref errorForFetchingCalendars);
                    if (!string.IsNullOrEmpty(errorForFetchingCalendars))
                    {
                        logger.WriteLog("Failed to get destination token: " + errorForFetchingCalendars, 109, "MigrateUser");
                        return;
                    }

                    ExchangeService srcExchangeService = srcTokkenHandler.GetExchangeService(ref errorForFetchingCalendars);
                    if (!string.IsNullOrEmpty(errorForFetchingCalendars))
                    {
                        logger.WriteLog("Failed to get source exchange service: " + errorForFetchingCalendars, 118, "MigrateUser");
                        return;
                    }


                    // The first instance reads from the source tenant and the second writes to the
                    // destination; both share the logger and the execution handler.
                    CalendarOperations calendarOps_src = new CalendarOperations(srcExchangeService, srcTokkenHandler, logger, m_objExecutionHandler);
                    CalendarOperations calendarOps_des = new CalendarOperations(destExchangeService, desTokkenHandler, logger, m_objExecutionHandler);
                    string SrcPath = objMappedUsers.srcUserId ;
                    string DesPath = objMappedUsers.desUserId;
                    // Null parent IDs start the walk at the top level of both mailboxes, and the
                    // user IDs seed the display paths that each level extends with folder names.
                    MigrateFoldersRecursive(calendarOps_src, calendarOps_des, srcUserId, desUserId, null, null, logger, SrcPath, DesPath);
            }
            catch (Exception ex)
            {
                logger.WriteLog("Fatal Exception: " + ex.Message + " | StackTrace: " + ex.StackTrace, 147, "MigrateUser");
            }
        }



        /// <summary>
        /// Copies one level of the folder tree and then descends into each folder. Source and
        /// destination children of the given parents are listed, matched by trimmed, lowercased
        /// display name, and missing folders are created; each matched or created folder then has
        /// its events copied before its own subfolders are processed. A failed create skips that
        /// folder's events and subtree, and an exception on one folder is logged so its siblings
        /// still run.
        /// </summary>
        private void MigrateFoldersRecursive(CalendarOperations srcService, CalendarOperations desService, string srcUserId, string desUserId, string currentSrcParentId, string currentDesParentId, LogGenerator logger, string SrcPath, string DesPath)
        {

            // This record is built before the try block so the finally block can write it even
            // when the level ends early or throws.
            CommonAPI.FileProgressStatus fileProgress = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new CommonAPI.MigrationStats(), SrcPath, DesPath, "Uploading Calendar Folders", logger);

 
            try
            {
                // Checked before any request is sent, so a stopped or paused job does not start a
                // new level.
                CommonAPI.StatusEnum status = m_objExecutionHandler.GetCurrentJobStatus();
                if (status == CommonAPI.StatusEnum.Stopped || status == CommonAPI.StatusEnum.Paused)
                    return;


                var errorMsg = "";
            m_objUserProgressService.Write(fileProgress, false);
                // 1. Get Folders from Source
                var srcFolders = srcService.GetCalendarFolders(srcUserId, currentSrcParentId, ref errorMsg);
                // A failed listing ends only this level; its siblings in the caller's loop
                // continue.
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    logger.WriteLog("Failed to fetch source folders (Parent ID: " + (currentSrcParentId ?? "Root") + "): " + errorMsg, 187, "MigrateFoldersRecursive");
                    return;
                }

                // A null or empty list is the normal end of the recursion at a leaf folder.
                if (srcFolders == null || srcFolders.Count == 0)
                {
                    logger.WriteLog("No folders found at current level (Parent ID: " + (currentSrcParentId ?? "Root") + ")", 193, "MigrateFoldersRecursive");
                    return;
                }

                logger.WriteLog($"Found {srcFolders.Count} folders at this level", 197, "MigrateFoldersRecursive");

                // 2. Get Folders from Destination to check existence
                errorMsg = "";
                // Destination children are listed under the matching destination parent, so
                // matching is done per level and not across the whole tree.
                var desFolders = desService.GetCalendarFolders(desUserId, currentDesParentId, ref errorMsg);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    logger.WriteLog("Failed to fetch destination folders: " + errorMsg, 205, "MigrateFoldersRecursive");
                    return;
                }

                // Create a dictionary of destination folder names for quick lookup
                Dictionary<string, string> desFolderMap = new Dictionary<string, string>();
                // The map goes from cleaned display name to destination folder ID; the first
                // folder with a given cleaned name wins, and a folder whose name throws while
                // cleaning is logged and left out.
                if (desFolders != null && desFolders.Count > 0)
                {
                    foreach (var folder in desFolders)
                    {
                        try
                        {
                            // Trimming and lowercasing make "Work " and "work" the same key, so
                            // names that differ only by case or outer spaces count as one folder.
                            string cleanName = folder.DisplayName.Trim().ToLower();
                            if (!desFolderMap.ContainsKey(cleanName))
                            {
                                desFolderMap.Add(cleanName, folder.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.WriteLog($"Error processing destination folder '{folder.DisplayName}': {ex.Message}", 226, "MigrateFoldersRecursive");
                        }
                    }
                }

            // The same record as above is written again with true once the destination listing is
            // ready.
            m_objUserProgressService.Write(fileProgress, true);

                // 3. Process Source Folders
                foreach (var folder in srcFolders)
                {
                    try
                    {
                        CommonAPI.FileProgressStatus folderProgress = LocalOprations.XmlFileProgressService.InitProgressStatus(
                            srcUserId, m_JobId, new CommonAPI.MigrationStats(), SrcPath, DesPath, $"Processing folder: {folder.DisplayName}", logger);
                        folderProgress.Type = "CalenderFolder";
                        // Rechecked for every folder, so a stop or pause takes effect between
                        // siblings without finishing the level.
                        status = m_objExecutionHandler.GetCurrentJobStatus();
                        if (status == CommonAPI.StatusEnum.Stopped || status == CommonAPI.StatusEnum.Paused)
                            return;
                        errorMsg = "";
                        // The same cleaning as the destination map is applied, so the lookup below
                        // compares like with like.
                        string cleanSrcFolderName = folder.DisplayName.Trim().ToLower();
                        // Paths are built from the cleaned name, so they show the lowercased form,
                        // for example "user/work" for a folder named "Work".
                        string currentSrcPath = SrcPath + "/" + cleanSrcFolderName;
                        string currentDesPath = DesPath + "/" + cleanSrcFolderName;
                        string currentDesFolderId = null;
                        // An existing destination folder is reused and its events are still
                        // copied, so a rerun fills in items that ItemsDb has not recorded.
                        if (desFolderMap.ContainsKey(cleanSrcFolderName))
                        {
                            folderProgress.Status = "Duplicate";
                            // Folder already exists, use its Destination ID
                            currentDesFolderId = desFolderMap[cleanSrcFolderName];
                            logger.WriteLog($"Info: Folder already exists in destination: {folder.DisplayName}", 274, "MigrateFoldersRecursive");
                        }
                        else
                        {
                            // Create Folder in Destination
                            var newDesFolderId = desService.CreateCalendarFolder(currentDesParentId, folder.DisplayName, desUserId, ref errorMsg);
                            // Either an error text or a null folder ID counts as a failed create.
                            if (!string.IsNullOrEmpty(errorMsg) || newDesFolderId == null)
                            {
                                folderProgress.Status = "Failed";
                                logger.WriteLog($"Error: Failed to create folder '{folder.DisplayName}' in destination. Error: {errorMsg}", 288, "MigrateFoldersRecursive");
                                m_objUserProgressService.Write(folderProgress, true);
                                // The folder's events and subfolders are skipped because there is
                                // no destination folder to put them in.
                                continue; // Skip content migration and recursion for this folder
                            }
                            currentDesFolderId = newDesFolderId.UniqueId;
                            // Adding the new folder to the map makes a later sibling with the same
                            // cleaned name, such as "Work" after "work", reuse this folder and
                            // have its events copied into it.
                            desFolderMap.Add(cleanSrcFolderName, currentDesFolderId);
                            folderProgress.Status = "Created";
                            logger.WriteLog($"Success: Created folder '{folder.DisplayName}' in destination", 297, "MigrateFoldersRecursive");
                        }
                        m_objUserProgressService.Write(folderProgress, true);

                        // Migrate Content for this folder
                        MigrateCalendarEventsInFolder(srcService, desService, srcUserId, desUserId, folder.Id, currentDesFolderId, logger, currentSrcPath, currentDesPath);
                        // Recursive call for subfolders
                        MigrateFoldersRecursive(srcService, desService, srcUserId, desUserId, folder.Id, currentDesFolderId, logger, currentSrcPath, currentDesPath);
                    }
                    catch (Exception exFolder)
                    {
                        // Catching here keeps one failing folder from stopping the remaining
                        // siblings at this level.
                        logger.WriteLog($"Error: Exception processing folder '{folder.DisplayName}': {exFolder.Message}", 332, "MigrateFoldersRecursive");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Error: Exception in MigrateFoldersRecursive: {ex.Message}", 339, "MigrateFoldersRecursive");
            }
            finally
            {
                // Runs on every exit, including early returns for stop, pause and fetch errors, so
                // a progress record is always written for the level.
                try
                {
                    m_objUserProgressService.Write(fileProgress, true);
                }
                catch (Exception ex)
                {
                    logger.WriteLog($"Error: Exception in MigrateFoldersRecursive finally block: {ex.Message}", 351, "MigrateFoldersRecursive");
                }
            }
        }

        /// <summary>
        /// Fetches the events of one source folder, trims them to the free-edition allowance if
        /// that license is active, and passes them to MigrateCalendarItems with the destination
        /// folder ID. It returns quietly on stop or pause, on a fetch error and on an empty folder,
        /// and its finally block always writes a completion progress record.
        /// </summary>
        private void MigrateCalendarEventsInFolder(CalendarOperations srcService, CalendarOperations desService, string srcUserId, string desUserId, string srcFolderId, string desFolderId, LogGenerator logger, string SrcPath, string DesPath)
        {
            try
            {
                var errorMsg = "";

                // Checked before the events are fetched, so a paused or stopped job sends no
                // request for this folder.
                CommonAPI.StatusEnum status = m_objExecutionHandler.GetCurrentJobStatus();
                if (status == CommonAPI.StatusEnum.Stopped || status == CommonAPI.StatusEnum.Paused)
                    return;

                // Written with false before the fetch and again with true once the events are
                // ready to copy.
                CommonAPI.FileProgressStatus fileProgress = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new CommonAPI.MigrationStats(), SrcPath, DesPath, "Fetching Calender Items", logger);
                m_objUserProgressService.Write(fileProgress, false);
                var sourceCalendarEvents = srcService.GetCalendarEventsItem(srcUserId, srcFolderId, ref errorMsg);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    logger.WriteLog("Error: Failed to fetch calendar events from folder (ID: " + srcFolderId + "). Error: " + errorMsg, 392, "MigrateCalendarEventsInFolder");
                    return;
                }
                // An empty folder ends here without calling MigrateCalendarItems, so it adds no
                // history entry for the folder.
                if (sourceCalendarEvents == null || sourceCalendarEvents.Count == 0)
                {
                    logger.WriteLog("Info: No events found in folder (ID: " + srcFolderId + ")", 398, "MigrateCalendarEventsInFolder");
                    return;
                }
                // The cap applies only to the FREE license; other licenses pass the whole list
                // through unchanged.
                if (m_licenseVersion == CommonAPI.ToolVersion.FREE)
                {
                    if (m_licenseVersion == CommonAPI.ToolVersion.FREE)
                    {
                        // The ItemsDb is keyed by domain, both user IDs, the calendar item type
                        // and the source folder ID, so the recorded count is looked up for this
                        // folder.
                        var itemsDb = new CommonAPI.ItemsDb(m_DomainName, srcUserId, desUserId, CommonAPI.TypeEnum.CalenderItem, srcFolderId, logger);
                        int migratedCount = itemsDb.GetItemCount();
                        // For example, with 10 items recorded the allowance is 25 - 10 = 15; with
                        // 25 or more it is zero or negative and the folder is skipped.
                        int remaining = MAX_Item_DEMO - migratedCount;
                        if (remaining <= 0)
                        {
                            logger.WriteLog("Demo limit reached. No more items can be migrated.", 414, "MigrateCalendarEventsInFolder");
                            return;
                        }
                        // Take keeps the first events in fetched order; any of them already
                        // recorded are later skipped in MigrateCalendarItems and not replaced, so
                        // fewer than the allowance may be copied.
                        sourceCalendarEvents = sourceCalendarEvents.Take(remaining).ToList();
                        logger.WriteLog("Demo version limitation: Only migrating first 50 mails in folder (ID: " + srcFolderId + ")", 420, "MigrateCalendarEventsInFolder");
                    }
                    logger.WriteLog($"Info: Found {sourceCalendarEvents.Count} events in folder. Starting migration...", 422, "MigrateCalendarEventsInFolder");
                }


            // The item copy runs after this write, so an exception in it still reaches the catch
            // and finally blocks below.
            m_objUserProgressService.Write(fileProgress, true);
                // Migrate Calendar Events
                MigrateCalendarItems(sourceCalendarEvents, srcFolderId, new FolderId(desFolderId), logger, srcService, desService,  srcUserId, desUserId, SrcPath, DesPath);
                return;
            }
            catch (Exception ex)
            {
                logger.WriteLog("Error: Exception in MigrateCalendarEventsInFolder: " + ex.Message, 445, "MigrateCalendarEventsInFolder");
                return;
            }
            finally
            {
                try
                {
                    // A new record is built here because the one from the try block is out of
                    // scope in the finally block.
                    CommonAPI.FileProgressStatus fileProgress = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new CommonAPI.MigrationStats(), SrcPath, DesPath, "Completed migrating calendar items in folder", logger);
                    m_objUserProgressService.Write(fileProgress, true);
                    
                }
                catch (Exception ex)
                {
                    logger.WriteLog("Error: Exception in MigrateCalendarEventsInFolder finally block: " + ex.Message, 458, "MigrateCalendarEventsInFolder");
                }
            }
        }


        /// <summary>
        /// Copies each event not yet recorded in ItemsDb: the full source event is read by ID,
        /// created in the destination folder, counted and then recorded. Skipped, failed and
        /// migrated counts are kept in one MigrationStats object, progress is written after each
        /// success, and a history entry is added at the end with status "Stopped by User" or
        /// "Completed".
        /// </summary>
        private void MigrateCalendarItems(
      List<CalendarEvent> calendarEvents,
      string sourceParentFolderId,
      FolderId destinationParentId,
      CommonAPI.LogGenerator logger,
      CalendarOperations srcService,
      CalendarOperations desService,
      string srcUserId,
      string desUserId,
      string SrcPath,
      string DesPath)
        {
            // Built before the try block so the finally block always has a record to store in
            // history.
            CommonAPI.FileProgressStatus fileProgress = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new CommonAPI.MigrationStats(), SrcPath, DesPath, "Migrating events", logger);
            try
            {
                CommonAPI.MigrationStats stats = new CommonAPI.MigrationStats();

                // Keyed by the source folder ID, the same way as the demo-cap count, so
                // existing-item checks and inserts for this folder share that key.
                CommonAPI.ItemsDb itemsDb =
                new CommonAPI.ItemsDb(
                    m_DomainName,
                    srcUserId,
                    desUserId,
                    CommonAPI.TypeEnum.CalenderItem, 
                    sourceParentFolderId,
                    logger);
                // Total is the length of the list after any demo trim, not the folder's full size.
                stats.Total = calendarEvents.Count;

                 fileProgress = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, "Migrating events", logger);

                stats.Migrated = 0;

                m_objUserProgressService.Write(fileProgress, false);
                // Each event's failure is counted and logged inside the loop so the other events
                // keep going.
                foreach (var calendarEvent in calendarEvents)
                {
                    try
                    {
                        // ---------------------------------------
                        // 1. Already Migrated Check
                        // ---------------------------------------
                        if (itemsDb.ItemExists(calendarEvent.Id))
                        {
                            // An event already recorded in ItemsDb counts as skipped and is not
                            // fetched or created again, which lets a rerun resume.
                            stats.Skipped++;
                            continue;
                        }
                                // The status check comes after the already-migrated check, so
                                // recorded events are still counted before a stop or pause
                                // returns; the return runs the finally block, which adds the
                                // history entry.
                                CommonAPI.StatusEnum status = m_objExecutionHandler.GetCurrentJobStatus();
                         if (status == CommonAPI.StatusEnum.Stopped || status == CommonAPI.StatusEnum.Paused)
                            return;
                      
                        // Events without an ID cannot be fetched or recorded, so they count as
                        // skipped.
                        if (string.IsNullOrEmpty(calendarEvent.Id))
                        {
                            logger.WriteLog("Warning: Skipping event because ID is null or empty.", 525, "MigrateCalendarItems");
                            stats.Skipped++;
                            continue;
                        }
                        var errorMsg = "";
                        // Prefer fetching full content by ID from source
                        var sourceEvent = srcService.getEventContent(srcUserId, calendarEvent.Id, ref errorMsg);
                        // The event is fetched again by ID so the destination copy is built from
                        // the full source content rather than the listing entry.
                        if (!string.IsNullOrEmpty(errorMsg) || sourceEvent == null)
                        {
                            logger.WriteLog("Error: Failed to fetch event details (ID: " + calendarEvent.Id + "). Error: " + errorMsg, 540, "MigrateCalendarItems");
                            stats.Failed++; ;
                            continue;
                        }

                        // Create Event in Destination
                        errorMsg = "";
                        // Either an error text or an empty returned ID counts as a failed create.
                        string id = desService.CreateAppointmentInTarget(sourceEvent, destinationParentId, desUserId, ref errorMsg);
                        if (!string.IsNullOrEmpty(errorMsg) || string.IsNullOrEmpty(id))
                        {
                            logger.WriteLog("Error: Failed to create event in destination (Source ID: " + calendarEvent.Id + "). Error: " + errorMsg, 555, "MigrateCalendarItems");
                            stats.Failed++;
                            continue;
                        }
                        // The count rises only after a confirmed create, so Migrated plus Skipped
                        // plus Failed covers each processed event.
                        stats.Migrated++;
                        logger.WriteLog("Success: Event migrated. Source ID: " + calendarEvent.Id + " | Destination ID: " + id, 563, "MigrateCalendarItems");
                        fileProgress = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, "Migrating events", logger);
                        // Recording happens only after the destination create succeeds, so an
                        // event whose fetch or create failed is not recorded and is tried again on
                        // a later run.
                        m_objUserProgressService.Write(fileProgress, false);
                        // ---------------------------------------
                        // 3. ADD ITEM INTO DATABASE
                        // ---------------------------------------
                        itemsDb.InsertItems(
                            calendarEvent.Id
                            );
                    }
                    catch (Exception exItem)
                    {
                        // An exception is counted as a failure and the loop moves on to the next
                        // event.
                        logger.WriteLog("Error: Exception while migrating event (ID: " + calendarEvent.Id + "): " + exItem.Message, 579, "MigrateCalendarItems");
                        stats.Failed++;
                    }
                }
                // The final stats are written with true once the loop has finished.
                fileProgress = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, "Migrating events", logger);
                m_objUserProgressService.Write(fileProgress, true);
            }
            catch (Exception ex)
            {
                logger.WriteLog("Error: Exception in MigrateCalendarItems: " + ex.Message, 607, "MigrateCalendarItems");
            }
            finally
            {
                // Adds a history entry whether the loop ended normally, returned early on stop or
                // pause, or threw, using the last progress record built.
                try
                {
                    LocalOprations.MigrationHistoryService migrationHistoryService =
                        new LocalOprations.MigrationHistoryService(m_JobId, m_sessionId, CommonAPI.TypeEnum.CalenderItem, desUserId);
                    // History is keyed by job, session, item type and destination user. Only
                    // Stopped gives "Stopped by User"; every other status, Paused included, is
                    // stored as "Completed".
                    if (m_objExecutionHandler.GetCurrentJobStatus() == CommonAPI.StatusEnum.Stopped)
                    {
                        fileProgress.Status = "Stopped by User";
                        migrationHistoryService.Add(fileProgress);
                    }
                    else
                    {
                        fileProgress.Status = "Completed";
                        migrationHistoryService.Add(fileProgress);
                    }
                }
                catch (Exception exFinal)
                {
                    logger.WriteLog("Error: Exception in MigrateCalendarItems finally block: " + exFinal.Message, 631, "MigrateCalendarItems");
                }
            }
        }
        #endregion
    }
}
