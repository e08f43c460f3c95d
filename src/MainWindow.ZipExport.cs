/*
 * Recursively copies one folder of an Outlook store, and then its subfolders, into an open ZIP
 * archive. Each folder becomes a directory entry, and each message that passes the filters becomes
 * one file converted to the requested format, with its attachments in a matching sub-folder. The
 * filters are the trial cap, an optional entry-ID set, the item-type choice, skipped system
 * classes, folder-class validity and an inclusive date range. The archive and every filter setting
 * pass unchanged down the recursion, while the folder's path inside the archive grows at each
 * level. A folder's own messages are written before any of its subfolders are visited.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Shapes;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Aspose.Words;
using Microsoft.Web.WebView2.Core;


using Path = System.IO.Path;

namespace PstConverter.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The call that starts the export passes isRoot as true, so currentPath is used as the top
        /// prefix without adding the store's name. A subfolder call adds its sanitized display name
        /// to the parent's path. The trial counter is a local, so the limit of 10 applies to each
        /// folder separately and not to the whole export.
        /// </summary>
        private void ExportFolderToZip(
    PersonalStorage ost,
    FolderInfo folder,
    ZipArchive archive,
    string currentPath,
    string format,
    bool isTrial,
    bool isRoot = false,
    string baseName = "",
    bool skipDeleted = false,
    bool skipEmpty = false,
    string mailNaming = null,
    string calendarNaming = null,
    DateTime? filterStartDate = null,
    DateTime? filterEndDate = null,
    string itemTypes = null,
    bool forceSkipMessages = false,
    HashSet<string> targetEntryIds = null)
        {
            // A root folder adds no name segment of its own, so its items sit directly under
            // currentPath.
            string fileName = isRoot ? "" : SanitizeFolderName(folder.DisplayName);
            string pathInContainer;
            if (isRoot)
                pathInContainer = currentPath;
            else
                pathInContainer = string.IsNullOrEmpty(currentPath) ? fileName : Path.Combine(currentPath, fileName);

            // Path.Combine uses backslashes on Windows, but ZIP entry names use forward slashes,
            // so they are swapped here before the name is used.
            pathInContainer = pathInContainer.Replace("\\", "/");
            // The trailing slash makes the entry a directory and serves as the prefix for every
            // file below it. An empty root path stays empty, so its items go to the top of the
            // archive.
            if (!string.IsNullOrEmpty(pathInContainer) && !pathInContainer.EndsWith("/")) pathInContainer += "/";

            bool isDeletedFolder = IsDeletedItemsFolder(folder.DisplayName);
            // A deleted-items folder, or any folder under one when the caller forces it, still
            // gets its directory entry but no messages. Because of the early return further down,
            // none of its subfolders are visited either.
            bool shouldSkipMessages = forceSkipMessages || (skipDeleted && isDeletedFolder);

            // An empty leaf folder is dropped entirely, with no directory entry, unless
            // IsDefaultOutlookFolder accepts its name. That keeps standard folders visible even
            // when they are empty.
            if (skipEmpty && folder.ContentCount == 0 && !folder.EnumerateFolders().Any() && !IsDefaultOutlookFolder(folder.DisplayName))
            {
                return;
            }

            if (!string.IsNullOrEmpty(pathInContainer))
            {
                // Any failure to add the directory entry is ignored, so the folder's messages are
                // still written under the same prefix.
                try { archive.CreateEntry(pathInContainer); } catch { }
            }

            IEnumerable<MessageInfo> messages;
            try
            {
                // GetContents is called first and its result is discarded; the messages are then
                // taken from EnumerateMessages.
                folder.GetContents();
                messages = folder.EnumerateMessages();
            }
            catch
            {
                // If that fails, the overload taking true is tried, and then plain enumeration
                // again. An exception from this last attempt is not caught inside this method.
                try { messages = folder.GetContents(true); } catch { messages = folder.EnumerateMessages(); }
            }

            int count = 0;
            foreach (var msgInfo in messages)
            {
                if (shouldSkipMessages) continue;

                // The counter goes up only after a message has passed every filter, and before it
                // is converted. A message that then fails to save still uses up one of the 10
                // trial slots.
                if (isTrial && count >= 10) break;

                // With a target set, only messages whose entry ID string is in it are exported. A
                // null set exports everything.
                if (targetEntryIds != null && !targetEntryIds.Contains(msgInfo.EntryIdString)) continue;

                // Structural message class filtering (Item Types)
                if (string.Equals(itemTypes, "EMails Only", StringComparison.OrdinalIgnoreCase) || string.Equals(itemTypes, "Emails Only", StringComparison.OrdinalIgnoreCase))
                {
                    // In the emails-only mode, a message with no class is dropped, and so is any
                    // class not starting with IPM.Note or REPORT.IPM.Note (for example
                    // IPM.Appointment).
                    if (msgInfo.MessageClass == null || 
                        (!msgInfo.MessageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase) && 
                         !msgInfo.MessageClass.StartsWith("REPORT.IPM.Note", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                }
                
                // Skip configuration and sync records
                string mc = msgInfo.MessageClass ?? "";
                // Hidden configuration and sync items are never exported. Their classes start with
                // IPM.Configuration, IPM.Microsoft or IPM.Conf.
                if (mc.StartsWith("IPM.Configuration", StringComparison.OrdinalIgnoreCase) || 
                    mc.StartsWith("IPM.Microsoft", StringComparison.OrdinalIgnoreCase) || 
                    (mc.StartsWith("IPM.Conf", StringComparison.OrdinalIgnoreCase) && !mc.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // Skip if message class is not valid for this folder
                if (!IsValidMessageForFolder(mc, folder.ContainerClass, folder.DisplayName))
                {
                    continue;
                }

                try
                {
                    // The extracted message is disposed at the end of this block, after both the
                    // main entry and its attachments have been written.
                    using (var msg = ost.ExtractMessage(msgInfo))
                    {
                        if (msg == null) continue;

                        // Apply Date Filter
                        if (filterStartDate.HasValue || filterEndDate.HasValue)
                        {
                            // The date used is the submit time, then the delivery time, then
                            // PR_CREATION_TIME, each taken only when the one before it is
                            // DateTime.MinValue.
                            DateTime msgDate = msg.ClientSubmitTime;
                            if (msgDate == DateTime.MinValue && msg.DeliveryTime != DateTime.MinValue) 
                                msgDate = msg.DeliveryTime;
                            if (msgDate == DateTime.MinValue && msg.Properties.ContainsKey(MapiPropertyTag.PR_CREATION_TIME))
                                msgDate = msg.Properties[MapiPropertyTag.PR_CREATION_TIME].GetDateTime();

                            // A message with no usable date is kept whatever the filter says.
                            if (msgDate != DateTime.MinValue)
                            {
                                // Only calendar days are compared, so both bounds are inclusive.
                                // With start and end on the same day, a message sent at 23:59 that
                                // day is still kept.
                                if (filterStartDate.HasValue && msgDate.Date < filterStartDate.Value.Date)
                                    continue;
                                if (filterEndDate.HasValue)
                                {
                                    if (msgDate.Date > filterEndDate.Value.Date)
                                        continue;
                                }
                            }
                        }

                        count++;
                        
                        // Determine file naming template
                        bool isCalendarItem = msg.MessageClass != null && msg.MessageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase);
                        // Appointments use the calendar naming template; all other items use the
                        // mail template.
                        var activeTemplate = isCalendarItem ? calendarNaming : mailNaming;
                        
                        string entryName = GenerateFileName(msg, activeTemplate, isCalendarItem);
                        // The extension is simply the lowercased format name, so "PDF" gives
                        // "pdf", even in the fallback case that writes MSG bytes.
                        string ext = format.ToLower();
                        // Append a 4-char unique suffix to guarantee no collision on items with identical names
                        string uniqueSuffix = Guid.NewGuid().ToString().Substring(0, 4);
                        // The suffix is the first four hex digits of a new GUID, which allows
                        // 65,536 values. A message named "Report" in Inbox could become
                        // "Inbox/Report_3f9a.pdf".
                        string fileInZipPath = $"{pathInContainer}{entryName}_{uniqueSuffix}.{ext}";


                        // Output is built fully in a MemoryStream, and the entry is made only
                        // once that has worked, so a format that throws leaves no empty entry. If
                        // nothing is written, as with ICS for a non-calendar item, the entry is
                        // left empty.
                        // Save to temp memory stream to handle some format needs
                        using (var ms = new MemoryStream())
                        {
                            string fmt = format.ToUpper();
                            if (fmt == "EML") { SaveAsEmlWithRichFormatting(msg, ms); }
                            else if (fmt == "MSG") msg.Save(ms, SaveOptions.DefaultMsgUnicode);
                            else if (fmt == "HTML" || fmt == "HTM") msg.Save(ms, SaveOptions.DefaultHtml);
                            else if (fmt == "MHTML" || fmt == "MHT")
                            {
                                // These options give MHTML output with the header block, without
                                // the extra print header, and with calendar and contact details
                                // rendered.
                                var opts = new MhtSaveOptions { MhtFormatOptions = MhtFormatOptions.WriteHeader | MhtFormatOptions.HideExtraPrintHeader | MhtFormatOptions.RenderCalendarEvent | MhtFormatOptions.RenderVCardInfo };
                                msg.Save(ms, opts);
                            }
                            else if (fmt == "MBOX")
                            {
                                // Create From_ line and body
                                using (var bodyMs = new MemoryStream())
                                {
                                    // Re-create eml body for mbox entry
                                    SaveAsEmlWithRichFormatting(msg, bodyMs);

                                    // Each MBOX entry holds a single message. It starts with a
                                    // From_ line made of the sender address, or else the name, or
                                    // else "unknown", followed by the submit time in invariant
                                    // asctime style. ASCII encoding turns any non-ASCII character
                                    // in that line into '?'.
                                    string fromLine = $"From {msg.SenderEmailAddress ?? msg.SenderName ?? "unknown"} {msg.ClientSubmitTime.ToString("ddd MMM dd HH:mm:ss yyyy", System.Globalization.CultureInfo.InvariantCulture)}\r\n";
                                    byte[] fromBytes = Encoding.ASCII.GetBytes(fromLine);
                                    ms.Write(fromBytes, 0, fromBytes.Length);
                                    bodyMs.Position = 0;
                                    bodyMs.CopyTo(ms);
                                }
                            }
                            else if (fmt == "JSON")
                            {
                                // JSON output keeps only five fields. The sender field falls back
                                // to the display name when the address is null.
                                var jsonObj = new
                                {
                                    Subject = msg.Subject,
                                    From = msg.SenderEmailAddress ?? msg.SenderName,
                                    To = msg.DisplayTo,
                                    Date = msg.ClientSubmitTime.ToString("yyyy-MM-dd HH:mm:ss"),
                                    Body = msg.Body
                                };
                                string jsonStr = JsonSerializer.Serialize(jsonObj, new JsonSerializerOptions { WriteIndented = true });
                                byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonStr);
                                ms.Write(jsonBytes, 0, jsonBytes.Length);
                            }
                            else if (fmt == "CSV")
                            {
                                // Every non-null value is wrapped in quotes with inner quotes
                                // doubled, so He said "hi" becomes "He said ""hi""". A null value
                                // becomes an empty, unquoted field.
                                Func<string, string> esc = val => val == null ? "" : $"\"{val.Replace("\"", "\"\"")}\"";
                                string csvHeader = "Subject,From,To,Date,Body\n";
                                // Each CSV file holds the header and exactly one row. The date
                                // column is left unquoted.
                                string csvRow = csvHeader + $"{esc(msg.Subject)},{esc(msg.SenderEmailAddress ?? msg.SenderName)},{esc(msg.DisplayTo)},{msg.ClientSubmitTime.ToString("yyyy-MM-dd HH:mm:ss")},{esc(msg.Body)}";
                                byte[] csvRowBytes = Encoding.UTF8.GetBytes(csvRow);
                                ms.Write(csvRowBytes, 0, csvRowBytes.Length);
                            }
                            else if (fmt == "XML")
                            {
                                // The ampersand is replaced first so that the entities added for
                                // the other four characters are not escaped a second time. Null
                                // becomes an empty string.
                                Func<string, string> escXml = val => (val ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
                                string xmlStr = $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Email>\n  <Subject>{escXml(msg.Subject)}</Subject>\n  <From>{escXml(msg.SenderEmailAddress ?? msg.SenderName)}</From>\n  <To>{escXml(msg.DisplayTo)}</To>\n  <Date>{msg.ClientSubmitTime.ToString("yyyy-MM-dd HH:mm:ss")}</Date>\n  <Body>{escXml(msg.Body)}</Body>\n</Email>";
                                byte[] xmlBytes = Encoding.UTF8.GetBytes(xmlStr);
                                ms.Write(xmlBytes, 0, xmlBytes.Length);
                            }
                            else if (fmt == "TXT")
                            {
                                string txtStr = $"Subject: {msg.Subject}\r\nFrom: {msg.SenderEmailAddress ?? msg.SenderName}\r\nTo: {msg.DisplayTo}\r\nDate: {msg.ClientSubmitTime.ToString("yyyy-MM-dd HH:mm:ss")}\r\n\r\n{msg.Body}";
                                byte[] txtBytes = Encoding.UTF8.GetBytes(txtStr);
                                ms.Write(txtBytes, 0, txtBytes.Length);
                            }
                            else if (fmt == "RTF")
                            {
                                // The RTF body is used when there is one, otherwise the plain
                                // body, otherwise nothing. Whichever text is chosen is written as
                                // UTF-8.
                                byte[] rtfBytes = Encoding.UTF8.GetBytes(msg.BodyRtf ?? msg.Body ?? "");
                                ms.Write(rtfBytes, 0, rtfBytes.Length);
                            }
                            else if (fmt == "PDF" || fmt == "DOC" || fmt == "DOCX" || fmt == "TIFF")
                            {
                                using (var docMs = new MemoryStream())
                                {
                                    // Render the message as MHTML in memory and convert it with Aspose.Words
                                    var opts = new MhtSaveOptions { MhtFormatOptions = MhtFormatOptions.WriteHeader | MhtFormatOptions.HideExtraPrintHeader | MhtFormatOptions.RenderCalendarEvent | MhtFormatOptions.RenderVCardInfo };
                                    // The document formats use the same MHTML rendering as the
                                    // MHTML export. Aspose.Words then reads it back from the
                                    // in-memory stream.
                                    msg.Save(docMs, opts);
                                    // The stream is rewound so that Document reads the rendered
                                    // MHTML from its start.
                                    docMs.Position = 0;

                                    // The resource callback is passed in so that Aspose.Words asks
                                    // it for any resource that the MHTML refers to.
                                    var loadOpts = new Aspose.Words.Loading.LoadOptions { LoadFormat = Aspose.Words.LoadFormat.Mhtml, ResourceLoadingCallback = new DummyResourceLoadingCallback() };
                                    var doc = new Document(docMs, loadOpts);
                                    // Only these four values reach this branch, so the Pdf default
                                    // arm is never taken.
                                    SaveFormat saveFmt = fmt switch
                                    {
                                        "PDF" => SaveFormat.Pdf,
                                        "DOC" => SaveFormat.Doc,
                                        "DOCX" => SaveFormat.Docx,
                                        "TIFF" => SaveFormat.Tiff,
                                        _ => SaveFormat.Pdf
                                    };
                                    doc.Save(ms, saveFmt);
                                }
                            }
                            else if (fmt == "ICS")
                            {
                                // ToMapiMessageItem yields a MapiCalendar only for calendar items.
                                // For other items the cast gives null and nothing is written.
                                var cal = msg.ToMapiMessageItem() as MapiCalendar;
                                if (cal != null) cal.Save(ms, Aspose.Email.Calendar.AppointmentSaveFormat.Ics);
                            }
                            else if (fmt == "VCF" || fmt == "VCARD")
                            {
                                // Contacts work the same way: a message that is not a contact
                                // leaves the stream empty.
                                var contact = msg.ToMapiMessageItem() as MapiContact;
                                if (contact != null) contact.Save(ms, ContactSaveFormat.VCard);
                            }
                            else
                            {
                                // An unknown format name falls back to Unicode MSG bytes.
                                msg.Save(ms, SaveOptions.DefaultMsgUnicode);
                            }

                            // The stream is rewound so that the copy starts from the first byte
                            // written.
                            ms.Position = 0;
                            using (var writer = archive.CreateEntry(fileInZipPath).Open())
                            {
                                ms.CopyTo(writer);
                            }
                        }

                        // Save standard attachments alongside the main message in a structured sub-folder
                        if (msg.Attachments != null && msg.Attachments.Count > 0)
                        {
                            // The attachment folder reuses the message's name and suffix, so the
                            // attachments sit beside a name that matches the main file.
                            string attachFolderPath = $"{pathInContainer}Attachments/{entryName}_{uniqueSuffix}/";
                            // The comparison ignores case, so "A.pdf" and "a.pdf" count as the
                            // same path.
                            var usedZipPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            for (int ai = 0; ai < msg.Attachments.Count; ai++)
                            {
                                try
                                {
                                    var attachment = msg.Attachments[ai];
                                    if (attachment == null) continue;

                                    string innerFileName = ResolveAttachmentFileName(attachment, ai);
                                    string zipPath = attachFolderPath + innerFileName;

                                    // Ensure zipPath uniqueness
                                    if (usedZipPaths.Contains(zipPath))
                                    {
                                        // A repeated name gets the first free number: a second
                                        // "report.pdf" becomes "report_1.pdf" and a third becomes
                                        // "report_2.pdf".
                                        int j = 1;
                                        string baseInner = Path.GetFileNameWithoutExtension(innerFileName);
                                        string extInner = Path.GetExtension(innerFileName);
                                        while (usedZipPaths.Contains($"{attachFolderPath}{baseInner}_{j}{extInner}")) j++;
                                        zipPath = $"{attachFolderPath}{baseInner}_{j}{extInner}";
                                    }
                                    usedZipPaths.Add(zipPath);

                                    using (var attachWriter = archive.CreateEntry(zipPath).Open())
                                    {
                                        // Each attachment has its own try block. A failure skips
                                        // only that attachment, and the next one is still tried.
                                        WriteAttachmentToStream(attachment, attachWriter);
                                    }
                                }
                                catch
                                {
                                    // Safeguard against individually locked or corrupted attachments skipping the main export entirely
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // When a folder's messages are skipped, its whole subtree is skipped too.
            if (shouldSkipMessages) return;

            // Process subfolders
            try
            {
                foreach (var subFolder in folder.EnumerateFolders())
                {
                    string subDisplayName = subFolder.DisplayName;
                    // These system folders are matched by exact name, ignoring case, and are never
                    // exported.
                    if (new[] { "Conversation Action Settings", "EventCheckPoints", "ExternalContacts", "Files", "Quick Step Settings", "Social Activity Notifications" }
                        .Contains(subDisplayName, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The child is given this folder's slash-terminated path as its prefix and
                    // runs as a non-root folder with the same filters.
                    ExportFolderToZip(ost, subFolder, archive, pathInContainer, format, isTrial, false, "", skipDeleted, skipEmpty, mailNaming, calendarNaming, filterStartDate, filterEndDate, itemTypes, shouldSkipMessages, targetEntryIds);
                }
            }
            catch (Exception ex)
            {
                // A failure here, including an exception that escapes a recursive call, is only
                // logged. It ends the loop, so any remaining sibling subfolders are not exported.
                Console.WriteLine("[ExportFolderToZip] Subfolder enumeration failed: " + ex.Message);
            }
        }
    }
}
