/*
 * The one request helper of the Graph operation classes (mail, calendar, task, contact, OneDrive,
 * directory), and the reader of further listing pages for SitesOperations. It sends a RestSharp
 * request to AllConstants.GraphUrl with the caller's bearer token and turns any failure into the
 * error string the migrators read: the Graph error body, else the transport message, else the HTTP
 * status. Each failure is logged once under the calling method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CommonAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace MOCommunicator
{
    internal static class GraphRequest
    {
        /// <summary>
        /// Fields Graph sets itself; they are taken out of an item before it is posted again.
        /// </summary>
        private static readonly string[] ReadOnlyFields =
        {
            "id", "changeKey", "createdDateTime", "lastModifiedDateTime", "parentFolderId", "calendarId",
            "iCalUId", "webLink", "hasAttachments"
        };

        /// <summary>
        /// Sends one request and returns the response when its status is 2xx, else null with error
        /// set. A null token sends nothing: GetToken has already set error (or there is no token).
        /// </summary>
        internal static RestResponse Send(string token, Method method, string path, LogGenerator logger, ref string error,
            string body = null, string range = null, [CallerMemberName] string caller = "")
        {
            if (string.IsNullOrEmpty(token))
            {
                if (string.IsNullOrEmpty(error)) error = "No access token";
                return null;
            }
            try
            {
                using var client = new RestClient(AllConstants.GraphUrl);
                var request = new RestRequest(path, method);
                request.AddHeader("Authorization", "Bearer " + token);
                if (range != null) request.AddHeader("Range", range);
                if (body != null) request.AddStringBody(body, DataFormat.Json);

                var response = client.Execute(request);
                if (response.IsSuccessful) return response;

                // RestSharp also sets ErrorException on an HTTP error status, so the Graph error
                // body is taken first and the exception message only when there is no body.
                error = response.Content;
                if (string.IsNullOrEmpty(error)) error = response.ErrorException?.Message;
                if (string.IsNullOrEmpty(error)) error = $"HTTP {(int)response.StatusCode} {response.StatusCode}";
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            logger?.WriteLog($"Error: {method} {path} failed: {error}", caller);
            return null;
        }

        /// <summary>
        /// Sends one request and parses the answer as a JSON object; null on any failure.
        /// </summary>
        internal static JObject Json(string token, Method method, string path, LogGenerator logger, ref string error,
            string body = null, [CallerMemberName] string caller = "")
        {
            var response = Send(token, method, path, logger, ref error, body, null, caller);
            if (response == null) return null;
            try
            {
                return JObject.Parse(response.Content);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger?.WriteLog($"Error: {method} {path} answered no JSON object: {error}", caller);
                return null;
            }
        }

        /// <summary>
        /// GETs a Graph list and maps each entry of its "value" array, through all its pages;
        /// empty on failure, and the pages before it when a further page fails.
        /// </summary>
        internal static List<T> List<T>(string token, string path, Func<JToken, T> map, LogGenerator logger, ref string error,
            [CallerMemberName] string caller = "")
        {
            var json = Json(token, Method.Get, path, logger, ref error, null, caller);
            if (json != null) AddNextPages(token, json, logger, ref error, caller);
            return (json?["value"] as JArray)?.Select(map).ToList() ?? new List<T>();
        }

        /// <summary>
        /// Graph returns a long listing in pages: while a page carries "@odata.nextLink", that URL
        /// is requested and its "value" entries are appended to json's own "value" array, so the
        /// caller reads the whole listing. A further page that cannot be read ends the listing
        /// there and describes the cause in error.
        /// </summary>
        internal static void AddNextPages(string token, JObject json, LogGenerator logger, ref string error,
            [CallerMemberName] string caller = "")
        {
            JObject page = json;
            while (page?["@odata.nextLink"]?.ToString() is { Length: > 0 } nextLink && json["value"] is JArray values)
            {
                page = Json(token, Method.Get, nextLink, logger, ref error, null, caller);
                foreach (var item in page?["value"] ?? new JArray())
                    values.Add(item);
            }
        }

        /// <summary>
        /// POSTs a JSON body and returns the "id" of the created object; null on failure.
        /// </summary>
        internal static string Post(string token, string path, string body, LogGenerator logger, ref string error,
            [CallerMemberName] string caller = "")
        {
            return Json(token, Method.Post, path, logger, ref error, body, caller)?["id"]?.ToString();
        }

        /// <summary>
        /// The user's top-level folders of one kind, such as "mailFolders" (parentId null or
        /// empty), or the child folders of parentId.
        /// </summary>
        internal static string FolderPath(string userId, string folders, string parentId)
        {
            return string.IsNullOrEmpty(parentId)
                ? $"/v1.0/users/{userId}/{folders}"
                : $"/v1.0/users/{userId}/{folders}/{parentId}/childFolders";
        }

        /// <summary>
        /// The item's JSON less its id, "@odata." annotations and read-only fields, ready to be
        /// posted as a new item; the item itself is left unchanged. Null gives null.
        /// </summary>
        internal static string ForCreate(JObject item)
        {
            if (item == null) return null;
            var copy = (JObject)item.DeepClone();
            foreach (var property in copy.Properties().ToList())
            {
                if (property.Name.Contains("@odata.") || ReadOnlyFields.Contains(property.Name)) property.Remove();
            }
            return copy.ToString(Formatting.None);
        }
    }
}
