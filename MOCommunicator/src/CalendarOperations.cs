/*
 * Calendars and events over Microsoft Graph for the calendar migration: lists and creates
 * calendars, lists a calendar's events, reads one event's JSON and creates it in a destination
 * calendar. Calendars have no child calendars, so a parent id lists nothing and a new calendar is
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
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Subject { get; set; }
    }

    public class CalendarOperations
    {
        private readonly ExchangeService m_objService;
        private readonly TokkenHandler m_objTokken;
        private readonly LogGenerator m_objLogger;
        private readonly CExecutionHandlerForBackend m_objExecutionHandler;

        public CalendarOperations(ExchangeService service, TokkenHandler tokken, LogGenerator logger, CExecutionHandlerForBackend executionHandler)
        {
            m_objService = service;
            m_objTokken = tokken;
            m_objLogger = logger;
            m_objExecutionHandler = executionHandler;
        }

        /// <summary>
        /// The user's calendars for a null parent; an empty list for any other parent.
        /// </summary>
        public List<FolderInfo> GetCalendarFolders(string userId, string parentId, ref string error)
        {
            if (parentId != null) return new List<FolderInfo>();
            return GraphRequest.List(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/calendars",
                c => new FolderInfo { Id = c["id"]?.ToString(), DisplayName = c["name"]?.ToString() }, m_objLogger, ref error);
        }

        /// <summary>
        /// Creates a top-level calendar whatever parentId is; null on failure.
        /// </summary>
        public FolderId CreateCalendarFolder(string parentId, string name, string userId, ref string error)
        {
            string id = GraphRequest.Post(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/calendars",
                new JObject { ["name"] = name }.ToString(), m_objLogger, ref error);
            return id == null ? null : new FolderId(id);
        }

        public List<CalendarEvent> GetCalendarEventsItem(string userId, string folderId, ref string error)
        {
            return GraphRequest.List(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/calendars/{folderId}/events",
                e => new CalendarEvent { Id = e["id"]?.ToString(), Subject = e["subject"]?.ToString() }, m_objLogger, ref error);
        }

        public JObject getEventContent(string userId, string eventId, ref string error)
        {
            return GraphRequest.Json(m_objTokken.GetToken(ref error), Method.Get, $"/v1.0/users/{userId}/events/{eventId}", m_objLogger, ref error);
        }

        /// <summary>
        /// Posts the event, less its id and read-only fields, into the calendar; the new id.
        /// </summary>
        public string CreateAppointmentInTarget(JObject evt, FolderId folder, string userId, ref string error)
        {
            return GraphRequest.Post(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/calendars/{folder?.UniqueId}/events",
                GraphRequest.ForCreate(evt), m_objLogger, ref error);
        }
    }
}
