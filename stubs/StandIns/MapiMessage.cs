/*
 * STAND-IN for the MapiMessage of Aspose.Email. The paid package is not used: this class parses
 * MIME bytes with MimeKit and keeps only what MailOperations reads to build a Graph message JSON
 * (subject, text and HTML body, sender, To/Cc/Bcc recipients, date).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Aspose.Email.Mapi
{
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
            To = mime.To.Mailboxes.ToList();
            Cc = mime.Cc.Mailboxes.ToList();
            Bcc = mime.Bcc.Mailboxes.ToList();
            // MinValue when the message has no Date header.
            Date = mime.Date == DateTimeOffset.MinValue ? DateTime.MinValue : mime.Date.UtcDateTime;
        }

        public string Subject { get; }
        public string Body { get; }
        public string BodyHtml { get; }
        public string SenderName { get; }
        public string SenderEmailAddress { get; }
        public List<MailboxAddress> To { get; }
        public List<MailboxAddress> Cc { get; }
        public List<MailboxAddress> Bcc { get; }
        public DateTime Date { get; }
    }
}
