// Stand-in for Aspose.Email's MIME message, its save options and its licence (a paid library that
// cannot be had here). A MailMessage is written as EML through MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Email.Mapi;
using MimeKit;

namespace Aspose.Email
{
    public class License
    {
        // No licence key can be checked here, so every licence is refused.
        public void SetLicense(Stream stream) => throw new InvalidOperationException("The Aspose.Email stand-in accepts no licence.");
    }

    public class MailConversionOptions
    {
        public bool PreserveRtfContent { get; set; }
    }

    public enum MailMessageSaveType { EmlFormat }

    [Flags]
    public enum MhtFormatOptions { None = 0, WriteHeader = 1, HideExtraPrintHeader = 2, RenderCalendarEvent = 4, RenderVCardInfo = 8, RenderTaskFields = 16 }

    public class SaveOptions
    {
        public static SaveOptions DefaultEml { get; } = new EmlSaveOptions(MailMessageSaveType.EmlFormat);
        /// <summary>
        /// Here both are bare SaveOptions with no format of their own, unlike Aspose.Email, where
        /// DefaultMsgUnicode is a MsgSaveOptions and DefaultHtml an HtmlSaveOptions.
        /// </summary>
        public static SaveOptions DefaultMsgUnicode { get; } = new SaveOptions();
        public static SaveOptions DefaultHtml { get; } = new SaveOptions();
    }

    public class EmlSaveOptions : SaveOptions
    {
        public EmlSaveOptions(MailMessageSaveType saveType) { }

        // Attached messages are always written as the bytes they were stored with.
        public bool PreserveEmbeddedMessageFormat { get; set; }
    }

    public class MhtSaveOptions : SaveOptions
    {
        public MhtFormatOptions MhtFormatOptions { get; set; }
    }

    public class AlternateView
    {
        internal AlternateView(string text, string textSubtype)
        {
            Text = text;
            TextSubtype = textSubtype;
        }

        internal string Text { get; }
        internal string TextSubtype { get; }
    }

    public class Attachment
    {
        internal Attachment(MapiAttachment attachment)
        {
            Name = attachment.LongFileName ?? attachment.FileName ?? attachment.DisplayName ?? "attachment";
            ContentType = new System.Net.Mime.ContentType(MimeTypes.GetMimeType(Name));
            Data = attachment.Data ?? Array.Empty<byte>();
            ContentId = attachment.ContentId?.Trim('<', '>');
            ContentLocation = attachment.ContentLocation;
        }

        public string Name { get; }
        public System.Net.Mime.ContentType ContentType { get; }
        internal byte[] Data { get; }
        internal string ContentId { get; }
        internal string ContentLocation { get; }

        // Whether the HTML shows this attachment: an image that it names by content id or location.
        internal bool IsLinkedFrom(string html) =>
            !string.IsNullOrEmpty(html) &&
            (!string.IsNullOrEmpty(ContentId) && html.Contains("cid:" + ContentId, StringComparison.OrdinalIgnoreCase) ||
             !string.IsNullOrEmpty(ContentLocation) && html.Contains(ContentLocation, StringComparison.OrdinalIgnoreCase));
    }

    public class MailMessage : IDisposable
    {
        internal string Subject { get; set; }
        internal (string Name, string Address) From { get; set; }
        internal List<(string Name, string Address)> To { get; set; } = new List<(string, string)>();

        public DateTime Date { get; set; }
        public string Body { get; set; }
        public string HtmlBody { get; set; }
        public bool IsBodyHtml { get; set; }
        public List<AlternateView> AlternateViews { get; } = new List<AlternateView>();
        public List<Attachment> Attachments { get; } = new List<Attachment>();

        public void Save(Stream stream, EmlSaveOptions options) => ToMime().WriteTo(stream);

        public void Dispose() { }

        internal MimeMessage ToMime()
        {
            var message = new MimeMessage { Subject = Subject ?? "" };
            if (Date != default) message.Date = Date;
            message.From.Add(new MailboxAddress(From.Name ?? "", From.Address ?? ""));
            foreach (var (name, address) in To) message.To.Add(new MailboxAddress(name, address));

            // The text alternatives come plain first and HTML last, the order of preference.
            var alternative = new MultipartAlternative();
            if (Body != null || !IsBodyHtml) alternative.Add(new TextPart("plain") { Text = Body ?? "" });
            foreach (var view in AlternateViews) alternative.Add(new TextPart(view.TextSubtype) { Text = view.Text });
            if (IsBodyHtml) alternative.Add(new TextPart("html") { Text = HtmlBody ?? "" });
            MimeEntity body = alternative.Count == 1 ? alternative[0] : alternative;

            // Images that the HTML shows go beside it in multipart/related; the rest are attachments.
            var related = new MultipartRelated { body };
            var mixed = new Multipart("mixed");
            foreach (var attachment in Attachments)
            {
                bool linked = IsBodyHtml && attachment.IsLinkedFrom(HtmlBody);
                var part = new MimePart(attachment.ContentType.MediaType)
                {
                    ContentDisposition = new ContentDisposition(linked ? ContentDisposition.Inline : ContentDisposition.Attachment),
                    FileName = attachment.Name,
                    Content = new MimeContent(new MemoryStream(attachment.Data)),
                    ContentTransferEncoding = ContentEncoding.Base64
                };
                if (linked)
                {
                    part.ContentId = attachment.ContentId;
                    if (!string.IsNullOrEmpty(attachment.ContentLocation)) part.ContentLocation = new Uri(attachment.ContentLocation, UriKind.RelativeOrAbsolute);
                    related.Add(part);
                }
                else mixed.Add(part);
            }
            if (related.Count > 1) body = related;
            if (mixed.Count > 0)
            {
                mixed.Insert(0, body);
                body = mixed;
            }
            message.Body = body;
            return message;
        }
    }
}
