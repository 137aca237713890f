/*
 * Lists an organisation's sites, drives, folders and pages through the Microsoft Graph REST API,
 * and backs up one site's "Documents" drive to local disk. GetFilesFromSiteAsync picks the drive
 * and builds a dated folder under C:\new. TraverseFolder then walks the drive depth-first,
 * mirroring folders and fetching each file's size with GetFileDetailsAsync before passing it to
 * DownloadLargeFileInChunks. That method pulls consecutive byte ranges through GetBytesFromFile.
 * Each call builds its own RestClient and sends the caller's token as a bearer header. The only
 * instance state is the progress service used by the progress-tracking download overload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using LocalOprations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace MOCommunicator
{
    /// <summary>
    /// Has no state of its own except fileProgressStatusService, so methods can be called in any
    /// order; every request is made with the token passed into that call.
    /// </summary>
    public class SitesOperations
    {
        /// <summary>
        /// Sends one search request for all sites (and one more per further page of the result),
        /// then one group request per site to read its visibility. Error is set only when a
        /// listing request itself is unsuccessful; when it is the first, the returned list is
        /// empty, and when it is a further page, the list holds the sites of the pages before it.
        /// </summary>
        public List<SiteInfo> GetSites(string token, ref string Error)
        {
            List<SiteInfo> sites = new List<SiteInfo>();
            try
            {
                var client = new RestClient(CommonAPI.AllConstants.GraphUrl);
                var request = new RestRequest("/v1.0/sites?search=*", Method.Get);
                request.AddHeader("Authorization", "Bearer " + token);

                var response = client.Execute(request);

                if (response.IsSuccessful)
                {
                    var json = JObject.Parse(response.Content);
                    GraphRequest.AddNextPages(token, json, null, ref Error);

                    foreach (var site in json["value"])
                    {
                        try
                        {
                            string id = site["id"]?.ToString();
                            string name = site["name"]?.ToString();
                            string webUrl = site["webUrl"]?.ToString();

                            var uri = new Uri(webUrl);
                            string hostname = uri.Host;
                            string sitePath = uri.AbsolutePath.TrimEnd('/');

                            var groupReq = new RestRequest($"/v1.0/sites/{hostname}:{sitePath}:/group", Method.Get);
                            groupReq.AddHeader("Authorization", "Bearer " + token);
                            var groupRes = client.Execute(groupReq);

                            // Visibility has three sources: the group's own value (null if the
                            // field is absent), "No Group Site" when the group lookup answers
                            // BadRequest, and "Unknown" for any other failed status.
                            string visibility = "Unknown";
                            if (groupRes.IsSuccessful)
                            {
                                var groupJson = JObject.Parse(groupRes.Content!);
                                visibility = groupJson["visibility"]?.ToString();
                            }
                            else if (groupRes.StatusCode == System.Net.HttpStatusCode.BadRequest)
                            {
                                visibility = "No Group Site";
                            }

                            sites.Add(new SiteInfo
                            {
                                Id = id,
                                Name = name,
                                WebUrl = webUrl,
                                Visibility = visibility
                            });
                        }
                        catch
                        {
                            // Skip site on error
                        }
                    }
                }
                else
                {
                    // Prefers the transport exception message and falls back to the response body
                    // when there is none, for example on an HTTP error status.
                    Error = response?.ErrorException?.Message;
                    if (string.IsNullOrEmpty(Error))
                    {
                        Error = response?.Content;
                    }
                }
            }
            catch (Exception)
            {
            }

            return sites;
        }


        /// <summary>
        /// One drive item as returned by the listing methods; IsFolder comes from the presence of
        /// the "folder" facet, not from the name.
        /// </summary>
        public class ItemDetails
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool IsFolder { get; set; }
            public long Size { get; set; }
            public string? Verision { get; set; }
        }

        /// <summary>
        /// Shared by every call on this instance; only the progress overload of
        /// DownloadLargeFileInChunks writes to it, once before each chunk and once more with true
        /// in its finally block.
        /// </summary>
        LocalOprations.XmlFileProgressService fileProgressStatusService = new LocalOprations.XmlFileProgressService();

        /// <summary>
        /// Visibility holds either the group's visibility text or one of the fixed markers
        /// "Unknown" and "No Group Site" set in GetSites.
        /// </summary>
        public class SiteInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string WebUrl { get; set; }
            public string Visibility { get; set; }
        }


        /// <summary>
        /// Lists only the direct children of the drive root, with no recursion. Any failure,
        /// including a response body that is not JSON, is printed to the console, and the items
        /// gathered so far are returned.
        /// </summary>
        public async Task<List<ItemDetails>> GetDriveRootFolderAsync(string token, string siteId, string driveId)
        {
            var result = new List<ItemDetails>();

            try
            {
                var client = new RestClient(CommonAPI.AllConstants.GraphUrl);

                // 1. Build URL
                string url = $"/v1.0/sites/{siteId}/drives/{driveId}/root/children";

                // 2. Build Request
                var request = new RestRequest(url, Method.Get);
                request.AddHeader("Authorization", "Bearer " + token);

                var response = await client.ExecuteAsync(request);
                var json = JObject.Parse(response.Content);
                string error = "";
                GraphRequest.AddNextPages(token, json, null, ref error);
                if (!string.IsNullOrEmpty(error)) Console.WriteLine(error);

                if (json["value"] != null)
                {
                    foreach (var item in json["value"])
                    {
                        result.Add(new ItemDetails
                        {
                            Id = item["id"]?.ToString(),
                            Name = item["name"]?.ToString(),
                            IsFolder = item["folder"] != null,
                            Size = item["size"] != null ? (long)item["size"] : 0
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return result;
        }



        /// <summary>
        /// Returns a text log rather than data: the site id, every drive name, then one line per
        /// folder, file, download error or listing error in traversal order. Files are written
        /// under the local base folder as a side effect.
        /// </summary>
        public async Task<List<string>> GetFilesFromSiteAsync(string token, string siteid, string siteName)
        {
        
            List<string> resultList = new List<string>();
            var client = new RestSharp.RestClient(CommonAPI.AllConstants.GraphUrl);
            resultList.Add("SiteId: " + siteid);

            string backupName = siteName + "_backup";
            string today = DateTime.Now.ToString("yyyyMMdd");
            // For a siteName of Team, backupFolderName becomes Team_backup_ followed by today's local
            // date as eight digits, so runs on different days go to different folders.
            string backupFolderName = backupName + "_" + today;

            string baseFolder = @"C:\new\" + backupFolderName;


            // Drives
            var driveRequest = new RestRequest("/v1.0/sites/" + siteid + "/drives", Method.Get);
            driveRequest.AddHeader("Authorization", "Bearer " + token);
            var driveResponse = await client.ExecuteAsync(driveRequest);
            var driveJson = JObject.Parse(driveResponse.Content);
            string driveError = "";
            GraphRequest.AddNextPages(token, driveJson, null, ref driveError);
            if (!string.IsNullOrEmpty(driveError)) resultList.Add("Listing Error: " + driveError);

            // Stays empty unless some drive name contains "Documents"; that empty value is what
            // triggers the "Documents drive not found" return.
            string driveId = "";

            if (driveJson["value"] == null)
            {
                resultList.Add("No drives found");
                return resultList;
            }

            foreach (var drive in driveJson["value"])
            {
                string name = drive["name"].ToString();
                resultList.Add("Drive: " + name);

                // The match is case-sensitive and the loop does not break, so when several drive
                // names contain "Documents" the last one wins. GetSharePointItemsAsync, given no
                // drive, takes the first match instead.
                if (name.Contains("Documents"))
                {
                    driveId = drive["id"].ToString();
                }
            }

            if (string.IsNullOrEmpty(driveId))
            {
                resultList.Add("Documents drive not found");
                return resultList;
            }

            resultList.Add("------ FILES & FOLDERS ------");


                // Start recursion from root of drive
                await TraverseFolder(token, driveId, "root", baseFolder, resultList, client);
           


            return resultList;
        }

        /// <summary>
        /// Depth-first walk: each subfolder is fully processed, and each file fully downloaded,
        /// before the next sibling is handled, because every call is awaited in turn. The local
        /// directory is created before listing, so empty remote folders still appear on disk.
        /// </summary>
        private async Task TraverseFolder(string token, string driveId, string folderId, string localPath, List<string> resultList, RestClient client)
        {

            if (!Directory.Exists(localPath))
                Directory.CreateDirectory(localPath);

            var request = new RestRequest($"/v1.0/drives/{driveId}/items/{folderId}/children", Method.Get);
            request.AddHeader("Authorization", "Bearer " + token);

            var response = await client.ExecuteAsync(request);
            var json = JObject.Parse(response.Content);
            // An error body has no "value" array, so a folder that cannot be listed is left empty
            // locally and the walk continues with its parent's next item.
            if (json["value"] == null) return;
            string error = "";
            GraphRequest.AddNextPages(token, json, null, ref error);
            if (!string.IsNullOrEmpty(error)) resultList.Add("Listing Error: " + error);
            foreach (var item in json["value"])
            {
                string name = item["name"]?.ToString();
                string id = item["id"]?.ToString();

                // FOLDER → Recursion
                if (item["folder"] != null)
                {
                    string newPath = Path.Combine(localPath, name);
                    resultList.Add("Folder: " + newPath);

                    await TraverseFolder(token, driveId, id, newPath, resultList, client);
                }
                else
                {
                    // FILE → Save

                    string safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));

                    string savePath = Path.Combine(localPath, safeName);
                    resultList.Add("File: " + savePath);


                    // Any failure for this file is logged as a "Download Error" line and the walk
                    // carries on with the next item.
                    try
                    {
                        var fileDetails = await GetFileDetailsAsync(token, driveId, id);


                        // Uses the overload without progress tracking, so exceptions from the
                        // chunk loop propagate here and are caught by the catch below.
                        await DownloadLargeFileInChunks(token, driveId, id, savePath, fileDetails.Size);

                    }
                    catch (Exception ex)
                    {
                        resultList.Add("Download Error: " + ex.Message);
                    }

                }
            }
        }




        /// <summary>
        /// Lists the site's pages, through every page of the listing, and maps each to a PageDetail.
        /// Exceptions from the request or from parsing the body are not caught and reach the
        /// caller; a further page that fails is printed to the console.
        /// </summary>
        public async Task<List<PageDetail>> GetPageDetail(string token, String siteid)
        {
            List<PageDetail> result = new List<PageDetail>();

            var client = new RestClient(CommonAPI.AllConstants.GraphUrl);

            // 1️⃣ Build Request
            var request = new RestRequest("/v1.0/sites/" + siteid + "/pages", Method.Get);
            request.AddHeader("Authorization", "Bearer " + token);

            // 2️⃣ Send Request
            var response = await client.ExecuteAsync(request);

            if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
            {
                Console.WriteLine("erorr is scomr ");
            }
            // 3️⃣ Convert into JSON

            var resJson = JObject.Parse(response.Content);
            if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
            {
                Console.WriteLine("erorr is scomr ");
            }
            string pageError = "";
            GraphRequest.AddNextPages(token, resJson, null, ref pageError);
            if (!string.IsNullOrEmpty(pageError)) Console.WriteLine(pageError);
            // A body without a "value" array, such as an error response, yields an empty list.
            if (resJson["value"] == null)
            {
                return result;
            }
            // 4️⃣ Read all pages

            foreach (var item in resJson["value"])
            {
                result.Add(new PageDetail
                {
                    Id = item["id"]?.ToString(),
                    name = item["name"]?.ToString(),
                    weburl = item["webUrl"]?.ToString(),
                    Title = item["title"]?.ToString()
                });
            }

            // 5️⃣ return list
            return result;


        }


        /// <summary>
        /// Fetches one item's metadata and returns its size, download URL and name. It throws when
        /// the request fails, when the body carries an "error" object, when size is negative or
        /// missing, or when there is no download URL. A missing name becomes "unknown_file".
        /// </summary>
        public async Task<(long Size, string DownloadUrl, string FileName)> GetFileDetailsAsync(string token, string driveId, string fileId)
        {
            var client = new RestSharp.RestClient(CommonAPI.AllConstants.GraphUrl);
            var request = new RestRequest("/v1.0/drives/" + driveId + "/items/" + fileId, Method.Get);
            request.AddHeader("Authorization", "Bearer " + token);

            var response = await client.ExecuteAsync(request);

            if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
            {
                throw new Exception("Failed to get file details: " + response.Content);
            }


            var json = JObject.Parse(response.Content);

            if (json["error"] != null)
            {
                throw new Exception("Graph API Error: " + json["error"]["message"]?.ToString());
            }

            long size = json["size"] != null ? json["size"].ToObject<long>() : -1;
            // DownloadFileAsync requests this URL without any Authorization header, so it relies
            // on the URL itself granting access.
            string downloadUrl = json["@microsoft.graph.downloadUrl"]?.ToString();
            string name = json["name"]?.ToString();

            if (size < 0) throw new Exception("Invalid file size");
            if (string.IsNullOrEmpty(downloadUrl)) throw new Exception("Download URL missing");
            if (string.IsNullOrEmpty(name)) name = "unknown_file";

            return (size, downloadUrl, name);
        }
        /// <summary>
        /// Downloads the whole body in one GET and holds it in memory before writing it. The file
        /// is overwritten if present, and folderPath must already exist because this method does
        /// not create it.
        /// </summary>
        public async Task DownloadFileAsync(string downloadUrl, string fileName, string folderPath)
        {
            string fullpath = Path.Combine(folderPath, fileName);

            var client = new RestClient(downloadUrl);
            var request = new RestRequest();
            request.Method = Method.Get;
            var response = await client.ExecuteAsync(request);

            if (!response.IsSuccessful || response.RawBytes == null)
            {
                throw new Exception("Download failed: " + response.Content);
            }

            File.WriteAllBytes(fullpath, response.RawBytes);
        }

        /// <summary>
        /// Same loop as the plain overload, plus progress recording in fi. UploadedBytes is set to
        /// the start offset before each chunk is fetched, so it reports bytes already written, not
        /// bytes including the current chunk. A failed chunk is also written to fi.Remark, and every
        /// exception is rethrown to the caller after the finally block marks fi done.
        /// </summary>
        public async Task DownloadLargeFileInChunks(string token, string driveId, string fileId, string savePath, long fileSize,CommonAPI.FileProgressStatus fi)
        {
            try
            {
                // 10,485,760 bytes is 10 × 1024 × 1024, the largest range requested per call.
                long chunkSize = 10485760;
                long start = 0;
                string error = "";
                fi.FileSize = fileSize.ToString();



                string dir = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // FileMode.Create truncates any existing file, so every call starts writing from
                // byte zero.
                using (FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
                {
                    while (start < fileSize)
                    {
                        fi.UploadedBytes = start.ToString();
                        fileProgressStatusService.Write(fi, false);
                        // Range ends are inclusive, hence the minus one. For a fileSize of
                        // 25,000,000 the ranges are 0–10485759, 10485760–20971519 and
                        // 20971520–24999999, the last one clamped to fileSize − 1.
                        long end = Math.Min(start + chunkSize - 1, fileSize - 1);

                        byte[] data = GetBytesFromFile(token, driveId, fileId, start, end, ref error);

                        if (data == null || data.Length == 0)
                        {
                            fi.Remark = error;
                            fileProgressStatusService.Write(fi, false);
                            throw new Exception("Download failed: " + error);
                        }

                        await fs.WriteAsync(data, 0, data.Length);
                        start = end + 1;
                    }

                    // A 200 reply that ignores the Range header returns the whole file, so
                    // fs.Length ends up larger than fileSize; a short reply makes it smaller.
                    // Either mismatch throws here.
                    if (fs.Length != fileSize)
                    {
                        throw new Exception($"Incomplete download! Expected: {fileSize}, Got: {fs.Length}");
                    }
                }
            }
            catch (Exception) { throw; }
            finally
            {
                fileProgressStatusService.Write(fi, true);
            }
        }

        

        /// <summary>
        /// Writes the file from consecutive ranged requests and throws on the first failed chunk or
        /// on a final length mismatch. Callers need a fileSize that matches the remote content,
        /// such as the size from GetFileDetailsAsync.
        /// </summary>
        public async Task DownloadLargeFileInChunks(string token, string driveId, string fileId, string savePath,long fileSize)
        {
            long chunkSize = 10485760;
            long start = 0;
            string error = "";


            string dir = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
            {
                while (start < fileSize)
                {
                    long end = Math.Min(start + chunkSize - 1, fileSize - 1);

                    // Returns null instead of throwing, and fills error with the reason the throw
                    // below reports.
                    byte[] data = GetBytesFromFile(token, driveId, fileId, start, end, ref error);

                    if (data == null || data.Length == 0)
                    {
                        throw new Exception("Download failed: " + error);
                    }
                    
                    await fs.WriteAsync(data, 0, data.Length);
                    start = end + 1;
                }
                
                if (fs.Length != fileSize)
                {
                    throw new Exception($"Incomplete download! Expected: {fileSize}, Got: {fs.Length}");
                }
            }
        }

        /// <summary>
        /// Makes one ranged GET and accepts either 206 or 200. Failures never throw: it returns
        /// null and describes the cause in error. The base URL already includes /v1.0, so apiUrl is
        /// relative to it.
        /// </summary>
        private byte[] GetBytesFromFile(string acctoken, string driveId, string fileId, long startOffset, long endOffset, ref string error)
        {
            try
            {
                var client = new RestSharp.RestClient(CommonAPI.AllConstants.GraphUrl + "/v1.0");
                string apiUrl = $"drives/{driveId}/items/{fileId}/content";

                var request = new RestRequest(apiUrl, Method.Get);

                request.AddHeader("Authorization", "Bearer " + acctoken);
                // Both offsets are inclusive, so bytes=0-9 asks for ten bytes.
                request.AddHeader("Range", $"bytes={startOffset}-{endOffset}");

                var response = client.Execute(request);

                if (response.StatusCode != HttpStatusCode.PartialContent &&
                    response.StatusCode != HttpStatusCode.OK)
                {
                    error = $"Status: {response.StatusCode}, Content: {response.Content}";
                    return null;
                }

                // A successful status with an empty body is treated as a failure, so the caller's
                // loop cannot spin forever on zero-length chunks.
                if (response.RawBytes == null || response.RawBytes.Length == 0)
                {
                    error = "Empty response bytes";
                    return null;
                }

                return response.RawBytes;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }


        /// <summary>
        /// Same as the plain overload but reads the given version's content; an empty or null
        /// versionId falls back to the current content. fileSize must be the size of the content
        /// actually requested, or the length check throws.
        /// </summary>
        public async Task DownloadLargeFileInChunks(string token, string driveId, string fileId,string versionId,string savePath, long fileSize)
        {
            long chunkSize = 10485760;
            long start = 0;
            string error = "";

            string dir = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
            {
                while (start < fileSize)
                {
                    long end = Math.Min(start + chunkSize - 1, fileSize - 1);

                    byte[] data = GetBytesFromFile(token, driveId, fileId,
                                                versionId, start, end, ref error);

                    if (data == null || data.Length == 0)
                    {
                        throw new Exception("Download failed: " + error);
                    }

                    await fs.WriteAsync(data, 0, data.Length);
                    start = end + 1;
                }

                if (fs.Length != fileSize)
                {
                    throw new Exception($"Incomplete download! Expected: {fileSize}, Got: {fs.Length}");
                }
            }
        }

        /// <summary>
        /// Chooses the versions/{versionId}/content path when a version is given, otherwise the
        /// current content path. Status handling and null-with-error results match the unversioned
        /// GetBytesFromFile.
        /// </summary>
        private byte[] GetBytesFromFile(string acctoken, string driveId, string fileId,
                                        string versionId, long startOffset, long endOffset, 
                                        ref string error)
        {
            try
            {
                var client = new RestSharp.RestClient(CommonAPI.AllConstants.GraphUrl + "/v1.0");
                string apiUrl;

                if (!string.IsNullOrEmpty(versionId))
                {
                    apiUrl = $"drives/{driveId}/items/{fileId}/versions/{versionId}/content";
                }
                else
                {
                    apiUrl = $"drives/{driveId}/items/{fileId}/content";
                }

                var request = new RestRequest(apiUrl, Method.Get);

                request.AddHeader("Authorization", "Bearer " + acctoken);
                request.AddHeader("Range", $"bytes={startOffset}-{endOffset}");

                var response = client.Execute(request);

                if (response.StatusCode != HttpStatusCode.PartialContent &&
                    response.StatusCode != HttpStatusCode.OK)
                {
                    error = $"Status: {response.StatusCode}, Content: {response.Content}";
                    return null;
                }

                if (response.RawBytes == null || response.RawBytes.Length == 0)
                {
                    error = "Empty response bytes";
                    return null;
                }

                return response.RawBytes;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }



        /// <summary>
        /// Lists the children of the drive root or of folderId in the drive driverId. With no
        /// driverId it resolves the site's first drive whose name contains "Documents" and lists
        /// that one. Any exception is printed to the console and the items gathered so far are
        /// returned.
        /// </summary>
        public async Task<List<ItemDetails>> GetSharePointItemsAsync(string token, string siteId, string driverId, String folderId)
        {
            List<ItemDetails> result = new List<ItemDetails>();
            var client = new RestSharp.RestClient(CommonAPI.AllConstants.GraphUrl);
            try
            {
                string driveId = driverId;
                if (string.IsNullOrEmpty(driveId))
                {
                    // 1️⃣ Get Drives to identify "Documents" library
                    var driveRequest = new RestRequest("/v1.0/sites/" + siteId + "/drives", Method.Get);
                    driveRequest.AddHeader("Authorization", "Bearer " + token);
                    var driveResponse = await client.ExecuteAsync(driveRequest);
                    var driveJson = JObject.Parse(driveResponse.Content);
                    string driveError = "";
                    GraphRequest.AddNextPages(token, driveJson, null, ref driveError);
                    if (!string.IsNullOrEmpty(driveError)) Console.WriteLine("Error fetching SharePoint items: " + driveError);

                    // With no "value" array or no matching drive, the method returns an empty list
                    // without listing any items.
                    if (driveJson["value"] == null)
                    {
                        return result;
                    }

                    foreach (var drive in driveJson["value"])
                    {
                        if (drive["name"]?.ToString().Contains("Documents") == true)
                        {
                            driveId = drive["id"]?.ToString();
                            break;
                        }
                    }
                }

                if (string.IsNullOrEmpty(driveId))
                {
                    return result;
                }

                // 2️⃣ Get Items (root or specific folder)
                string url = folderId == "root"
                    ? $"/v1.0/sites/{siteId}/drives/{driveId}/root/children"
                    : $"/v1.0/sites/{siteId}/drives/{driveId}/items/{folderId}/children";

                var request = new RestRequest(url, Method.Get);
                request.AddHeader("Authorization", "Bearer " + token);
                var response = await client.ExecuteAsync(request);
                var json = JObject.Parse(response.Content);
                string error = "";
                GraphRequest.AddNextPages(token, json, null, ref error);
                if (!string.IsNullOrEmpty(error)) Console.WriteLine("Error fetching SharePoint items: " + error);

                if (json["value"] == null)
                {
                    return result;
                }

                foreach (var item in json["value"])
                {
                    var detail = new ItemDetails
                    {
                        Id = item["id"]?.ToString(),
                        Name = item["name"]?.ToString(),
                        IsFolder = item["folder"] != null,
                        Size = item["file"] != null ? (long)(item["size"] ?? 0) : 0
                    };
                    result.Add(detail);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching SharePoint items: " + ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Resolves the site first and then lists all of its drives as id/name pairs. siteUrl is
        /// appended after /sites/ as given, and the id from that response is used for the drives
        /// request. Nothing is caught here: a failed lookup, a body that is not JSON, a missing
        /// "value" array or a further page of drives that fails surfaces as an exception to the
        /// caller.
        /// </summary>
        public async Task<List<(string Id, string Name)>> GetDrivesAsync(string token, string siteUrl)
        {
            var result = new List<(string Id, string Name)>();
            var client = new RestClient(CommonAPI.AllConstants.GraphUrl);
            var siteRequest = new RestRequest("/v1.0/sites/" + siteUrl, Method.Get);
            siteRequest.AddHeader("Authorization", "Bearer " + token);
            var siteResponse = await client.ExecuteAsync(siteRequest);
            var siteJson = JObject.Parse(siteResponse.Content);
            string siteId = siteJson["id"]?.ToString();
            var driveRequest = new RestRequest("/v1.0/sites/" + siteId + "/drives", Method.Get);
            driveRequest.AddHeader("Authorization", "Bearer " + token);
            var driveResponse = await client.ExecuteAsync(driveRequest);
            var driveJson = JObject.Parse(driveResponse.Content);
            string driveError = "";
            GraphRequest.AddNextPages(token, driveJson, null, ref driveError);
            if (!string.IsNullOrEmpty(driveError)) throw new Exception(driveError);
            foreach (var drive in driveJson["value"])
            {
                string id = drive["id"].ToString();
                string name = drive["name"].ToString();

                result.Add((id, name));
            }

            return result;

        }
    }



    /// <summary>
    /// Page fields copied from the pages listing in GetPageDetail; any field missing in the
    /// response stays null.
    /// </summary>
    public class PageDetail
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string weburl { get; set; }
        public string name { get; set; }
    }
}
