/*
 * Reads one user's OneDrive through Microsoft Graph for the OneDrive backup: lists the children of
 * the drive root or of a folder, and fetches one byte range of a file. The token comes from the
 * TokkenHandler at each call; errors come back through the out strings.
 */
using System.Collections.Generic;
using CommonAPI;
using LocalOprations;
using RestSharp;

namespace MOCommunicator
{
    public class OneDriveOperations
    {
        private readonly TokkenHandler m_objTokken;
        private readonly LogGenerator m_objLogger;
        private readonly CExecutionHandlerForBackend m_objExecutionHandler;

        public OneDriveOperations(TokkenHandler tokken, LogGenerator logger, CExecutionHandlerForBackend executionHandler)
        {
            m_objTokken = tokken;
            m_objLogger = logger;
            m_objExecutionHandler = executionHandler;
        }

        /// <summary>
        /// One drive item; isFile comes from the presence of the "file" facet.
        /// </summary>
        public class ItemDetails
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public long Size { get; set; }
            public bool isFile { get; set; }
        }

        /// <summary>
        /// The direct children of the drive root (parentId "") or of the folder parentId; empty
        /// with error set on failure.
        /// </summary>
        public List<ItemDetails> GetItems(string parentId, string userId, out string error)
        {
            error = null;
            string path = string.IsNullOrEmpty(parentId)
                ? $"/v1.0/users/{userId}/drive/root/children"
                : $"/v1.0/users/{userId}/drive/items/{parentId}/children";
            return GraphRequest.List(m_objTokken.GetToken(ref error), path, item => new ItemDetails
            {
                Id = item["id"]?.ToString(),
                Name = item["name"]?.ToString(),
                Size = (long?)item["size"] ?? 0,
                isFile = item["file"] != null
            }, m_objLogger, ref error);
        }

        /// <summary>
        /// Bytes start..end (inclusive) of the file, asked for with a Range header; the answer may
        /// be 206 or a plain 200. Null with error set on failure or an empty body.
        /// </summary>
        public byte[] GetBytesFromFile(string userId, string fileId, long fileSize, long start, long end, out string error)
        {
            error = null;
            var response = GraphRequest.Send(m_objTokken.GetToken(ref error), Method.Get,
                $"/v1.0/users/{userId}/drive/items/{fileId}/content", m_objLogger, ref error, range: $"bytes={start}-{end}");
            if (response == null) return null;
            if (response.RawBytes == null || response.RawBytes.Length == 0)
            {
                error = "Empty response bytes";
                m_objLogger?.WriteLog($"Error: empty content for file {fileId}", "GetBytesFromFile");
                return null;
            }
            return response.RawBytes;
        }
    }
}
