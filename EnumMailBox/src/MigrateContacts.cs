/*
 * Copies one mapped user's contact folders and contacts from the source tenant to the destination
 * tenant. StartContactMigration fills the job fields, then MigrateUser gets a token for each side,
 * wraps each in a ContactOperations and walks the source folder tree depth first from the root.
 * Each level matches destination folders by trimmed, lower-cased name and creates the missing ones;
 * the contacts of each folder are copied unless ItemsDb already records them. A Stopped or
 * Cancelled job ends the walk at the next level, folder or item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using MOCommunicator;
using CommonAPI;
using LocalOprations;

namespace EnumMailBox
{
    /// <summary>
    /// One instance serves one job and user; StartContactMigration must run before the other
    /// methods, because it sets every field they read.
    /// </summary>
    public class MigrateContacts
    {
        /// <summary>
        /// Job id for progress, ItemsDb records, logs and history.
        /// </summary>
        private string m_JobId = "";
        /// <summary>
        /// Destination domain; the first part of the ItemsDb key.
        /// </summary>
        private string m_DomainName = "";
        private string m_SessionId = string.Empty;

        /// <summary>
        /// Shared progress writer for every level of the walk.
        /// </summary>
        private XmlFileProgressService m_objUserProgressService = new XmlFileProgressService();

        private Credentials SrcCred;
        private Credentials DesCred;

        /// <summary>
        /// Reads the job status for every stop check.
        /// </summary>
        CExecutionHandlerForBackend m_objExecutionHandler;

        /// <summary>
        /// Demo cap per source folder, counted against what ItemsDb already holds for it.
        /// </summary>
        int MAX_Item_DEMO = 25;

        ToolVersion m_licenseVersion;

        /// <summary>
        /// Stores the licence, job fields and both credential sets, builds the status handler and
        /// runs MigrateUser. Failures come back through errorForFetchingContacts; exceptions are
        /// logged, never rethrown.
        /// </summary>
        public void StartContactMigration(Job objJob, MappedUser user, ref string errorForFetchingContacts, ToolVersion licenseVersion)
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

                // One log per user for the contacts part of the job.
                LogGenerator logger = new LogGenerator(user.srcUserId + "Contacts", m_JobId);

                try
                {
                    MigrateUser(user, ref errorForFetchingContacts, logger);
                }
                catch (Exception exUser)
                {
                    logger.WriteLog("[Exception] in StartContactMigration of user " + user.srcUserId + ": " + exUser.Message, 97, "StartContactMigration");
                }
            }
            catch (Exception ex)
            {
                // The logger may not exist yet here, so the console gets the message.
                Console.WriteLine("Error in StartContactMigration: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets a token for each tenant, then starts the folder walk at the root. A token failure
        /// is left in the ref string, logged, and ends the user.
        /// </summary>
        public void MigrateUser(
            MappedUser objMappedUsers,
            ref string errorForFetchingContacts,
            LogGenerator logger
            )
        {
            try
            {
                string srcUserId = objMappedUsers.srcUserId;
                string desUserId = objMappedUsers.desUserId;

                // Source first, so a bad source credential stops before the destination is touched.
                TokkenHandler srcTokkenHandler = new TokkenHandler(
                    SrcCred.TenantId,
                    SrcCred.ClientId,
                    SrcCred.ClientSecret,
                    logger);
                srcTokkenHandler.GetToken(ref errorForFetchingContacts);
                if (!string.IsNullOrEmpty(errorForFetchingContacts))
                {
                    logger.WriteLog("Failed to get source token: " + errorForFetchingContacts, 131, "MigrateUser");
                    return;
                }
                errorForFetchingContacts = "";

                TokkenHandler desTokkenHandler = new TokkenHandler(
                    DesCred.TenantId,
                    DesCred.ClientId,
                    DesCred.ClientSecret,
                    logger);
                desTokkenHandler.GetToken(ref errorForFetchingContacts);
                if (!string.IsNullOrEmpty(errorForFetchingContacts))
                {
                    logger.WriteLog("Failed to get destination token: " + errorForFetchingContacts, 144, "MigrateUser");
                    return;
                }
                errorForFetchingContacts = "";

                // Source reads and destination writes each go through their own tenant's token.
                ContactOperations contactOps_src = new ContactOperations(srcTokkenHandler, logger, this.m_objExecutionHandler);
                ContactOperations contactOps_des = new ContactOperations(desTokkenHandler, logger, this.m_objExecutionHandler);

                // Display paths for progress and history; each level appends "/<folder name>".
                string SourceUserPath = objMappedUsers.srcUserId;
                string DestUserPath = objMappedUsers.desUserId;

                MigrateContactFoldersRecursive(
                    contactOps_src,
                    contactOps_des,
                    srcUserId,
                    desUserId,
                    null,  // root
                    null,  // root
                    logger, SourceUserPath, DestUserPath);
            }
            catch (Exception ex)
            {
                errorForFetchingContacts = ex.Message;
                logger.WriteLog("Fatal Exception: " + ex.Message + " | StackTrace: " + ex.StackTrace, 169, "MigrateUser");
            }
        }

        /// <summary>
        /// One level of the tree: lists the source and destination children of the given parents
        /// (null = root), reuses or creates each destination folder, copies its contacts and then
        /// recurses into it. A failed create skips that folder and its subtree.
        /// </summary>
        private void MigrateContactFoldersRecursive(
            ContactOperations srcService,
            ContactOperations desService,
            string srcUserId,
            string desUserId,
            string currentSrcParentId,
            string currentDesParentId,
            LogGenerator logger, string SrcPath, string DesPath)
        {
            try
            {
                string error = "";
                var status = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Uploading Folders", logger);
                if (IsStopRequested())
                {
                    return;
                }
                this.m_objUserProgressService.Write(status);

                // 1. Source folders at this level
                var sourceFolders = srcService.GetContactFolders(srcUserId, currentSrcParentId, ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"Failed to fetch source contact folders (Parent ID: {currentSrcParentId ?? "Root"}): {error}", 201, "MigrateContactFoldersRecursive");
                    return;
                }

                // No children: a leaf, the recursion ends here.
                if (sourceFolders == null || sourceFolders.Count == 0)
                {
                    logger.WriteLog($"No contact folders found at this level (Parent ID: {currentSrcParentId ?? "Root"})", 208, "MigrateContactFoldersRecursive");
                    return;
                }

                logger.WriteLog($"Found {sourceFolders.Count} contact folders at this level", 212, "MigrateContactFoldersRecursive");

                // 2. Destination folders under the matching parent
                error = "";
                var desFolders = desService.GetContactFolders(desUserId, currentDesParentId, ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"Failed to fetch destination contact folders: {error}", 219, "MigrateContactFoldersRecursive");
                    return;
                }

                // 3. Normalized name -> destination id; the first folder with a name wins
                var desFolderDict = new Dictionary<string, string>();
                if (desFolders != null)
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
                            logger.WriteLog($"Error processing destination folder for dictionary: {ex.Message}", 239, "MigrateContactFoldersRecursive");
                        }
                    }
                }

                this.m_objUserProgressService.Write(status, true);

                // 4. Match or create each source folder, copy its contacts, then go down
                foreach (var srcFolder in sourceFolders)
                {
                    try
                    {
                        // Also checked per folder, so a stop lands between siblings.
                        if (IsStopRequested())
                        {
                            return;
                        }

                        error = "";

                        // Same normalization as the dictionary keys.
                        string folderName = srcFolder.DisplayName.Trim().ToLower();
                        string newFolderSrcPath = SrcPath + "/" + folderName;
                        string newFolderDestPath = DesPath + "/" + folderName;

                        string newDesFolderId = null;

                        if (desFolderDict.ContainsKey(folderName))
                        {
                            newDesFolderId = desFolderDict[folderName];
                            logger.WriteLog($"Info: Contact folder already exists in destination: {srcFolder.DisplayName}", 269, "MigrateContactFoldersRecursive");
                        }
                        else
                        {
                            FolderId newDesFolder = desService.CreateContactFolder(
                                currentDesParentId,
                                srcFolder.DisplayName,
                                desUserId,
                                ref error);

                            if (!string.IsNullOrEmpty(error) || newDesFolder == null || string.IsNullOrEmpty(newDesFolder.UniqueId))
                            {
                                // Skips this folder's contacts and subtree; siblings go on.
                                logger.WriteLog($"Error: Failed to create contact folder '{srcFolder.DisplayName}'. Error: {error}", 282, "MigrateContactFoldersRecursive");
                                continue;
                            }

                            newDesFolderId = newDesFolder.UniqueId;

                            // Later siblings with the same normalized name merge into this folder.
                            desFolderDict.Add(folderName, newDesFolderId);

                            logger.WriteLog($"Success: Created contact folder '{srcFolder.DisplayName}'", 291, "MigrateContactFoldersRecursive");
                        }

                        MigrateContactsInFolder(
                            srcService,
                            desService,
                            srcUserId,
                            desUserId,
                            srcFolder.Id,
                            newDesFolderId,
                            logger, newFolderSrcPath, newFolderDestPath);

                        // The pair of folders becomes the next level's parents.
                        MigrateContactFoldersRecursive(
                            srcService,
                            desService,
                            srcUserId,
                            desUserId,
                            srcFolder.Id,
                            newDesFolderId,
                            logger,
                            newFolderSrcPath,
                            newFolderDestPath);
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog($"Error: Exception processing contact folder '{srcFolder.DisplayName}': {ex.Message}", 317, "MigrateContactFoldersRecursive");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Error: Exception in MigrateContactFoldersRecursive: {ex.Message}", 323, "MigrateContactFoldersRecursive");
            }
            finally
            {
                // A closing status for this level, whatever happened above.
                try
                {
                    var status = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Uploading Folders", logger);
                    this.m_objUserProgressService.Write(status, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Lists one source folder's contacts, applies the Demo cap and hands the list to
        /// MigrateContactItems. Returns early on a stop, a fetch error or an empty folder.
        /// </summary>
        private void MigrateContactsInFolder(
            ContactOperations srcService,
            ContactOperations desService,
            string srcUserId,
            string desUserId,
            string srcFolderId,
            string desFolderId,
            LogGenerator logger, string SrcPath, string DesPath)
        {
            try
            {
                string error = "";
                var status = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Uploading Folders", logger);
                if (IsStopRequested())
                {
                    return;
                }
                this.m_objUserProgressService.Write(status);

                var contacts = srcService.GetContactItemsList(srcUserId, srcFolderId, ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"Error: Failed to fetch contacts from folder (ID: {srcFolderId}). Error: {error}", 363, "MigrateContactsInFolder");
                    return;
                }

                if (contacts == null || contacts.Count == 0)
                {
                    logger.WriteLog($"Info: No contacts found in folder (ID: {srcFolderId})", 369, "MigrateContactsInFolder");
                    return;
                }

                logger.WriteLog($"Info: Found {contacts.Count} contacts in folder. Starting migration...", 373, "MigrateContactsInFolder");

                // Demo: only what is left of the 25 after the items already recorded for this
                // source folder.
                if (m_licenseVersion == ToolVersion.Demo)
                {
                    ItemsDb itemsDb = new ItemsDb(this.m_DomainName, srcUserId, desUserId, TypeEnum.Contacts, srcFolderId, logger);
                    var itemCount = itemsDb.GetItemCount();
                    var remainingItems = this.MAX_Item_DEMO - itemCount;
                    if (remainingItems <= 0)
                    {
                        logger.WriteLog("Demo limit reached. No more contacts can be migrated from this folder.", 384, "MigrateContactsInFolder");
                        return;
                    }
                    contacts = contacts.Take(remainingItems).ToList();
                    logger.WriteLog($"Demo version limitation: migrating at most {remainingItems} contacts from folder (ID: {srcFolderId})", 388, "MigrateContactsInFolder");
                }

                this.m_objUserProgressService.Write(status, true);

                MigrateContactItems(
                    contacts,
                    srcFolderId,
                    new FolderId(desFolderId),
                    logger, srcService, desService, srcUserId, desUserId, SrcPath, DesPath);
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Error: Exception in MigrateContactsInFolder: {ex.Message}", 401, "MigrateContactsInFolder");
            }
            finally
            {
                try
                {
                    var status = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Uploading Folders", logger);
                    this.m_objUserProgressService.Write(status, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies the contacts one at a time, counting each as Migrated, Skipped or Failed. A
        /// contact is recorded in ItemsDb only after a successful create. The folder's history
        /// entry is added in the finally block.
        /// </summary>
        private void MigrateContactItems(List<ContactInfo> contacts, string sourceParentFolderId, FolderId destinationParentId, LogGenerator logger,
          ContactOperations srcService, ContactOperations desService, string srcUserId, string desUserId, string SrcPath, string DesPath)
        {
            // Built before the try so the finally block always has something to record.
            FileProgressStatus fileProgress = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Processing Contacts", logger);
            fileProgress.Type = "Contacts";
            try
            {
                MigrationStats stats = new MigrationStats();
                // Same key as the Demo count in MigrateContactsInFolder.
                ItemsDb itemsDb = new ItemsDb(m_DomainName, srcUserId, desUserId, TypeEnum.Contacts, sourceParentFolderId, logger);

                if (contacts == null || contacts.Count == 0)
                {
                    return;
                }

                stats.Total = contacts.Count;
                fileProgress = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, $"migrating Contacts", logger);
                fileProgress.Type = "Contacts";
                m_objUserProgressService.Write(fileProgress);

                // Progress is written every six items.
                int counter = 0;
                foreach (var contactInfo in contacts)
                {
                    try
                    {
                        if (counter > 5)
                        {
                            fileProgress = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, $"migrating Contacts", logger);
                            fileProgress.Type = "Contacts";
                            this.m_objUserProgressService.Write(fileProgress);
                            counter = 0;
                        }
                        counter++;

                        // Copied on an earlier run.
                        if (itemsDb.ItemExists(contactInfo.Id))
                        {
                            stats.Skipped++;
                            continue;
                        }

                        if (IsStopRequested())
                        {
                            return;
                        }

                        // Without an id a contact can be neither fetched nor recorded.
                        if (string.IsNullOrEmpty(contactInfo.Id))
                        {
                            logger.WriteLog("Warning: Skipping contact because ID is null or empty.", 471, "MigrateContactItems");
                            stats.Skipped++;
                            continue;
                        }

                        string error = "";

                        var sourceContact = srcService.GetContactContent(srcUserId, contactInfo.Id, ref error);
                        if (!string.IsNullOrEmpty(error) || sourceContact == null)
                        {
                            logger.WriteLog($"Error: Failed to fetch contact details (ID: {contactInfo.Id}). Error: {error}", 481, "MigrateContactItems");
                            stats.Failed++;
                            continue;
                        }

                        // An empty new id counts as a failure even without error text.
                        error = "";
                        var createdContact = desService.CreateContactInTarget(sourceContact, destinationParentId, desUserId, ref error);
                        if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(createdContact))
                        {
                            logger.WriteLog($"Error: Failed to create contact in destination (Source ID: {contactInfo.Id}). Error: {error}", 491, "MigrateContactItems");
                            stats.Failed++;
                            continue;
                        }

                        stats.Migrated++;
                        logger.WriteLog($"Success: Contact migrated. Source ID: {contactInfo.Id} | Name: {contactInfo.DisplayName} | Destination ID: {createdContact}", 497, "MigrateContactItems");
                        // Recorded only now, so a failed contact is tried again on the next run.
                        itemsDb.InsertItems(contactInfo.Id);
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog($"Error: Exception while migrating contact (ID: {contactInfo.Id}): {ex.Message}", 503, "MigrateContactItems");
                        stats.Failed++;
                    }
                }

                // Final counts; a stop above returns before this write.
                fileProgress = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, $"migrating Contacts", logger);
                fileProgress.Type = "Contacts";
                m_objUserProgressService.Write(fileProgress, true);
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Exception while migrating contacts of folder {SrcPath} of user {srcUserId}: {ex.Message}", 515, "MigrateContactItems");
            }
            finally
            {
                try
                {
                    // One history entry per folder, marked Stopped when the job was stopped or
                    // cancelled.
                    MigrationHistoryService migrationHistoryService = new MigrationHistoryService(m_JobId, m_SessionId, TypeEnum.Contacts, desUserId);
                    fileProgress.Status = IsStopRequested() ? "Stopped" : "Completed";
                    migrationHistoryService.Add(fileProgress);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// True when the job status is Stopped or Cancelled.
        /// </summary>
        private bool IsStopRequested()
        {
            var currState = this.m_objExecutionHandler.GetCurrentJobStatus();
            return currState == StatusEnum.Stopped || currState == StatusEnum.Cancelled;
        }

        /// <summary>
        /// Tenant, client id and secret for one side's sign-in.
        /// </summary>
        internal class Credentials
        {
            public string TenantId { get; set; }
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
        }
    }
}
