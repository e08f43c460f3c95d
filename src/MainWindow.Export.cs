/*
 * Writes the messages of an Outlook data store out to disk and copies stores into new PST files,
 * using Aspose.Email to read messages and Aspose.Words for page formats. ExportFolderToDisk walks
 * a folder tree recursively: it mirrors each folder as a directory, filters each message, converts
 * the kept ones to one file each in the chosen format, and saves their attachments beside them.
 * ConvertOstToPstManual opens a source store, works out which root folders to copy, and passes
 * them to CopyFolderRecursive through a PstSplitContext that holds the output files.
 * CheckLicenseStatus caches its result in the _cachedLicenseVersion and _licenseCheckComplete
 * fields, so later calls skip the remote check. The static name helpers and CleanupCancelledExport
 * support these paths by classing folders and removing partial output after a cancel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Globalization;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using Aspose.Email;
using Microsoft.Win32;
using LicenseApi;

namespace PstConverter.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Exports one folder and then recurses into its subfolders, building each output directory
        /// from baseOutputFolder plus a relative path that grows one sanitized folder name per
        /// level. Message filters are applied in a fixed order: item type, protocol class, folder
        /// match, format, and then date. Each message that passes is saved to a MemoryStream first
        /// and only then copied to a file. The caller supplies baseName, but this method never
        /// reads it and passes "" down.
        /// </summary>
        private void ExportFolderToDisk(Aspose.Email.Storage.Pst.PersonalStorage ost, Aspose.Email.Storage.Pst.FolderInfo folder, string baseOutputFolder, string currentPath, string format, bool isTrial, bool isRoot = false, string baseName = "", bool skipDeleted = false, bool skipEmpty = false, string mailNaming = null, string calendarNaming = null, DateTime? filterStartDate = null, DateTime? filterEndDate = null, string itemTypes = null, bool forceSkipMessages = false, CancellationToken? cancellationToken = null, System.Collections.Generic.HashSet<string> targetEntryIds = null)
        {
            // The cancel check sits at the top of every recursive call and again inside both
            // loops, so a cancelled export stops within one message or one subfolder.
            if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested) return;

            // The root folder adds no directory level of its own, so its messages land straight in
            // currentPath under the output folder.
            string folderName = isRoot ? "" : SanitizeFolderName(folder.DisplayName);
            
            string relPath;
            // With isRoot set, relPath stays equal to currentPath. A top-level call with
            // currentPath "" therefore writes the root's messages into baseOutputFolder itself.
            if (isRoot)
            {
                relPath = currentPath; 
            }
            else
            {
                // For a child "Inbox" under currentPath "Mailbox", relPath becomes
                // "Mailbox\Inbox". With an empty currentPath it is just "Inbox", which avoids
                // Path.Combine with an empty first part.
                relPath = string.IsNullOrEmpty(currentPath) ? folderName : Path.Combine(currentPath, folderName);
            }

            bool isDeleted = IsDeletedItemsFolder(folder.DisplayName);
            // A parent folder that is skipped passes forceSkipMessages down to its children. The
            // early return near the end of the method also keeps a skipped folder from recursing
            // at all.
            bool effectiveForceSkip = forceSkipMessages || (skipDeleted && isDeleted);

            // A folder is dropped only when it has no items, no subfolders and its name is not in
            // the default Outlook list. So an empty "Inbox" still gets a directory, while an empty
            // custom folder gets none.
            if (skipEmpty && folder.ContentCount == 0 && !folder.EnumerateFolders().Any() && !IsDefaultOutlookFolder(folder.DisplayName))
            {
                return;
            }
            
            // The fallback chain below can replace outputDir and relPath, and the subfolder loop
            // later reuses relPath. Children of a renamed folder therefore nest under the
            // replacement name.
            string outputDir = Path.Combine(baseOutputFolder, relPath);
            System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] Folder: {folder.DisplayName}, RelPath: {relPath}, TargetDir: {outputDir}");

            try { 
                Directory.CreateDirectory(outputDir); 
            } 
            catch { 
                // The replacement name is "Folder_" plus eight hex digits taken from the hash of
                // the display name. A null display name is hashed as "".
                string safeFallback = $"Folder_{Math.Abs((folder.DisplayName ?? "").GetHashCode()):X8}";
                try {
                    // The first retry keeps the parent path and swaps only this folder's name for
                    // the hash-based one.
                    relPath = string.IsNullOrEmpty(currentPath) ? safeFallback : Path.Combine(currentPath, safeFallback);
                    outputDir = Path.Combine(baseOutputFolder, relPath);
                    Directory.CreateDirectory(outputDir);
                } catch {
                    try {
                        // The second retry puts the hash-based folder directly under
                        // baseOutputFolder and drops the parent path.
                        relPath = safeFallback;
                        outputDir = Path.Combine(baseOutputFolder, relPath);
                        Directory.CreateDirectory(outputDir);
                    } catch {
                        // When every attempt fails, the messages go straight into
                        // baseOutputFolder, and subfolders are then built from an empty relPath.
                        relPath = "";
                        outputDir = baseOutputFolder;
                    }
                }
            }

            IEnumerable<Aspose.Email.Storage.Pst.MessageInfo> messages;
            try {
                // The GetContents result is thrown away here; EnumerateMessages supplies the
                // sequence that the loop walks. If either call throws, the catch below tries
                // GetContents(true) instead.
                folder.GetContents();
                messages = folder.EnumerateMessages();
                System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] folder.EnumerateMessages() returned for {folder.DisplayName}");
            } catch (Exception ex) { 
                System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] folder.EnumerateMessages() threw error for {folder.DisplayName}: {ex.Message}");
                try {
                    messages = folder.GetContents(true);
                    System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] folder.GetContents(true) returned for {folder.DisplayName}");
                } catch (Exception ex2) { 
                    System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] folder.GetContents(true) threw error for {folder.DisplayName}: {ex2.Message}");
                    // If GetContents(true) also throws, EnumerateMessages is called once more
                    // outside any try, so an exception thrown here leaves the method.
                    messages = folder.EnumerateMessages(); 
                }
            }

            // messageCount counts only messages that passed every filter, and it is local to this
            // call. It drives the trial cap and also names the fallback files.
            int messageCount = 0;
            foreach (MessageInfo mi in messages)
            {
                if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested) return;
                if (!effectiveForceSkip)
                {
                    // The cap applies per folder because messageCount restarts in each recursive
                    // call. In trial mode, a tree of three folders with fifty messages each
                    // exports at most ten per folder, thirty in all.
                    if (isTrial && messageCount >= 10) break;
                    
                    // A null targetEntryIds set means export everything. Otherwise only messages
                    // whose EntryIdString is in the set are written.
                    bool isTargeted = targetEntryIds == null || targetEntryIds.Contains(mi.EntryIdString);
                    // The "Emails Only" check compares ignoring case. It keeps classes that start
                    // with IPM.Note or REPORT.IPM.Note and skips any message with a null class.
                    if (isTargeted)
                    {
                        // Skip IPM.Note filter for EML so we don't discard valid emails that Outlook identifies strangely
                        if ((string.Equals(itemTypes, "EMails Only", StringComparison.OrdinalIgnoreCase) || string.Equals(itemTypes, "Emails Only", StringComparison.OrdinalIgnoreCase))
                            && (mi.MessageClass == null || (!mi.MessageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase) && !mi.MessageClass.StartsWith("REPORT.IPM.Note", StringComparison.OrdinalIgnoreCase))))
                        {
                            System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] Skipped {mi.MessageClass} in {relPath} due to EMails Only filter");
                        }
                        else
                        {
                            // Protocol Filter
                            string mClass = mi.MessageClass ?? "";
                            // Configuration and protocol items are skipped by class prefix before
                            // the folder-match check runs. A null class has already been turned
                            // into "" above, so none of these StartsWith calls can meet null.
                            if (mClass.StartsWith("IPM.Configuration", StringComparison.OrdinalIgnoreCase) || 
                                mClass.StartsWith("IPM.Microsoft", StringComparison.OrdinalIgnoreCase) ||
                                (mClass.StartsWith("IPM.Conf", StringComparison.OrdinalIgnoreCase) && !mClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)))
                            {
                                System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] Skipped CONFIG/PROTOCOL {mClass} in {relPath}");
                            }
                            else if (!IsValidMessageForFolder(mClass, folder.ContainerClass, folder.DisplayName))
                            {
                                // IsValidMessageForFolder decides from the message class, the
                                // folder's ContainerClass and its display name whether the item
                                // belongs in that folder.
                                System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] Skipped MISMATCHED {mClass} in {relPath} (ContainerClass: {folder.ContainerClass})");
                            }
                            else if (format.ToUpper() == "ICS" && !mClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) && !mClass.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase))
                            {
                                // ICS output accepts only appointments and meeting messages. Mail
                                // in a calendar folder is logged and skipped rather than written
                                // as an empty file.
                                System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] Skipped {mClass} in {relPath} because format is ICS");
                            }
                            else if ((format.ToUpper() == "VCF" || format.ToUpper() == "VCARD") && !mClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase))
                            {
                                // VCF and VCARD accept only IPM.Contact items.
                                System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] Skipped {mClass} in {relPath} because format is VCF");
                            }
                            else
                            {
                                // Any exception from extraction, conversion or the attachment code
                                // is caught by the empty handler at the end of this block. The
                                // loop then moves on to the next message.
                                try
                                {
                                    using (MapiMessage msg = ost.ExtractMessage(mi))
                                    {
                                        // Continue inside the using block still disposes msg, and
                                        // it leaves messageCount unchanged.
                                        if (msg == null)
                                        {
                                            System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] Extraction returned null for {mi.MessageClass} in {relPath}");
                                            continue;
                                        }

                                        // Date Filter Check
                                        if (filterStartDate.HasValue || filterEndDate.HasValue)
                                        {
                                            // The date used for filtering is the client submit
                                            // time, then the delivery time, then PR_CREATION_TIME.
                                            // Each is tried only while the previous one is
                                            // DateTime.MinValue.
                                            DateTime msgDate = msg.ClientSubmitTime;
                                            if (msgDate == DateTime.MinValue && msg.DeliveryTime != DateTime.MinValue) msgDate = msg.DeliveryTime;
                                            
                                            // Fallback to creation time if dates are missing
                                            if (msgDate == DateTime.MinValue && msg.Properties.ContainsKey(MapiPropertyTag.PR_CREATION_TIME))
                                            {
                                                msgDate = msg.Properties[MapiPropertyTag.PR_CREATION_TIME].GetDateTime();
                                            }

                                            // A message with no usable date passes the date filter
                                            // rather than being dropped.
                                            if (msgDate != DateTime.MinValue)
                                            {
                                                // Only calendar days are compared, so both bounds
                                                // are inclusive. A message from late in the evening
                                                // of the end day still passes.
                                                if (filterStartDate.HasValue && msgDate.Date < filterStartDate.Value.Date) continue;
                                                if (filterEndDate.HasValue && msgDate.Date > filterEndDate.Value.Date) continue;
                                            }
                                        }

                                        {
                                            // The counter rises before the file is written, so
                                            // messages whose write later fails still count toward
                                            // the trial cap.
                                            messageCount++;
                                            
                                            // Determine naming convention for mail vs calendar
                                            bool isCal = msg.MessageClass != null && msg.MessageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase);
                                            // Only IPM.Appointment items use calendarNaming.
                                            // Meeting requests and all other classes use
                                            // mailNaming.
                                            string fileName = GenerateFileName(msg, isCal ? calendarNaming : mailNaming, isCal);
                                            
                                            // The extension is the lowered format string, so "HTM"
                                            // gives ".htm" and "VCARD" gives ".vcard".
                                            string fmt = format.ToLower();
                                            string fullPath = Path.Combine(outputDir, fileName + "." + fmt);

                                            // Name clashes are resolved by the first free numeric
                                            // suffix. If "Report.eml" and "Report_1.eml" exist,
                                            // the new file becomes "Report_2.eml".
                                            if (File.Exists(fullPath))
                                            {
                                                int counter = 1;
                                                while (File.Exists(Path.Combine(outputDir, $"{fileName}_{counter}.{fmt}"))) counter++;
                                                fullPath = Path.Combine(outputDir, $"{fileName}_{counter}.{fmt}");
                                            }

                                            // The whole message is built in memory first, so a
                                            // conversion that throws leaves no partial file
                                            // behind.
                                            using (MemoryStream ms = new MemoryStream())
                                            {
                                                // Format matching ignores case here, while the
                                                // extension above is lowered. Unknown formats fall
                                                // to the default branch and are saved as Unicode MSG
                                                // under the unknown extension.
                                                switch (format.ToUpper())
                                                {
                                                    case "EML": 
                                                        SaveAsEmlWithRichFormatting(msg, ms); 
                                                        break;
                                                    case "MSG": 
                                                        msg.Save(ms, SaveOptions.DefaultMsgUnicode); 
                                                        break;
                                                    case "HTML":
                                                    case "HTM":
                                                        msg.Save(ms, SaveOptions.DefaultHtml);
                                                        break;
                                                    case "MHTML":
                                                    case "MHT":
                                                        // The MHTML options write the header block and
                                                        // render calendar and task fields into the page, so
                                                        // appointments and tasks keep their details.
                                                        var mhtOptions = new MhtSaveOptions { MhtFormatOptions = MhtFormatOptions.WriteHeader | MhtFormatOptions.HideExtraPrintHeader | MhtFormatOptions.RenderCalendarEvent | MhtFormatOptions.RenderTaskFields };
                                                        msg.Save(ms, mhtOptions);
                                                        break;
                                                    case "MBOX":
                                                        // For MBOX, we define it as a single MIME (EML) prefixed with a MBOX From line
                                                        var emlMs = new MemoryStream();
                                                        // MBOX output is one message per file: a "From "
                                                        // separator line followed by the EML bytes.
                                                        SaveAsEmlWithRichFormatting(msg, emlMs);
                                                        // The separator uses the sender address, then the
                                                        // sender name, then "unknown". The date is formatted
                                                        // with the invariant culture so day and month names
                                                        // stay in English.
                                                        string fromLine = $"From {msg.SenderEmailAddress ?? msg.SenderName ?? "unknown"} {msg.ClientSubmitTime.ToString("ddd MMM dd HH:mm:ss yyyy", System.Globalization.CultureInfo.InvariantCulture)}\r\n";
                                                        byte[] fromBytes = System.Text.Encoding.ASCII.GetBytes(fromLine);
                                                        ms.Write(fromBytes, 0, fromBytes.Length);
                                                        emlMs.Position = 0;
                                                        emlMs.CopyTo(ms);
                                                        break;
                                                    case "JSON":
                                                        {
                                                            // The anonymous object's property names become the
                                                            // JSON keys: Subject, From, To, Date and Body.
                                                            var obj = new { msg.Subject, From = msg.SenderEmailAddress ?? msg.SenderName, To = msg.DisplayTo, Date = msg.ClientSubmitTime.ToString("yyyy-MM-dd HH:mm:ss"), Body = msg.Body };
                                                            string json = System.Text.Json.JsonSerializer.Serialize(obj, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                                                            byte[] b = System.Text.Encoding.UTF8.GetBytes(json);
                                                            ms.Write(b, 0, b.Length);
                                                        }
                                                        break;
                                                    case "CSV":
                                                        {
                                                            // Each CSV field is wrapped in quotes with inner
                                                            // quotes doubled, so commas and line breaks in the
                                                            // body stay inside one cell. A null field becomes an
                                                            // empty, unquoted field.
                                                            Func<string, string> escapeCsv = (string val) => val == null ? "" : "\"" + val.Replace("\"", "\"\"") + "\"";
                                                            // The file holds one header row and one data row.
                                                            // The Date field is written unquoted because its
                                                            // fixed format contains no commas.
                                                            string csv = string.Format("Subject,From,To,Date,Body\n{0},{1},{2},{3},{4}", 
                                                                escapeCsv(msg.Subject), escapeCsv(msg.SenderEmailAddress ?? msg.SenderName), escapeCsv(msg.DisplayTo), msg.ClientSubmitTime.ToString("yyyy-MM-dd HH:mm:ss"), escapeCsv(msg.Body));
                                                            byte[] b = System.Text.Encoding.UTF8.GetBytes(csv);
                                                            ms.Write(b, 0, b.Length);
                                                        }
                                                        break;
                                                    case "XML":
                                                        {
                                                            // Ampersand is replaced first. Replacing it later
                                                            // would turn the "&lt;" just produced into
                                                            // "&amp;lt;".
                                                            Func<string, string> escapeXml = (string val) => (val ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
                                                            string xml = $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Email>\n  <Subject>{escapeXml(msg.Subject)}</Subject>\n  <From>{escapeXml(msg.SenderEmailAddress ?? msg.SenderName)}</From>\n  <To>{escapeXml(msg.DisplayTo)}</To>\n  <Date>{msg.ClientSubmitTime.ToString("yyyy-MM-dd HH:mm:ss")}</Date>\n  <Body>{escapeXml(msg.Body)}</Body>\n</Email>";
                                                            byte[] b = System.Text.Encoding.UTF8.GetBytes(xml);
                                                            ms.Write(b, 0, b.Length);
                                                        }
                                                        break;
                                                    case "TXT":
                                                        {
                                                            // The plain-text layout is four header lines, a
                                                            // blank line and then the body, with CRLF line ends.
                                                            string txt = $"Subject: {msg.Subject}\r\nFrom: {msg.SenderEmailAddress ?? msg.SenderName}\r\nTo: {msg.DisplayTo}\r\nDate: {msg.ClientSubmitTime.ToString("yyyy-MM-dd HH:mm:ss")}\r\n\r\n{msg.Body}";
                                                            byte[] b = System.Text.Encoding.UTF8.GetBytes(txt);
                                                            ms.Write(b, 0, b.Length);
                                                        }
                                                        break;
                                                    case "RTF":
                                                        // RTF output writes the BodyRtf text as UTF-8. It
                                                        // falls back to the plain body and then to an empty
                                                        // file.
                                                        byte[] rtfByte = System.Text.Encoding.UTF8.GetBytes(msg.BodyRtf ?? msg.Body ?? "");
                                                        ms.Write(rtfByte, 0, rtfByte.Length);
                                                        break;
                                                    case "PDF":
                                                    case "DOC":
                                                    case "DOCX":
                                                    case "TIFF":
                                                        // The page formats go through MHTML first. The
                                                        // rendered page is loaded into an Aspose.Words
                                                        // document and then saved in the target format.
                                                        using (var tempMs = new MemoryStream())
                                                        {
                                                            MhtSaveOptions docMhtOptions = new MhtSaveOptions { MhtFormatOptions = MhtFormatOptions.WriteHeader | MhtFormatOptions.HideExtraPrintHeader | MhtFormatOptions.RenderCalendarEvent | MhtFormatOptions.RenderTaskFields };
                                                            msg.Save(tempMs, docMhtOptions);
                                                            tempMs.Position = 0;
                                                            
                                                            // DummyResourceLoadingCallback is set as the
                                                            // ResourceLoadingCallback while Aspose.Words loads
                                                            // the MHTML.
                                                            var loadOptions = new Aspose.Words.Loading.LoadOptions
                                                            {
                                                                LoadFormat = Aspose.Words.LoadFormat.Mhtml,
                                                                ResourceLoadingCallback = new DummyResourceLoadingCallback()
                                                            };
                                                            // tempMs was rewound just above. Without that, the
                                                            // document would load from the end of the stream.
                                                            var doc = new Aspose.Words.Document(tempMs, loadOptions);
                                                            
                                                            // The default arm is never reached, because only
                                                            // these four cases lead here; PDF is given there as
                                                            // the fallback.
                                                            Aspose.Words.SaveFormat saveFormat = format.ToUpper() switch
                                                            {
                                                                "PDF" => Aspose.Words.SaveFormat.Pdf,
                                                                "DOC" => Aspose.Words.SaveFormat.Doc,
                                                                "DOCX" => Aspose.Words.SaveFormat.Docx,
                                                                "TIFF" => Aspose.Words.SaveFormat.Tiff,
                                                                _ => Aspose.Words.SaveFormat.Pdf
                                                            };
                                                            doc.Save(ms, saveFormat);
                                                        }
                                                        break;
                                                    case "ICS":
                                                        // If the message cannot be turned into a
                                                        // MapiCalendar, nothing is written to ms, and the
                                                        // file below is created empty.
                                                        var icsMsg = msg.ToMapiMessageItem() as MapiCalendar;
                                                        if (icsMsg != null)
                                                            icsMsg.Save(ms, Aspose.Email.Calendar.AppointmentSaveFormat.Ics);
                                                        break;
                                                    case "VCF":
                                                    case "VCARD":
                                                        // The same rule holds for contacts: a message that
                                                        // is not a MapiContact produces an empty VCF file.
                                                        var vcfMsg = msg.ToMapiMessageItem() as MapiContact;
                                                        if (vcfMsg != null)
                                                            vcfMsg.Save(ms, ContactSaveFormat.VCard);
                                                        break;
                                                    default:
                                                        msg.Save(ms, SaveOptions.DefaultMsgUnicode);
                                                        break;
                                                }
                                                // The stream is rewound so CopyTo starts at byte
                                                // zero. Without it, every file would be empty.
                                                ms.Position = 0;
                                                try
                                                {
                                                    // FileMode.Create overwrites a file of the same
                                                    // name. The suffix search above normally prevents
                                                    // that.
                                                    using (FileStream fs = new FileStream(fullPath, FileMode.Create))
                                                    {
                                                        ms.CopyTo(fs);
                                                    }
                                                }
                                                catch
                                                {
                                                    // When the chosen name cannot be created, the same
                                                    // bytes go to "msg_<count>_<six hex chars>" in the
                                                    // same folder. ms is still at its start here,
                                                    // because the failed FileStream constructor copied
                                                    // nothing.
                                                    try
                                                    {
                                                        string fallbackPath = Path.Combine(outputDir, $"msg_{messageCount}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.{fmt}");
                                                        using (FileStream fs = new FileStream(fallbackPath, FileMode.Create))
                                                        {
                                                            ms.CopyTo(fs);
                                                        }
                                                    }
                                                    catch { }
                                                }
                                            }

                                            // Attachments are saved for every output format,
                                            // including MSG, which already carries them inside the
                                            // file.
                                            if (msg.Attachments != null && msg.Attachments.Count > 0)
                                            {
                                                System.Diagnostics.Debug.WriteLine($"[FS-EXPORT-DEBUG] Extracted {msg.Attachments.Count} attachments for {fullPath}");
                                                string attBaseName = Path.GetFileNameWithoutExtension(fullPath).Trim(new[]{' ', '.'});
                                                // The folder name is cut to 60 characters, and
                                                // trailing spaces and dots are trimmed again,
                                                // because the cut can expose new ones.
                                                if (attBaseName.Length > 60)
                                                {
                                                    attBaseName = attBaseName.Substring(0, 60).TrimEnd(new[]{' ', '.'});
                                                }
                                                // A name made only of dots or spaces trims to empty,
                                                // so "Message" is used instead.
                                                if (string.IsNullOrEmpty(attBaseName))
                                                {
                                                    attBaseName = "Message";
                                                }
                                                
                                                string attDirRoot = Path.Combine(outputDir, "Attachments");
                                                string msgAttDir = Path.Combine(attDirRoot, attBaseName);
                                                try 
                                                { 
                                                    // If the per-message folder cannot be made,
                                                    // attachments go straight into the shared
                                                    // Attachments folder.
                                                    Directory.CreateDirectory(msgAttDir); 
                                                } 
                                                catch 
                                                { 
                                                    try 
                                                    {
                                                        msgAttDir = attDirRoot;
                                                        Directory.CreateDirectory(msgAttDir);
                                                    }
                                                    catch { }
                                                }

                                                for (int i = 0; i < msg.Attachments.Count; i++)
                                                {
                                                    try 
                                                    { 
                                                        MapiAttachment att = msg.Attachments[i]; 
                                                        if (att == null) continue;

                                                        // ResolveAttachmentFileName receives the
                                                        // attachment's index, so it can build a name when
                                                        // the attachment has none.
                                                        string fName = ResolveAttachmentFileName(att, i);
                                                        string attPath = Path.Combine(msgAttDir, fName);
                                                        
                                                        // The suffix goes before the extension: a second
                                                        // "scan.pdf" becomes "scan_1.pdf".
                                                        if (File.Exists(attPath))
                                                        {
                                                            int cnt = 1;
                                                            string n = Path.GetFileNameWithoutExtension(fName);
                                                            string e = Path.GetExtension(fName);
                                                            while (File.Exists(Path.Combine(msgAttDir, $"{n}_{cnt}{e}"))) cnt++;
                                                            attPath = Path.Combine(msgAttDir, $"{n}_{cnt}{e}");
                                                        }
                                                        
                                                        try
                                                        {
                                                            // Each attachment sits in its own try, so one failed
                                                            // attachment does not stop the rest of the loop.
                                                            using (FileStream attFs = new FileStream(attPath, FileMode.Create))
                                                            {
                                                                WriteAttachmentToStream(att, attFs); 
                                                            }
                                                        }
                                                        catch
                                                        {
                                                            // The fallback writes to the Attachments root with
                                                            // the index prefixed, such as "3_scan.pdf". The
                                                            // index keeps attachments from different messages
                                                            // apart only by position.
                                                            Directory.CreateDirectory(attDirRoot);
                                                            string fallbackPath = Path.Combine(attDirRoot, $"{i}_{fName}");
                                                            using (FileStream attFs = new FileStream(fallbackPath, FileMode.Create))
                                                            {
                                                                WriteAttachmentToStream(att, attFs); 
                                                            }
                                                        }
                                                    } 
                                                    catch { }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }

            // A skipped deleted-items folder keeps its directory but exports nothing below it.
            if (effectiveForceSkip) return; // If folder is skipped, do not recurse into subfolders

            // Each child gets this folder's final relPath, including any fallback rename, so the
            // tree on disk follows the directories that were actually made.
            foreach (Aspose.Email.Storage.Pst.FolderInfo f in folder.EnumerateFolders())
            {
                if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested) return;
                // Skip system folders that hold no exportable items

                bool isBlacklisted = new[] { 
                    "Conversation Action Settings", 
                    "EventCheckPoints", 
                    "ExternalContacts", 
                    "Files", 
                    "Quick Step Settings", 
                    "Social Activity Notifications"
                }.Contains(f.DisplayName, StringComparer.OrdinalIgnoreCase);

                // Listed system folders are skipped by exact display name, ignoring case, together
                // with everything under them.
                if (isBlacklisted)
                {
                    continue;
                }

                // Children always run with isRoot false, so each adds its own directory level. The
                // effective skip flag is passed on, although the early return above means it is
                // false whenever this line is reached.
                ExportFolderToDisk(ost, f, baseOutputFolder, relPath, format, isTrial, false, "", skipDeleted, skipEmpty, mailNaming, calendarNaming, filterStartDate, filterEndDate, itemTypes, effectiveForceSkip, cancellationToken, targetEntryIds);
            }
        }

        /// <summary>
        /// Returns whether exporting may go ahead and sets the trial and expired flags. After the
        /// first successful check, later calls are answered from the cached version without
        /// contacting the license API.
        /// </summary>
        private bool CheckLicenseStatus(out bool isTrial, out bool isExpired)
        {
            // The defaults mean trial mode, not expired. Every path below sets both flags again.
            isTrial = true;
            isExpired = false;
            
            try 
            {
                // Use cached result if available and license check is complete
                if (_licenseCheckComplete && _cachedLicenseVersion.HasValue)
                {
                    // The cached branch applies the same version rules as the live check below, so
                    // both give the same answer for the same version.
                    var cachedVersion = _cachedLicenseVersion.Value;
                    if (cachedVersion == ToolVersion.Standard)
                    {
                        isTrial = false;
                        isExpired = false;
                        return true;
                    }
                    
                    // A version matching the "Expired" test is found by its enum name, so any enum
                    // member whose name contains "Expired" is caught.
                    if (cachedVersion == ToolVersion.Trial || cachedVersion.ToString().Contains("Expired"))
                    {
                        isTrial = true;
                        isExpired = true;
                        return false;
                    }
                    
                    // Any other version returns true with the trial flag set.
                    isTrial = true;
                    isExpired = false;
                    return true;
                }
                
                // Perform license check only if not already done
                var controller = new LicenseController(67, "Solrevo OST Viewer");
                // The numeric arguments are passed to LicenseController and GetLicenceStatus
                // unchanged.
                var product = controller.GetLicenceStatus(36000);
                // The cache is written before the result is read, so this call and all later ones
                // agree.
                _cachedLicenseVersion = product;
                _licenseCheckComplete = true;
                
                if (product == ToolVersion.Standard) 
                {
                    isTrial = false;
                    isExpired = false;
                    return true;
                }

                // Here the method returns false, and the caller's isExpired flag comes back true.
                if (product == ToolVersion.Trial || product.ToString().Contains("Expired"))
                {
                    isTrial = true;
                    isExpired = true;
                    return false;
                }

                isTrial = true;
                isExpired = false;
                return true;
            }
            catch 
            {
                // Default to Trial if API fails (allow trial mode)
                isTrial = true;
                // An exception anywhere in the check returns true in trial mode and caches
                // nothing, so the next call tries the check again.
                isExpired = false;
                return true;
            }
        }

        /// <summary>
        /// Maps a few common alternate folder names onto the standard Outlook names and returns any
        /// other name trimmed.
        /// </summary>
        private static string GetStandardFolderName(string folderName)
        {
            // Null becomes "", and "" is returned as it is.
            if (string.IsNullOrEmpty(folderName)) return folderName ?? string.Empty;
            
            // The name is trimmed before comparing, so " Sent " maps to "Sent Items".
            var name = folderName.Trim();
            
            // Common mismatches in PST/OST extraction
            if (name.Equals("Sent", StringComparison.OrdinalIgnoreCase)) return "Sent Items";
            if (name.Equals("Junk", StringComparison.OrdinalIgnoreCase) || name.Equals("Junk E-mail", StringComparison.OrdinalIgnoreCase)) return "Junk Email";
            if (name.Equals("Trash", StringComparison.OrdinalIgnoreCase)) return "Deleted Items";
            
            // A name that matches no rule keeps its spelling and case, minus the outer spaces.
            return name;
        }

        /// <summary>
        /// Classes a folder as deleted content by exact name, ignoring case. Recoverable-items
        /// subfolders such as "Purges" count as deleted too.
        /// </summary>
        private static bool IsDeletedItemsFolder(string folderName)
        {
            if (string.IsNullOrEmpty(folderName)) return false;
            var deletedNames = new[] { "Deleted Items", "Trash", "Recoverable Items", "Deletions", "Purges", "Versions", "DiscoveryHolds" };
            // Matching is whole-name only, so "Deleted Items 2" is not treated as deleted.
            return deletedNames.Any(n => string.Equals(n, folderName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lists folder names that the empty-folder skip in ExportFolderToDisk always keeps.
        /// Alternate spellings such as "Sent" and "Junk" are included.
        /// </summary>
        private static bool IsDefaultOutlookFolder(string folderName)
        {
            if (string.IsNullOrEmpty(folderName)) return false;
            var defaultFolders = new[] { 
                "Inbox", "Sent Items", "Sent", "Drafts", "Deleted Items", "Trash", "Outbox", 
                "Junk Email", "Junk", "Spam", "Calendar", "Contacts", "Tasks", "Notes", 
                "Journal", "Archive", "RSS Feeds", "Sync Issues", "Conversation History", 
                "Clutter", "Recoverable Items" 
            };
            // Null or empty names count as non-default, so such a folder can still be skipped when
            // it is empty.
            return defaultFolders.Any(n => string.Equals(n, folderName, StringComparison.OrdinalIgnoreCase));
        }
        
        /// <summary>
        /// Removes what a cancelled export left behind. Every delete is wrapped so cleanup never
        /// throws back to the caller.
        /// </summary>
        private void CleanupCancelledExport(string format, string outputPath, List<string> createdFiles)
        {
            try
            {
                // PST output may be split across several files, so the list of created files comes
                // before the single output path.
                if (format.ToUpper() == "PST")
                {
                    // When createdFiles has entries, outputPath itself is not deleted unless it is
                    // also in that list.
                    if (createdFiles != null && createdFiles.Count > 0)
                    {
                        foreach (var f in createdFiles)
                        {
                            try { if (File.Exists(f)) File.Delete(f); } catch { }
                        }
                    }
                    else if (!string.IsNullOrEmpty(outputPath) && File.Exists(outputPath))
                    {
                        try { File.Delete(outputPath); } catch { }
                    }
                }
                else
                {
                    // Other formats write a folder tree, so a directory at outputPath is deleted
                    // with all its contents. A plain file at that path is deleted instead.
                    if (!string.IsNullOrEmpty(outputPath))
                    {
                        if (Directory.Exists(outputPath))
                        {
                            try { Directory.Delete(outputPath, true); } catch { }
                        }
                        else if (File.Exists(outputPath))
                        {
                            try { File.Delete(outputPath); } catch { }
                        }
                    }
                }
            }
            catch { }
        }

        // Logic-based OST to PST conversion
        private void ConvertOstToPstManual(string ostPath, string pstPath, bool isTrial, bool skipDeleted = false, bool skipEmpty = false, long splitSizeMb = 0, string folderId = null, DateTime? filterStartDate = null, DateTime? filterEndDate = null, string itemTypes = null, CancellationToken? cancellationToken = null, List<string> createdFiles = null, System.Collections.Generic.HashSet<string> targetEntryIds = null)
        {
            // A cancel requested before the call means the source file is never opened.
            if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested) return;

            // FileShare.ReadWrite lets the store be read while another process still has it open
            // for writing.
            using (var srcStream = new FileStream(ostPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var ost = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(srcStream))
            {
                // The split context receives splitSizeMb, the output path and createdFiles, and it
                // is disposed once all folders have been copied.
                using (var splitContext = new PstSplitContext(splitSizeMb, pstPath, createdFiles))
                {
                var foldersToMigrate = new List<Aspose.Email.Storage.Pst.FolderInfo>();
                if (!string.IsNullOrEmpty(folderId))
                {
                    // folderId may be a comma list. Empty entries are dropped, and any id that
                    // fails to resolve is skipped by the empty catch.
                    var ids = folderId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var id in ids)
                    {
                        try {
                            // Both "root" and "root-file" pick GetBestRootFolder, falling back to
                            // the store's RootFolder.
                            if (id == "root" || id == "root-file")
                            {
                                var rootFolder = GetBestRootFolder(ost) ?? ost.RootFolder;
                                if (rootFolder != null) foldersToMigrate.Add(rootFolder);
                            }
                            else
                            {
                                var fInfo = ost.GetFolderById(id);
                                if (fInfo != null) foldersToMigrate.Add(fInfo);
                            }
                        } catch { }
                    }
                }

                // When no id resolved, or none was given, the whole store is copied from the best
                // root.
                if (foldersToMigrate.Count == 0)
                {
                    // Default to the best root folder, or the store root
                    var best = GetBestRootFolder(ost) ?? ost.RootFolder;
                    if (best != null) foldersToMigrate.Add(best); 
                }

                // Each selected folder starts with an empty path list and its own ContainerClass,
                // so every one becomes a separate top-level branch.
                foreach (var root in foldersToMigrate)
                {
                    if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested) break;
                    CopyFolderRecursive(ost, root, splitContext, new List<string>(), root.ContainerClass, isTrial, skipDeleted, skipEmpty, false, filterStartDate, filterEndDate, itemTypes, cancellationToken, targetEntryIds);
                }

                // Additional shared and Yammer folders when the whole store is converted
                if (!cancellationToken.HasValue || !cancellationToken.Value.IsCancellationRequested)
                {
                // The extra folders are added only when folderId is empty or exactly "root" or
                // "root-file"; a comma list that contains "root" does not match. Each extra folder
                // starts with its own display name as its path.
                if (string.IsNullOrEmpty(folderId) || folderId == "root" || folderId == "root-file")
                {
                    // Explicitly check Sharing
                    var sharedFolder = GetSharedDataFolder(ost);
                    // Each extra copy rechecks cancellation, because the previous copy may have
                    // run long.
                    if (sharedFolder != null) 
                    {
                        if (!cancellationToken.HasValue || !cancellationToken.Value.IsCancellationRequested)
                            CopyFolderRecursive(ost, sharedFolder, splitContext, new List<string>{sharedFolder.DisplayName}, sharedFolder.ContainerClass, isTrial, skipDeleted, skipEmpty, false, filterStartDate, filterEndDate, itemTypes, cancellationToken, targetEntryIds);
                    }
                    
                    // Explicitly check Yammer (in case recursive search failed to pick it up as subfolder)
                    var yammerFolder = GetYammerRootFolder(ost);
                    if (yammerFolder != null)
                    {
                        if (!cancellationToken.HasValue || !cancellationToken.Value.IsCancellationRequested)
                            CopyFolderRecursive(ost, yammerFolder, splitContext, new List<string>{yammerFolder.DisplayName}, yammerFolder.ContainerClass, isTrial, skipDeleted, skipEmpty, false, filterStartDate, filterEndDate, itemTypes, cancellationToken, targetEntryIds);
                    }
                }
                }
                }
            }
        }
    }
}
