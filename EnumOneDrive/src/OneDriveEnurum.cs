/*
 * Backs up each user in a job's list by walking their drive item tree and copying it into a new
 * timestamped folder under the job's destination. Before each user it checks for a stop request
 * and for licence state: demo, demo expired, module not subscribed or expired, and the item limit.
 * UserDrive gets a token and the first item list, then ProcessDriveItems recurses through folders,
 * creating local directories and handing each file to DownloadLargeFileInChunks. One
 * FileProgressStatus object per user is shared by the whole walk and rewritten to the progress
 * store as files start and chunks land. Every item name passes through ToExtendedLengthPath, which
 * rejects names that resolve outside their parent folder.
 */
using CommonAPI;
using LicenseApi;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EnumOneDrive
{
    public class PlaceholderClass
    {
    }
    /// <summary>
    /// startBackup sets the job id, licence controller, token handler, execution handler and
    /// licence version as instance fields, and the other methods read them, so one instance carries
    /// the state of one running job.
    /// </summary>
    public class OneDriveEnurum
    {
        // --------------- Tool (Licencing) Configurations
        int m_ToolId = 33;
        /// <summary>
        /// The module id and name are passed to every licence call: module status, item limit,
        /// storage check and storage update.
        /// </summary>
        int m_ModuleId = 33;
        string m_ModuleName = "One Drive Backup";
        string m_ToolName = "Solrevo Office 365 Backup";
        private LicenseController? m_LicController;
        /// <summary>
        /// Stays Demo until startBackup replaces it with the licence controller's result. Later
        /// code branches on Demo, DemoExpired and every other value.
        /// </summary>
        private ToolVersion m_ToolVersion = ToolVersion.Demo; // this will decide if it demo or not
        // --------------- Tool (Licencing) Configurations Code Ends Here
        private TokkenHandler? m_objTokenHandler;
        private LogGenerator? m_objLogger;
        /// <summary>
        /// Records per-user outcome keyed by job id and user id. This covers completed, backing up,
        /// and not subscribed with a reason text.
        /// </summary>
        private XmlUserMappingService objMappingService = new XmlUserMappingService();

        private CExecutionHandlerForBackend? m_objExecutionHandler;

        /// <summary>
        /// Every write in this class passes the same per-user status object, so each write carries
        /// the latest file name, size and byte count.
        /// </summary>
        private XmlFileProgressService fileProgressStatusService = new();

        public string m_jobid;
        /// <summary>
        /// Allows up to three holders at once. Each user's task takes a slot before it starts and
        /// gives it back in its finally block.
        /// </summary>
        Semaphore m_SemaphoreForUsersControl = new Semaphore(3, 3);

        Credentials m_SrcCred = new Credentials();
        /// <summary>
        /// Checks stop and licence rules for each user in list order. It then runs that user's
        /// backup on a pool task and waits for it before moving on. A break ends the whole job,
        /// while continue only skips the current user.
        /// </summary>
        public async Task startBackup(Job objJob, LogGenerator objLogger)
        {
            m_jobid = objJob.Id;

            // --- Tool (Licencing) Configurations
            m_LicController = new LicenseController(m_ToolId, m_ToolName);
            // Licence state is read once per job, so a change during the run is not seen until the
            // next startBackup.
            m_ToolVersion = m_LicController.GetLicenceStatus(15);
            // --- Tool (Licencing) Configurations Code Ends Here

            // Here Assinged Credentials
            m_SrcCred = new Credentials
            {
                TenantId = objJob.SourceCredential.TenantId,
                ClientId = objJob.SourceCredential.ClientId,
                ClientSecret = objJob.SourceCredential.ClientSecret
            };

            if (m_SrcCred == null) return;

            // A null destination ends the job before any user status or progress record is
            // written.
            if (objJob.DestinationPath == null) return;

            // 🔹 Execution Status Tracking
            var executionService = new XmlExecutionStatusService();
            // This handler is keyed by the job id and is what the stop checks before each user and
            // at each folder level consult.
            m_objExecutionHandler = new CExecutionHandlerForBackend(executionService, objJob.Id);
            // 🔹 Execution Status Tracking

            for (int i = 0; i < objJob.OneDriveUsersList.Count; i++)
            {
                var user = objJob.OneDriveUsersList[i];

                // If reading the job status throws, the exception is ignored and the user is
                // processed as if not stopped.
                try
                {
                    //checking if user stopped the process
                    if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                    {
                        objLogger.WriteLog(
                            $"Process Stopped by User",
                            112, "startBackup");
                        break;
                    }
                }
                catch (Exception) { }


                // Demo mode pins the job to one user. The first user id is saved when nothing is
                // stored yet (null, empty, or the literal "Empty"). Any other id is marked
                // UserNotSubscribed and ends the loop. For example, with stored id "a" and list
                // [a, b, c], a is backed up, b is marked, and c is never reached.
                if (m_ToolVersion == ToolVersion.Demo)
                {
                    var mail = DemoUserTrack.DemoUserIdMailRetrive();
                    if (string.IsNullOrEmpty(mail) || mail == "Empty")
                    {
                        DemoUserTrack.DemoUserIDMailSave(user.Id);
                    }
                    else
                    {
                        if (user.Id != mail)
                        {
                            objMappingService.UpdateStatus(m_jobid, user.Id, TypeEnum.OneDrive, StatusEnum.UserNotSubscribed, "You Used Different User in Demo");
                            break;
                        }
                    }
                }

                // Create initial status
                var initialStatus = new FileProgressStatus
                {
                    JobId = m_jobid,
                    UserId = user.Id,
                    FileId = "",
                    FileName = "",
                    SourcePath = $"OneDrive {user.Id}",
                    DestinationPath = objJob.DestinationPath,
                    Status = "Running",
                    LastUpdated = DateTime.UtcNow,
                    Type = "OndDreive"
                };

                // An expired demo stops at the first user. Only that user gets a status record,
                // and no user in the job is backed up.
                if (m_ToolVersion == ToolVersion.DemoExpired)
                {
                    objMappingService.UpdateStatus(m_jobid, user.Id, TypeEnum.SharedDrive, StatusEnum.UserNotSubscribed, "Demo Experied");
                    break;
                }
                else
                {
                    if (m_ToolVersion == ToolVersion.Demo)
                    {
                        var mail = DemoUserTrack.DemoUserIdMailRetrive();
                        if (string.IsNullOrEmpty(mail) || mail == "Empty")
                        {
                            DemoUserTrack.DemoUserIDMailSave(user.Id);
                        }
                        else
                        {
                            if (user.Id != mail)
                            {
                                objMappingService.UpdateStatus(m_jobid, user.Id, TypeEnum.OneDrive, StatusEnum.UserNotSubscribed, "You Used Different User in Demo");
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A module that is not subscribed or has expired marks the current user
                        // and ends the loop for all remaining users.
                        if (m_LicController.GetModuleStatus(m_ModuleId, m_ModuleName) == ModuleStatus.NotSubscribed)
                        {
                            objMappingService.UpdateStatus(m_jobid, user.Id, TypeEnum.SharedDrive, StatusEnum.UserNotSubscribed, "Not subscribed");
                            break;
                        }
                        else if (m_LicController.GetModuleStatus(m_ModuleId, m_ModuleName) == ModuleStatus.Expired)
                        {
                            objMappingService.UpdateStatus(m_jobid, user.Id, TypeEnum.SharedDrive, StatusEnum.UserNotSubscribed, "Modele Experied");
                            break;
                        }
                        else
                        {
                            string ErrorMsg = "";
                            // Reaching the item limit skips only this user, and later users are
                            // still checked. The error text returned here is not read.
                            ItemStatus itemLimitResult = m_LicController.GetItemStatusOnAddItem(m_ModuleId, m_ModuleName, user.Id, out ErrorMsg);
                            if (itemLimitResult == ItemStatus.LimitReached)
                                continue;
                        }
                    }
                }
                // Blocks the calling thread until one of the three slots is free.
                m_SemaphoreForUsersControl.WaitOne();
                var task = Task.Run(async () =>
                {
                    try
                    {
                        objMappingService.UpdateStatus(objJob.Id, user.Id, TypeEnum.OneDrive, StatusEnum.Backingup, null);
                        var objUser = new User
                        {
                            UserId = user.Id,
                            onedesitinatioonpath = objJob.DestinationPath
                        };

                        // Create processing task
                        await UserDrive(objUser, objLogger, initialStatus);
                        // UserDrive catches its own exceptions and returns normally. A token or
                        // listing error or a stop sets the shared status to Failed or Stopped and
                        // writes the user's record, so the completed status is written only
                        // while it still reads Running.
                        if (initialStatus.Status == "Running")
                            objMappingService.UpdateStatus(m_jobid, user.Id, TypeEnum.OneDrive, StatusEnum.UserCompleted, null);
                        fileProgressStatusService.Write(initialStatus, false);
                    }
                    finally
                    {
                        // Write final status in UI
                        fileProgressStatusService.Write(initialStatus, true);

                        // Releasing in finally frees the slot even if UserDrive or a status write
                        // throws.
                        m_SemaphoreForUsersControl.Release();
                    }
                });
                task.Wait();
            }
        }
        /// <summary>
        /// Gets a token, builds this user's root folder path and lists the first level of items. It
        /// then hands everything to ProcessDriveItems. Token or listing errors are logged, the user
        /// is marked Failed and the method returns without touching disk. Any other exception is
        /// logged and swallowed.
        /// </summary>
        public async Task UserDrive(User objUser, LogGenerator logger, FileProgressStatus initialStatus)
        {
            string error = "";
            try
            {
                string userID = objUser.UserId;
                logger = new LogGenerator(userID, m_jobid);

                // 2. Auth & Token
                TokkenHandler objTokenHandler = new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger);
                // Kept in a field because folder listings and DownloadLargeFileInChunks build
                // their OneDriveOperations from this field, not from the local variable.
                m_objTokenHandler = objTokenHandler;
                string token = objTokenHandler.GetToken(ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"[Error]: {error}", 261, "UserDrive");
                    objMappingService.UpdateStatus(m_jobid, userID, TypeEnum.OneDrive, StatusEnum.Failed, error);
                    initialStatus.Status = "Failed";
                    return;
                }

                // 3. Destination Path
                string destinationPath = objUser.onedesitinatioonpath;
                // The folder name is "OneDrive_Backup" plus local time as yyyyMMdd_HHmmss, so
                // every run gets a new folder. On Windows the \\?\ prefix lets later paths in
                // this tree exceed the usual length limit.
                string userRootPath = (OperatingSystem.IsWindows() ? @"\\?\" : "") + Path.Combine(destinationPath, "OneDrive_Backup" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                // 4. Fetch Root Items
                List<OneDriveOperations.ItemDetails> rootItems = new OneDriveOperations(m_objTokenHandler, logger, m_objExecutionHandler).GetItems("", userID, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"[API Error]: {error}", 276, "UserDrive");
                    objMappingService.UpdateStatus(m_jobid, userID, TypeEnum.OneDrive, StatusEnum.Failed, error);
                    initialStatus.Status = "Failed";
                    return;
                }

                await ProcessDriveItems(rootItems, token, userID, userRootPath, logger, initialStatus);
            }
            catch (Exception ex)
            {
                logger.WriteLog($"[Exception]: {ex.Message}", 293, "UserDrive");;
            }
        }
        /// <summary>
        /// Recurses once per folder level, sharing one status object and one token. A stop request
        /// is checked on entry and returns from this level only, so the caller's loop carries on
        /// with its remaining items. A failing item is logged and the loop moves to the next
        /// sibling.
        /// </summary>
        public async Task ProcessDriveItems(List<OneDriveOperations.ItemDetails> items, string token, string userId, string localPath, LogGenerator logger, FileProgressStatus initialStatus)
        {
            try
            {
                //checking if user stopped the process
                if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                {
                    objMappingService.UpdateStatus(m_jobid, userId, TypeEnum.OneDrive, StatusEnum.UserNotSubscribed, "stopped by user");
                    initialStatus.Status = "Stopped";
                    return;
                }

                fileProgressStatusService.Write(initialStatus, true);
            }
            catch (Exception) { }



            try
            {
                // Declared inside each call, so the demo file count applies per folder level, not
                // per user.
                int filecount = 0;
                foreach (var item in items)
                {
                    try
                    {
                        if (item.isFile)
                        {
                            // Update for file
                            fileProgressStatusService.Write(initialStatus, true);
                            // The path is built and checked before anything is logged or
                            // downloaded. A name that escapes the parent throws and is logged by
                            // the per-item catch.
                            string fileSavePath = ToExtendedLengthPath(localPath, item.Name);
                            logger.WriteLog($"File: {item.Name}", 396, "ProcessDriveItems");
                            logger.WriteLog($"File Size: {item.Size} bytes", 397, "ProcessDriveItems");
                            // Update the status record with file metadata


                            initialStatus.FileName = item.Name;
                            // This replaces the "OneDrive <id>" source text set in startBackup for
                            // the rest of this user's walk.
                            initialStatus.SourcePath = item.Name;
                            initialStatus.FileSize = item.Size.ToString();

                            // Save initial status (before download starts)
                            fileProgressStatusService.Write(initialStatus, false);

                            if (m_ToolVersion == ToolVersion.Demo)
                            {
                                // Counting starts at zero, so files 1 to 20 pass and the 21st hits
                                // this break. The break also drops any later subfolders in the
                                // same folder.
                                if (filecount > 19)
                                {
                                    break;
                                }
                                filecount++;
                                // 20971520 bytes is 20 × 1024 × 1024. Larger files are skipped,
                                // but they were already counted above, so they use up one of the
                                // 20 places.
                                if (item.Size > 20971520)
                                {

                                    continue;
                                }
                            }
                            else if (m_ToolVersion != ToolVersion.Demo)
                            {
                                string ErrorMsg = "";
                                // Outside demo mode, a file that would exceed the allowed storage
                                // is skipped and the walk moves on to the next item.
                                if (!m_LicController.isStorageAvailable(m_ModuleId, m_ModuleName, userId, item.Size, out ErrorMsg))
                                {
                                    continue;
                                }
                            }

                            try
                            {
                                await DownloadLargeFileInChunks(token, userId, item.Id, fileSavePath, item.Size, initialStatus);
                                // Storage use is added only when the download returned without
                                // throwing. A failed download goes to the catch below instead.
                                m_LicController.UpdateStorage(m_ModuleId, m_ModuleName, userId, item.Size, out string ErrorMsg);
                                logger.WriteLog($"Download PASSED: {item.Name}", 450, "ProcessDriveItems");
                            }
                            catch (Exception ex)
                            {
                                logger.WriteLog($"Download FAILED ({item.Name}): {ex.Message}", 454, "ProcessDriveItems");
                            }
                        }
                        else
                        {
                            // Folders are checked the same way as files. An existing directory is
                            // reused, so repeated names in one listing share one local folder.
                            string currentFolderPath = ToExtendedLengthPath(localPath, item.Name);
                            if (!Directory.Exists(currentFolderPath))
                            {
                                Directory.CreateDirectory(currentFolderPath);
                            }

                            logger.WriteLog($"Folder: {item.Name}", 359, "ProcessDriveItems");
                            string folderError = "";
                            // A listing error is logged, but recursion still runs on whatever list
                            // GetItems returned.
                            var children = new OneDriveOperations(m_objTokenHandler, logger, m_objExecutionHandler).GetItems(item.Id, userId, out folderError);

                            if (!string.IsNullOrEmpty(folderError)) logger.WriteLog($"[Child API Error]: {folderError}", 372, "ProcessDriveItems");
                            await ProcessDriveItems(children, token, userId, currentFolderPath, logger, initialStatus);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog($"Item Error ({item.Name}): {ex.Message}", 460, "ProcessDriveItems");;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"[Process Error]: {ex.Message}", 469, "ProcessDriveItems");;
            }
        }
        /// <summary>
        /// Downloads the file in inclusive byte ranges of 10 × 1024 × 1024 bytes. For example,
        /// 26214400 bytes gives 0–10485759, 10485760–20971519 and 20971520–26214399. A zero-size
        /// file skips the loop and leaves an empty file. The final length check then compares 0
        /// with 0 and passes.
        /// </summary>
        public async Task DownloadLargeFileInChunks(string token, string userId, string fileId, string savePath, long fileSize, FileProgressStatus initialStatus)
        {
            long bytesPerChunk = 10 * 1024 * 1024; // 10MB
            long downloadedBytes = 0;
            string error = "";
            initialStatus.FileSize = fileSize.ToString();

            // Ensure directory exists
            string directoryPath = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // FileMode.Create overwrites any existing file at this path. The last argument
            // requests asynchronous I/O for WriteAsync.
            using (FileStream fileStream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
                MOCommunicator.OneDriveOperations objOneDriveOperations = new MOCommunicator.OneDriveOperations(m_objTokenHandler, m_objLogger, m_objExecutionHandler);

                while (downloadedBytes < fileSize)
                {
                    long end = Math.Min(downloadedBytes + bytesPerChunk - 1, fileSize - 1);
                    // Progress is written before each chunk is fetched, so it shows bytes already
                    // written, never the chunk now in flight.
                    initialStatus.UploadedBytes = downloadedBytes.ToString();
                    fileProgressStatusService.Write(initialStatus, false);




                    try
                    {
                        var executionService = new XmlExecutionStatusService();
                        // Like the other stop checks, this handler is keyed by the job id.
                        m_objExecutionHandler = new CExecutionHandlerForBackend(executionService, m_jobid);
                        //checking if user stopped the process
                        if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                        {
                            objMappingService.UpdateStatus(m_jobid, userId, TypeEnum.OneDrive, StatusEnum.UserNotSubscribed, "stopped by user");
                            initialStatus.Status = "Stopped";
                            // A stop ends the download as a failure, so the caller neither logs it
                            // as passed nor adds its size to the storage used.
                            throw new OperationCanceledException("stopped by user");
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException) { }



                    byte[] chunkData = objOneDriveOperations.GetBytesFromFile(userId, fileId, fileSize, downloadedBytes, end, out error);

                    // A null or empty chunk throws with the API error text. The file written so
                    // far stays on disk, and the caller logs the failure.
                    if (chunkData == null || chunkData.Length == 0)
                        throw new Exception("Download failed: " + error);

                    await fileStream.WriteAsync(chunkData, 0, chunkData.Length);
                    // The next range starts right after the inclusive end of this one.
                    downloadedBytes = end + 1;
                }

                // Final Integrity Check
                if (fileStream.Length != fileSize)
                    throw new Exception($"Incomplete download! Expected: {fileSize}, Got: {fileStream.Length}");
            }
        }

        /// <summary>
        /// Joins a parent path and an item name, then returns an absolute path, with the \\?\
        /// prefix on Windows. Both paths are resolved without the prefix and compared ignoring case. For
        /// example, parent D:\P with name "..\x" resolves to D:\x and throws. The name "." resolves
        /// to D:\P itself, which lacks the trailing separator, so it throws too.
        /// </summary>
        internal static string ToExtendedLengthPath(string parentPath, string childName)
        {
            // Use this for folder creation AND recursion
            string combined = Path.Combine(parentPath, childName);

            // The child must resolve to an entry inside the parent folder
            string parentFull = Path.GetFullPath(StripExtendedLengthPrefix(parentPath));
            string childFull = Path.GetFullPath(StripExtendedLengthPrefix(combined));
            // The trailing separator stops a sibling such as D:\Px from passing as a child of
            // D:\P.
            string parentWithSeparator = Path.EndsInDirectorySeparator(parentFull)
                ? parentFull
                : parentFull + Path.DirectorySeparatorChar;
            if (!childFull.StartsWith(parentWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Item name '{childName}' does not resolve inside '{parentPath}'.");
            }

            // Get the absolute path (resolves 'C:\Path\..' and gives a clean 'C:\Full\Path')
            if (!Path.IsPathRooted(combined))
            {
                // A relative combined path is made absolute here. A rooted one is returned as
                // joined, without resolving "." or "..".
                combined = Path.GetFullPath(combined);
            }

            // Add the long path prefix (Windows only)
            if (OperatingSystem.IsWindows() && !combined.StartsWith(@"\\?\"))
            {
                combined = @"\\?\" + combined;
            }

            return combined;
        }

        private static string StripExtendedLengthPrefix(string path)
        {
            // Removes the four-character \\?\ prefix so GetFullPath sees an ordinary path. Other
            // paths are returned unchanged.
            return path.StartsWith(@"\\?\") ? path.Substring(4) : path;
        }
        /// <summary>
        /// Filled in startBackup from the job's source credential, then passed field by field to
        /// TokkenHandler in UserDrive.
        /// </summary>
        internal class Credentials
        {
            public string TenantId { get; set; }
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
        }

        /// <summary>
        /// startBackup fills UserId and onedesitinatioonpath. UserDrive reads only those two.
        /// </summary>
        public class User
        {
            public string UserId { get; set; }
            public string Name { get; set; }
            public string onedesitinatioonpath { get; set; }
        }
    }
}
