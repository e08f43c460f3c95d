// Stand-in for Aspose.Email's MAPI message and attachment (a paid library that cannot be had
// here). A message keeps its fields as plain members, which the store file holds by name
// (PersonalStorage.cs); Properties answers the MAPI tags that the program reads from those same
// members, so the two never disagree. Saving hands on to MimeKit (EML, MHTML) and MsgKit (MSG).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Serialization;
using Aspose.Email.Storage.Pst;

namespace Aspose.Email.Mapi
{
    public static class MapiPropertyTag
    {
        public const long PR_MESSAGE_DELIVERY_TIME = 0x0E060040;
        public const long PR_CREATION_TIME = 0x30070040;
        public const long PR_START_DATE = 0x00600040;
        public const long PR_END_DATE = 0x00610040;
        public const long PR_LOCATION = 0x3A0D001F;
        public const long PR_ATTACH_SIZE = 0x0E200003;
        public const long PR_ATTACH_CONTENT_ID = 0x3712001E;
        public const long PR_ATTACH_CONTENT_ID_W = 0x3712001F;
        public const long PR_ATTACH_CONTENT_LOCATION = 0x3713001E;
        public const long PR_ATTACH_CONTENT_LOCATION_W = 0x3713001F;
        // The program reads these two by number.
        internal const long PR_ATTACHMENT_HIDDEN = 0x7FFE000B;
        internal const long PR_ATTACH_CONTENT_DISPOSITION_W = 0x3716001F;
    }

    public class MapiProperty
    {
        private readonly object _value;

        internal MapiProperty(object value) { _value = value; }

        // The raw bytes of a text value, in UTF-16 as MAPI keeps Unicode strings.
        public byte[] Data => _value is string text ? Encoding.Unicode.GetBytes(text) : null;

        public string GetString() => _value as string;
        public DateTime GetDateTime() => (DateTime)_value;
        public long GetLong() => Convert.ToInt64(_value);
        public bool GetBoolean() => (bool)_value;
    }

    /// <summary>The properties of a message or attachment by tag; a tag that is absent gives null.</summary>
    public class MapiPropertyCollection : Dictionary<long, MapiProperty>
    {
        public new MapiProperty this[long tag] => TryGetValue(tag, out var property) ? property : null;

        internal void Set(long tag, object value)
        {
            if (value != null && !(value is DateTime date && date == default) && !(value is string text && text.Length == 0) && !(value is false)) Add(tag, new MapiProperty(value));
        }
    }

    public class MapiMessage : IDisposable
    {
        [JsonPropertyName("id")] public string EntryIdString { get; set; }
        public string MessageClass { get; set; }
        public string Subject { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SentRepresentingName { get; set; }
        public string SentRepresentingEmailAddress { get; set; }
        // The recipients' names, and their addresses, each with ";" between them.
        public string DisplayTo { get; set; }
        public string To { get; set; }
        public DateTime DeliveryTime { get; set; }
        public DateTime ClientSubmitTime { get; set; }
        public string Body { get; set; }
        public string BodyHtml { get; set; }
        public string BodyRtf { get; set; }
        public string[] Categories { get; set; }
        public List<MapiAttachment> Attachments { get; set; } = new List<MapiAttachment>();

        [JsonInclude] internal bool IsRead { get; set; }
        [JsonInclude] internal DateTime CreationTime { get; set; }
        [JsonInclude] internal DateTime StartDate { get; set; }
        [JsonInclude] internal DateTime EndDate { get; set; }
        [JsonInclude] internal string Location { get; set; }
        [JsonInclude] internal MapiContact Contact { get; set; }
        [JsonInclude] internal MapiTask Task { get; set; }
        [JsonInclude] internal MapiJournal Journal { get; set; }
        [JsonInclude] internal MapiNote Note { get; set; }

        [JsonIgnore]
        public MapiPropertyCollection Properties
        {
            // Only these five tags can ever be present, and Set leaves out default dates, empty
            // text and false. The collection is also built anew on each read, so changes made to
            // it are lost. Aspose.Email's message instead carries every property it stores.
            get
            {
                var properties = new MapiPropertyCollection();
                properties.Set(MapiPropertyTag.PR_MESSAGE_DELIVERY_TIME, DeliveryTime);
                properties.Set(MapiPropertyTag.PR_CREATION_TIME, CreationTime);
                properties.Set(MapiPropertyTag.PR_START_DATE, StartDate);
                properties.Set(MapiPropertyTag.PR_END_DATE, EndDate);
                properties.Set(MapiPropertyTag.PR_LOCATION, Location);
                return properties;
            }
        }

        /// <summary>
        /// The calendar, contact, task, journal or note item that the message class names, built from
        /// this message's own fields; null for any other class.
        /// </summary>
        public object ToMapiMessageItem()
        {
            string messageClass = MessageClass ?? "";
            bool Is(string prefix) => messageClass.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            if (Is("IPM.Appointment") || Is("IPM.Schedule.Meeting"))
                return new MapiCalendar { Subject = Subject, Body = Body, Location = Location, StartDate = StartDate, EndDate = EndDate };
            if (Is("IPM.Contact"))
                return Contact ?? new MapiContact();
            if (Is("IPM.Task"))
            {
                var task = Task ?? new MapiTask();
                task.Subject = Subject;
                task.StartDate = StartDate;
                task.DueDate = EndDate;
                return task;
            }
            if (Is("IPM.Activity"))
            {
                var journal = Journal ?? new MapiJournal();
                journal.Subject = Subject;
                journal.StartTime = StartDate;
                journal.Duration = EndDate > StartDate && StartDate != default ? EndDate - StartDate : TimeSpan.Zero;
                return journal;
            }
            if (Is("IPM.StickyNote"))
                return Note ?? new MapiNote();
            return null;
        }

        public MailMessage ToMailMessage(MailConversionOptions options)
        {
            var mail = new MailMessage
            {
                Subject = Subject,
                From = (SenderName, SenderEmailAddress),
                To = Recipients(),
                Date = DeliveryTime,
                Body = Body,
                HtmlBody = BodyHtml,
                IsBodyHtml = !string.IsNullOrEmpty(BodyHtml)
            };
            // The RTF body is kept as one more alternative of the message body.
            if (options.PreserveRtfContent && !string.IsNullOrEmpty(BodyRtf)) mail.AlternateViews.Add(new AlternateView(BodyRtf, "rtf"));
            foreach (var attachment in Attachments) mail.Attachments.Add(new Attachment(attachment));
            return mail;
        }

        public void Save(Stream stream, SaveOptions options)
        {
            // Options are told apart only as MHT options or as the very DefaultMsgUnicode and
            // DefaultHtml instances. Any other options, DefaultMsg included, fall through to EML
            // in this stub, whereas Aspose.Email writes DefaultMsg as an MSG file.
            if (options is MhtSaveOptions mht)
            {
                // A web archive: the page as the root of a multipart/related body, with the images
                // that the page names beside it.
                var mail = ToMailMessage(new MailConversionOptions());
                mail.Body = null;
                mail.HtmlBody = HtmlPage(mht.MhtFormatOptions);
                mail.IsBodyHtml = true;
                mail.Attachments.RemoveAll(a => !a.IsLinkedFrom(mail.HtmlBody));
                mail.ToMime().WriteTo(stream);
            }
            else if (options == SaveOptions.DefaultMsgUnicode)
            {
                SaveMsg(stream);
            }
            else if (options == SaveOptions.DefaultHtml)
            {
                var page = Encoding.UTF8.GetBytes(HtmlPage(MhtFormatOptions.WriteHeader | MhtFormatOptions.HideExtraPrintHeader));
                stream.Write(page, 0, page.Length);
            }
            else
            {
                ToMailMessage(new MailConversionOptions()).ToMime().WriteTo(stream);
            }
        }

        public void Dispose() { }

        internal List<(string Name, string Address)> Recipients()
        {
            var names = (DisplayTo ?? "").Split(';', StringSplitOptions.TrimEntries);
            var addresses = (To ?? "").Split(';', StringSplitOptions.TrimEntries);
            return Enumerable.Range(0, Math.Max(names.Length, addresses.Length))
                .Select(i => (i < names.Length ? names[i] : "", i < addresses.Length ? addresses[i] : ""))
                .Where(r => r.Item1.Length > 0 || r.Item2.Length > 0)
                .ToList();
        }

        private void SaveMsg(Stream stream)
        {
            using var email = new MsgKit.Email(new MsgKit.Sender(SenderEmailAddress ?? "", SenderName ?? ""), Subject ?? "");
            foreach (var (name, address) in Recipients()) email.Recipients.AddTo(address, name);
            email.BodyText = Body;
            email.BodyHtml = BodyHtml;
            email.BodyRtf = BodyRtf;
            if (ClientSubmitTime != default) email.SentOn = ClientSubmitTime;
            if (DeliveryTime != default) email.ReceivedOn = DeliveryTime;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Attachments.Count; i++)
            {
                var attachment = new Attachment(Attachments[i]);
                // MsgKit refuses a second attachment of the same name.
                string name = names.Add(attachment.Name) ? attachment.Name : $"{i}_{attachment.Name}";
                bool inline = attachment.IsLinkedFrom(BodyHtml);
                email.Attachments.Add(new MemoryStream(attachment.Data), name, -1, inline, inline ? attachment.ContentId : "");
            }
            email.Save(stream);
        }

        // The message as one HTML page: the header block and the item's fields that the flags ask
        // for, then the body.
        private string HtmlPage(MhtFormatOptions flags)
        {
            var rows = new List<(string, string)>();
            if (flags.HasFlag(MhtFormatOptions.WriteHeader))
            {
                rows.Add(("From", string.IsNullOrEmpty(SenderEmailAddress) ? SenderName : $"{SenderName} <{SenderEmailAddress}>"));
                rows.Add(("Sent", ClientSubmitTime != default ? ClientSubmitTime.ToString("f") : DeliveryTime != default ? DeliveryTime.ToString("f") : ""));
                rows.Add(("To", string.IsNullOrEmpty(DisplayTo) ? To : DisplayTo));
                rows.Add(("Subject", Subject));
            }
            var item = ToMapiMessageItem();
            if (flags.HasFlag(MhtFormatOptions.RenderCalendarEvent) && item is MapiCalendar calendar)
            {
                rows.Add(("Location", calendar.Location));
                rows.Add(("Start", calendar.StartDate != default ? calendar.StartDate.ToString("f") : ""));
                rows.Add(("End", calendar.EndDate != default ? calendar.EndDate.ToString("f") : ""));
            }
            if (flags.HasFlag(MhtFormatOptions.RenderTaskFields) && item is MapiTask task)
            {
                rows.Add(("Status", task.Status.ToString()));
                rows.Add(("Priority", task.Priority.ToString()));
                rows.Add(("% Complete", $"{task.PercentComplete * 100}%"));
                rows.Add(("Start", task.StartDate != default ? task.StartDate.ToString("f") : ""));
                rows.Add(("Due", task.DueDate != default ? task.DueDate.ToString("f") : ""));
            }
            if (flags.HasFlag(MhtFormatOptions.RenderVCardInfo) && item is MapiContact contact)
            {
                string Join(params string[] values) => string.Join("; ", values.Where(v => !string.IsNullOrEmpty(v)));
                rows.Add(("Full Name", contact.NameInfo?.DisplayName));
                rows.Add(("E-mail", Join(contact.ElectronicAddresses?.Email1?.EmailAddress, contact.ElectronicAddresses?.Email2?.EmailAddress, contact.ElectronicAddresses?.Email3?.EmailAddress)));
                rows.Add(("Phone", Join(contact.Telephones?.PrimaryTelephoneNumber, contact.Telephones?.BusinessTelephoneNumber, contact.Telephones?.MobileTelephoneNumber, contact.Telephones?.HomeTelephoneNumber)));
                rows.Add(("Company", Join(contact.ProfessionalInfo?.CompanyName, contact.ProfessionalInfo?.DepartmentName)));
                rows.Add(("Job Title", contact.ProfessionalInfo?.Title));
                rows.Add(("Address", Join(contact.PhysicalAddresses?.WorkAddress?.Address, contact.PhysicalAddresses?.HomeAddress?.Address, contact.PhysicalAddresses?.OtherAddress?.Address)));
                rows.Add(("Web Page", Join(contact.PersonalInfo?.BusinessHomePage, contact.PersonalInfo?.PersonalHomePage)));
            }

            var page = new StringBuilder($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(Subject)}</title></head><body>\n");
            // The extra print header is the sender's name over a rule, as at the top of a printed message.
            if (!flags.HasFlag(MhtFormatOptions.HideExtraPrintHeader)) page.Append($"<p><b>{WebUtility.HtmlEncode(SenderName)}</b></p><hr>\n");
            var filled = rows.Where(r => !string.IsNullOrEmpty(r.Item2)).ToList();
            if (filled.Count > 0)
            {
                page.Append("<table>\n");
                foreach (var (label, value) in filled) page.Append($"<tr><th align=\"left\">{label}:</th><td>{WebUtility.HtmlEncode(value)}</td></tr>\n");
                page.Append("</table><hr>\n");
            }
            page.Append(!string.IsNullOrEmpty(BodyHtml) ? BodyHtml : $"<pre>{WebUtility.HtmlEncode(Body)}</pre>");
            return page.Append("\n</body></html>\n").ToString();
        }
    }

    public class MapiAttachment
    {
        public string LongFileName { get; set; }
        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public byte[] BinaryData { get; set; }
        // An embedded object's bytes, such as an attached message.
        public MapiObjectData ObjectData { get; set; }
        // The attachment's bytes, whichever of the two holds them.
        internal byte[] Data => BinaryData ?? ObjectData?.Data;

        [JsonInclude] internal string ContentId { get; set; }
        [JsonInclude] internal string ContentLocation { get; set; }
        [JsonInclude] internal string Disposition { get; set; }
        [JsonInclude] internal bool Hidden { get; set; }

        [JsonIgnore]
        public MapiPropertyCollection Properties
        {
            // As for the message, only these five tags can be present here, and they are rebuilt
            // on each read. Aspose.Email's attachment holds all its stored properties.
            get
            {
                var properties = new MapiPropertyCollection();
                properties.Set(MapiPropertyTag.PR_ATTACH_SIZE, (long?)Data?.Length);
                properties.Set(MapiPropertyTag.PR_ATTACH_CONTENT_ID_W, ContentId);
                properties.Set(MapiPropertyTag.PR_ATTACH_CONTENT_LOCATION_W, ContentLocation);
                properties.Set(MapiPropertyTag.PR_ATTACHMENT_HIDDEN, Hidden);
                properties.Set(MapiPropertyTag.PR_ATTACH_CONTENT_DISPOSITION_W, Disposition);
                return properties;
            }
        }

        public void Save(Stream stream)
        {
            var data = Data ?? Array.Empty<byte>();
            stream.Write(data, 0, data.Length);
        }
    }

    public class MapiObjectData
    {
        public byte[] Data { get; set; }
    }
}
