/*
 * Contact folders and contacts over Microsoft Graph for the contact migration: lists and creates
 * contact folders (top level or under a parent), lists a folder's contacts, reads one contact's
 * JSON and creates it in a destination folder.
 */
using System.Collections.Generic;
using CommonAPI;
using LocalOprations;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace MOCommunicator
{
    public class ContactInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public class ContactOperations
    {
        private readonly TokkenHandler m_objTokken;
        private readonly LogGenerator m_objLogger;
        private readonly CExecutionHandlerForBackend m_objExecutionHandler;

        public ContactOperations(TokkenHandler tokken, LogGenerator logger, CExecutionHandlerForBackend executionHandler)
        {
            m_objTokken = tokken;
            m_objLogger = logger;
            m_objExecutionHandler = executionHandler;
        }

        /// <summary>
        /// The top-level contact folders (parentId null or empty) or the child folders of parentId.
        /// </summary>
        public List<FolderInfo> GetContactFolders(string userId, string parentId, ref string error)
        {
            return GraphRequest.List(m_objTokken.GetToken(ref error), GraphRequest.FolderPath(userId, "contactFolders", parentId),
                f => new FolderInfo { Id = f["id"]?.ToString(), DisplayName = f["displayName"]?.ToString() }, m_objLogger, ref error);
        }

        /// <summary>
        /// Creates a folder at the top level (parentId null or empty) or under parentId; null on failure.
        /// </summary>
        public FolderId CreateContactFolder(string parentId, string name, string userId, ref string error)
        {
            string id = GraphRequest.Post(m_objTokken.GetToken(ref error), GraphRequest.FolderPath(userId, "contactFolders", parentId),
                new JObject { ["displayName"] = name }.ToString(), m_objLogger, ref error);
            return id == null ? null : new FolderId(id);
        }

        public List<ContactInfo> GetContactItemsList(string userId, string folderId, ref string error)
        {
            return GraphRequest.List(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/contactFolders/{folderId}/contacts",
                c => new ContactInfo { Id = c["id"]?.ToString(), DisplayName = c["displayName"]?.ToString() }, m_objLogger, ref error);
        }

        public JObject GetContactContent(string userId, string contactId, ref string error)
        {
            return GraphRequest.Json(m_objTokken.GetToken(ref error), Method.Get, $"/v1.0/users/{userId}/contacts/{contactId}", m_objLogger, ref error);
        }

        /// <summary>
        /// Posts the contact, less its id and read-only fields, into the folder; the new id.
        /// </summary>
        public string CreateContactInTarget(JObject contact, FolderId folder, string userId, ref string error)
        {
            return GraphRequest.Post(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/contactFolders/{folder?.UniqueId}/contacts",
                GraphRequest.ForCreate(contact), m_objLogger, ref error);
        }
    }
}
