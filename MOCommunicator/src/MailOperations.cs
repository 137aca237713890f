/*
 * Mailbox mail over Microsoft Graph for the mail migration: lists and creates mail folders, lists
 * a folder's messages, downloads a message as MIME, turns MIME into a MapiMessage and that into a
 * Graph message JSON, and creates the message in a destination folder. The token comes from the
 * TokkenHandler at each call; errors come back through the ref strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Email.Mapi;
using CommonAPI;
using LocalOprations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace MOCommunicator
{
    public class GraphMailFolder
    {
        public string id { get; set; }
        public string displayName { get; set; }
    }

    public class MailMessageInfo
    {
        public string MessageId { get; set; }
    }

    /// <summary>
    /// IsSuccess is true only when the MIME download answered with a non-empty body.
    /// </summary>
    public class MimeContentResult
    {
        public bool IsSuccess { get; set; }
        public byte[] MimeBytes { get; set; }
    }

    public class MailOperations
    {
        private readonly TokkenHandler m_objTokken;
        private readonly LogGenerator m_objLogger;
        private readonly CExecutionHandlerForBackend m_objExecutionHandler;

        public MailOperations(TokkenHandler tokken, LogGenerator logger, CExecutionHandlerForBackend executionHandler)
        {
            m_objTokken = tokken;
            m_objLogger = logger;
            m_objExecutionHandler = executionHandler;
        }

        /// <summary>
        /// The top-level mail folders (parentId null or empty) or the child folders of parentId.
        /// </summary>
        public List<GraphMailFolder> GetMailFolders(ref string error, string userId, string parentId)
        {
            return GraphRequest.List(m_objTokken.GetToken(ref error), GraphRequest.FolderPath(userId, "mailFolders", parentId),
                f => new GraphMailFolder { id = f["id"]?.ToString(), displayName = f["displayName"]?.ToString() },
                m_objLogger, ref error);
        }

        /// <summary>
        /// Creates a folder at the top level (parentId null or empty) or under parentId; the new id.
        /// </summary>
        public string CreateFolder(string name, string parentId, string userId, ref string error)
        {
            return GraphRequest.Post(m_objTokken.GetToken(ref error), GraphRequest.FolderPath(userId, "mailFolders", parentId),
                new JObject { ["displayName"] = name }.ToString(), m_objLogger, ref error);
        }

        public List<MailMessageInfo> GetMailItemList(string userId, string folderId, ref string error)
        {
            return GraphRequest.List(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/mailFolders/{folderId}/messages",
                m => new MailMessageInfo { MessageId = m["id"]?.ToString() }, m_objLogger, ref error);
        }

        /// <summary>
        /// The message's MIME bytes; never null, IsSuccess false when nothing could be had.
        /// </summary>
        public MimeContentResult GetMimeContent(string userId, string messageId, ref string error)
        {
            byte[] bytes = GraphRequest.Send(m_objTokken.GetToken(ref error), Method.Get,
                $"/v1.0/users/{userId}/messages/{messageId}/$value", m_objLogger, ref error)?.RawBytes;
            return new MimeContentResult { IsSuccess = bytes != null && bytes.Length > 0, MimeBytes = bytes };
        }

        public MapiMessage ConvertMimeToMapi(byte[] mime, ref string error)
        {
            try
            {
                return new MapiMessage(mime);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog("Error: MIME could not be read: " + ex.Message, "ConvertMimeToMapi");
                return null;
            }
        }

        /// <summary>
        /// The Graph message JSON of msg: subject, HTML body if it has one (else the text body),
        /// sender, To/Cc/Bcc recipients, and its date as both sent and received time.
        /// </summary>
        public string ConvertMapiMsgToJson(MapiMessage msg, ref string error)
        {
            try
            {
                bool isHtml = !string.IsNullOrEmpty(msg.BodyHtml);
                var json = new JObject
                {
                    ["subject"] = msg.Subject ?? "",
                    ["body"] = new JObject { ["contentType"] = isHtml ? "html" : "text", ["content"] = isHtml ? msg.BodyHtml : msg.Body ?? "" },
                    ["toRecipients"] = Recipients(msg.To),
                    ["ccRecipients"] = Recipients(msg.Cc),
                    ["bccRecipients"] = Recipients(msg.Bcc)
                };
                if (!string.IsNullOrEmpty(msg.SenderEmailAddress)) json["from"] = Address(msg.SenderName, msg.SenderEmailAddress);
                if (msg.Date != DateTime.MinValue)
                {
                    json["sentDateTime"] = msg.Date;
                    json["receivedDateTime"] = msg.Date;
                }
                return json.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog("Error: message could not be converted: " + ex.Message, "ConvertMapiMsgToJson");
                return null;
            }
        }

        /// <summary>
        /// Posts a Graph message JSON into folderId; the new message id.
        /// </summary>
        public string CreateMail(string json, string folderId, string userId, ref string error)
        {
            return GraphRequest.Post(m_objTokken.GetToken(ref error), $"/v1.0/users/{userId}/mailFolders/{folderId}/messages",
                json, m_objLogger, ref error);
        }

        private static JArray Recipients(List<MimeKit.MailboxAddress> recipients)
        {
            return new JArray(recipients.Select(r => Address(r.Name, r.Address)));
        }

        private static JObject Address(string name, string address)
        {
            return new JObject { ["emailAddress"] = new JObject { ["name"] = name, ["address"] = address } };
        }
    }
}
