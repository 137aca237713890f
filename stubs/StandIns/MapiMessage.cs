/*
 * STAND-IN for the MapiMessage of Aspose.Email. The paid Aspose.Email package is not used: this
 * class parses MIME bytes with MimeKit and keeps only the members MailOperations reads to build a
 * Graph message JSON (subject, text and HTML body, sender, To/Cc/Bcc recipients, date). The member
 * names follow the paid library's; the constructor from MIME bytes is this stand-in's own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Aspose.Email.Mapi
{
    public enum MapiRecipientType
    {
        MAPI_TO = 1,
        MAPI_CC = 2,
        MAPI_BCC = 3
    }

    public class MapiRecipient
    {
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public MapiRecipientType RecipientType { get; set; }
    }

    public class MapiMessage
    {
        /// <summary>
        /// Parses one MIME message; MimeKit's FormatException when the bytes are not one.
        /// </summary>
        public MapiMessage(byte[] mimeBytes)
        {
            using var stream = new MemoryStream(mimeBytes);
            var mime = MimeMessage.Load(stream);
            Subject = mime.Subject;
            Body = mime.TextBody;
            BodyHtml = mime.HtmlBody;
            var sender = mime.From.Mailboxes.FirstOrDefault() ?? mime.Sender;
            SenderName = sender?.Name;
            SenderEmailAddress = sender?.Address;
            Recipients = Convert(mime.To, MapiRecipientType.MAPI_TO)
                .Concat(Convert(mime.Cc, MapiRecipientType.MAPI_CC))
                .Concat(Convert(mime.Bcc, MapiRecipientType.MAPI_BCC)).ToList();
            // MIME has one date, the Date header; it serves as both times (UTC, MinValue if absent).
            ClientSubmitTime = DeliveryTime = mime.Date == DateTimeOffset.MinValue ? DateTime.MinValue : mime.Date.UtcDateTime;
        }

        public string Subject { get; }
        public string Body { get; }
        public string BodyHtml { get; }
        public string SenderName { get; }
        public string SenderEmailAddress { get; }
        public List<MapiRecipient> Recipients { get; }
        public DateTime ClientSubmitTime { get; }
        public DateTime DeliveryTime { get; }

        private static IEnumerable<MapiRecipient> Convert(InternetAddressList list, MapiRecipientType type)
        {
            return list.Mailboxes.Select(m => new MapiRecipient { DisplayName = m.Name, EmailAddress = m.Address, RecipientType = type });
        }
    }
}
