/*
 * Outlook task folders and tasks over Microsoft Graph for the task migration: lists and creates
 * task folders, lists a folder's tasks, reads one task's JSON and creates it in a destination
 * folder. Task folders have no child folders, so a parent id lists nothing and a new folder is
 * always made at the top level. The ExchangeService the callers pass is only kept.
 */
using System.Collections.Generic;
using CommonAPI;
using LocalOprations;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace MOCommunicator
{
    public class TaskInfo
    {
        public string Id { get; set; }
        public string Subject { get; set; }
    }

    public class TaskOperations
    {
        private readonly ExchangeService m_objService;
        private readonly LogGenerator m_objLogger;
        private readonly TokkenHandler m_objTokken;
        private readonly CExecutionHandlerForBackend m_objExecutionHandler;

        public TaskOperations(ExchangeService service, LogGenerator logger, TokkenHandler tokken, CExecutionHandlerForBackend executionHandler)
        {
            m_objService = service;
            m_objLogger = logger;
            m_objTokken = tokken;
            m_objExecutionHandler = executionHandler;
        }

        /// <summary>
        /// The user's task folders for a null parent; an empty list for any other parent.
        /// </summary>
        public List<FolderInfo> GetTaskFolders(string userId, string parentId, ref string error)
        {
            if (parentId != null) return new List<FolderInfo>();
            return GraphRequest.List(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/outlook/taskFolders",
                f => new FolderInfo { Id = f["id"]?.ToString(), DisplayName = f["name"]?.ToString() }, m_objLogger, ref error);
        }

        /// <summary>
        /// Creates a top-level task folder whatever parentId is; null on failure.
        /// </summary>
        public FolderId CreateTaskFolder(string parentId, string name, string userId, ref string error)
        {
            string id = GraphRequest.Post(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/outlook/taskFolders",
                new JObject { ["name"] = name }.ToString(), m_objLogger, ref error);
            return id == null ? null : new FolderId(id);
        }

        public List<TaskInfo> GetTaskItemsList(string userId, string folderId, ref string error)
        {
            return GraphRequest.List(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/outlook/taskFolders/{folderId}/tasks",
                t => new TaskInfo { Id = t["id"]?.ToString(), Subject = t["subject"]?.ToString() }, m_objLogger, ref error);
        }

        public JObject GetTaskContent(string userId, string taskId, ref string error)
        {
            return GraphRequest.Json(m_objTokken.GetToken(ref error), Method.Get, $"/v1.0/users/{userId}/outlook/tasks/{taskId}", m_objLogger, ref error);
        }

        /// <summary>
        /// Posts the task, less its id and read-only fields, into the folder; the new id.
        /// </summary>
        public string CreateTaskInTarget(JObject task, FolderId folder, string userId, ref string error)
        {
            return GraphRequest.Post(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/outlook/taskFolders/{folder?.UniqueId}/tasks",
                GraphRequest.ForCreate(task), m_objLogger, ref error);
        }
    }
}
