/*
 * Copies mailbox folders between storage files and turns message content into displayable or
 * savable pieces. CopyFolderRecursive walks a source folder tree depth-first and filters each
 * message by class, folder fit, selected item type, date range and entry id before adding it to
 * the split context. Static helpers shorten Exchange-style addresses, build attachment file names,
 * read attachment bytes, and detect inline attachments. GetHtmlWithBase64Images inlines attachment
 * images into the HTML body as data URIs. The WebView2 event handlers keep navigation inside the
 * app's own pages, send other links to the system shell, and show page dialogs as WPF message
 * boxes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using System.Text.RegularExpressions;
using Aspose.Words;
using Microsoft.Win32;
using PstConverter.Desktop;
using Microsoft.Web.WebView2.Core;
using System.Windows.Threading;

namespace PstConverter.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Copies the messages of one source folder into the split context at currentPath, then
        /// recurses into subfolders with an extended path. The skip flags, date range, item type
        /// and target id set are passed down unchanged to every level. In trial mode each folder
        /// stops after 10 added messages, because count is local to each call. Failures on a
        /// message, on the folder's contents or on the subfolder list are swallowed, so one damaged
        /// item or folder does not stop the copy.
        /// </summary>
        private void CopyFolderRecursive(PersonalStorage srcPst, FolderInfo srcFolder,
            PstSplitContext ctx, List<string> currentPath, string containerClass, bool isTrial, bool skipDeleted = false, bool skipEmpty = false, bool forceSkipMessages = false, DateTime? filterStartDate = null, DateTime? filterEndDate = null, string itemTypes = null, CancellationToken? cancellationToken = null, HashSet<string> targetEntryIds = null)
        {
            // Cancellation is checked on entry, before each message and before each subfolder, so
            // a cancelled copy returns quietly without throwing.
            if (cancellationToken?.IsCancellationRequested == true) return;

            bool isDeleted = IsDeletedItemsFolder(srcFolder.DisplayName);
            bool skipMessages = forceSkipMessages || (skipDeleted && isDeleted);

            // Skip completely empty folders (no folders inside, no messages inside)
            if (skipEmpty && srcFolder.ContentCount == 0 && !srcFolder.EnumerateFolders().Any() && !IsDefaultOutlookFolder(srcFolder.DisplayName))
            {
                // Standard Outlook folders are kept even when empty, so the target still has the
                // usual folder layout.
                return;
            }

            try
            {
                // Pre-create folder context if needed
                if (currentPath.Count > 0)
                {
                    // The target folder is created before any message is read, so it exists even
                    // if every message is filtered out. An empty path is the target's root and
                    // needs no folder.
                    ctx.GetOrCreateFolder(currentPath, containerClass);
                }

                // Copy messages
                IEnumerable<MessageInfo> messages;
                // Loading the contents can fail on damaged folders. The fallback chain tries
                // GetContents(true) and then plain enumeration before giving up.
                try 
                {
                    srcFolder.GetContents();
                    messages = srcFolder.EnumerateMessages();
                }
                catch 
                {
                    try { messages = srcFolder.GetContents(true); }
                    catch { messages = srcFolder.EnumerateMessages(); }
                }

                int count = 0;
                
                // Determine strictly what to copy based on the selected item types
                bool isEmailOnly = string.Equals(itemTypes, "EMails Only", StringComparison.OrdinalIgnoreCase) || string.Equals(itemTypes, "Emails Only", StringComparison.OrdinalIgnoreCase);
                
                // The skip checks sit inside the loop, so the enumeration still runs even when
                // every message is dropped.
                foreach (var msgInfo in messages)
                {
                    if (cancellationToken?.IsCancellationRequested == true) return;

                    if (skipMessages) continue; // Skip all messages in excluded folders

                    // count only grows for messages actually added, so skipped or broken messages
                    // do not use up the trial's 10 slots.
                    if (isTrial && count >= 10) break;

                    // When targetEntryIds is given, only messages whose entry id is in the set are
                    // copied, in every folder visited.
                    if (targetEntryIds != null && !targetEntryIds.Contains(msgInfo.EntryIdString)) continue;

                    // Enforce strict item types against the PST Message Class
                    if (isEmailOnly)
                    {
                        // Allow normal emails and delivery reports
                        if (msgInfo.MessageClass == null || 
                            (!msgInfo.MessageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase) && 
                             !msgInfo.MessageClass.StartsWith("REPORT.IPM.Note", StringComparison.OrdinalIgnoreCase)))
                        {
                            // Only classes starting with IPM.Note or REPORT.IPM.Note pass in
                            // email-only mode. For example, IPM.Note.SMIME and REPORT.IPM.Note.NDR
                            // are kept, while IPM.Appointment and a null class are dropped.
                            continue; // Strictly not an email, skip it
                        }
                    }

                    try
                    {
                        string mClass = msgInfo.MessageClass ?? "";
                        // Configuration and internal classes are never copied, whatever the
                        // item-type setting.
                        if (mClass.StartsWith("IPM.Configuration", StringComparison.OrdinalIgnoreCase) ||
                            mClass.StartsWith("IPM.Microsoft", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (mClass.StartsWith("IPM.Conf", StringComparison.OrdinalIgnoreCase) && 
                            !mClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Uses the source folder's own container class and name, not the
                        // containerClass argument. A contact in a mail folder is dropped unless
                        // the folder name or a system folder name allows it.
                        if (!IsValidMessageForFolder(mClass, srcFolder.ContainerClass, srcFolder.DisplayName))
                        {
                            continue;
                        }

                        // The using block disposes the extracted message on every path, including
                        // the continue statements of the date filter.
                        using (MapiMessage origMapi = srcPst.ExtractMessage(msgInfo.EntryIdString))
                        {
                            if (origMapi != null)
                            {
                                if (filterStartDate.HasValue || filterEndDate.HasValue)
                                {
                                    // The date falls back from submit time to delivery time to the
                                    // creation-time property. A message with no date at all passes
                                    // the filter.
                                    DateTime msgDate = origMapi.ClientSubmitTime;
                                    if (msgDate == DateTime.MinValue) msgDate = origMapi.DeliveryTime;
                                    if (msgDate == DateTime.MinValue && origMapi.Properties.ContainsKey(MapiPropertyTag.PR_CREATION_TIME)) 
                                        msgDate = origMapi.Properties[MapiPropertyTag.PR_CREATION_TIME].GetDateTime();
                                        
                                    if (msgDate != DateTime.MinValue)
                                    {
                                        // Only calendar dates are compared, so both ends are
                                        // inclusive. With a start of 1 March, a message from 1
                                        // March at 23:59 is kept and one from 28 February is
                                        // skipped.
                                        if (filterStartDate.HasValue && msgDate.Date < filterStartDate.Value.Date) continue;
                                        if (filterEndDate.HasValue && msgDate.Date > filterEndDate.Value.Date) continue;
                                    }
                                }

                                // Directly push to target PST
                                ctx.GetOrCreateFolder(currentPath, containerClass).AddMessage(origMapi);
                                // Runs after every added message, so the split context can move on
                                // to a new output file between messages and never during one.
                                ctx.CheckAndRollOver();
                                count++;
                            }
                        }
                    }
                    catch 
                    { 
                        // Skip broken/password protected messages 
                    }
                }
            }
            catch { /* Tolerance for broken folder structures */ }

            // Ends here for skipped folders, so none of their subfolders are copied.
            if (skipMessages) return;

            // Recursively copy subfolders
            try
            {
                // Each subfolder gets its own copy of the path, so sibling folders never share or
                // change the parent's list.
                foreach (var sub in srcFolder.EnumerateFolders())
                {
                    if (cancellationToken?.IsCancellationRequested == true) return;

                    // Suppress Microsoft's internal hidden settings folders
                    if (new[] { "Conversation Action Settings", "EventCheckPoints", "ExternalContacts", "Files", "Quick Step Settings", "Social Activity Notifications" }.Contains(sub.DisplayName, StringComparer.OrdinalIgnoreCase))
                        continue;

                    // When GetStandardFolderName gives an empty name, the subfolder's messages go
                    // into the current path and are merged with the parent's.
                    string subStdName = GetStandardFolderName(sub.DisplayName);
                    var newPath = new System.Collections.Generic.List<string>(currentPath);
                    if (!string.IsNullOrEmpty(subStdName)) newPath.Add(subStdName);

                    // The child's own ContainerClass is passed, so each target folder is created
                    // with the class of its source folder.
                    CopyFolderRecursive(srcPst, sub, ctx, newPath, sub.ContainerClass, isTrial, skipDeleted, skipEmpty, skipMessages, filterStartDate, filterEndDate, itemTypes, cancellationToken, targetEntryIds);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shortens an Exchange distinguished name to the text after its last cn= and leaves other
        /// addresses as they are. A leading block of at least 16 hex digits followed by a dash,
        /// with the dash at most 36 characters in, is also cut off. Example:
        /// "/o=Org/ou=Group/cn=Recipients/cn=0123456789abcdef-alias" becomes "alias", while
        /// "/o=Org/cn=alias" becomes "alias" directly.
        /// </summary>
        private static string CleanExchangeAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return "";
            if (address.IndexOf("/o=", StringComparison.OrdinalIgnoreCase) >= 0 || 
                address.IndexOf("/ou=", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                int cnIdx = address.LastIndexOf("cn=", StringComparison.OrdinalIgnoreCase);
                if (cnIdx >= 0)
                {
                    string cn = address.Substring(cnIdx + 3).Trim();
                    int dashIdx = cn.IndexOf('-');
                    // The prefix is only treated as an id when it is all hex, so a name like
                    // "Jean-Luc" is left whole because "Jean" is too short and not hex.
                    if (dashIdx >= 0 && dashIdx <= 36)
                    {
                        string prefix = cn.Substring(0, dashIdx);
                        if (prefix.Length >= 16 && prefix.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                        {
                            return cn.Substring(dashIdx + 1).Trim();
                        }
                    }
                    return cn;
                }
            }
            return address;
        }

        private static string CleanFormattedAddress(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "";
            var parts = input.Split(';');
            var result = new System.Collections.Generic.List<string>();
            foreach (var part in parts)
            {
                string p = part.Trim();
                if (string.IsNullOrEmpty(p)) continue;
                
                int start = p.IndexOf('<');
                // When there is no '<', start is -1 and the search starts at 0, but the start >= 0
                // test below still sends the part to the plain branch.
                int end = p.IndexOf('>', start + 1);
                if (start >= 0 && end > start)
                {
                    string dn = p.Substring(0, start).Trim();
                    string email = p.Substring(start + 1, end - start - 1).Trim();
                    
                    string cleanDn = CleanExchangeAddress(dn);
                    string cleanEmail = CleanExchangeAddress(email);
                    
                    if (string.IsNullOrEmpty(cleanDn) || cleanDn.Equals(cleanEmail, StringComparison.OrdinalIgnoreCase))
                        result.Add(cleanEmail);
                    else if (string.IsNullOrEmpty(cleanEmail))
                        result.Add(cleanDn);
                    else
                        result.Add($"{cleanDn} <{cleanEmail}>");
                }
                else
                {
                    result.Add(CleanExchangeAddress(p));
                }
            }
            return string.Join("; ", result);
        }

        /// <summary>
        /// Replaces every character Windows forbids in file names with '_', and appends ".msg" to
        /// any name with no extension. Null or empty names become "attachment.msg".
        /// </summary>
        private static string SanitizeFileName(string name, MapiAttachment? att = null)
        {
            if (string.IsNullOrEmpty(name)) name = "attachment";
            
            // Remove invalid Windows/Outlook filename characters
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            
            name = name.Replace(":", "_").Replace("/", "_").Replace("\\", "_");

            // Add default extension if completely missing
            if (string.IsNullOrEmpty(Path.GetExtension(name)))
            {
                if (name.IndexOf("Undeliverable", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    name.StartsWith("RE_") || name.StartsWith("FW_") || name.IndexOf("Meeting", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    name += ".msg";
                }
                else
                {
                    name += ".msg"; // Default generic Outlook attachment type
                }
            }
            
            return name;
        }

        /// <summary>
        /// Picks the first non-empty of LongFileName, FileName and DisplayName, falling back to
        /// attachment_{index}. It then replaces invalid characters, trims spaces and dots from the
        /// ends, and limits the name to 80 characters.
        /// </summary>
        private static string ResolveAttachmentFileName(MapiAttachment att, int index)
        {
            string name = !string.IsNullOrEmpty(att.LongFileName) ? att.LongFileName :
                          (!string.IsNullOrEmpty(att.FileName) ? att.FileName :
                           !string.IsNullOrEmpty(att.DisplayName) ? att.DisplayName :
                           $"attachment_{index}");

            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            name = name.Trim(new[] { ' ', '.' });
            if (string.IsNullOrEmpty(name))
                name = $"attachment_{index}";

            // Example: a 100-character name ending in ".pdf" keeps the extension and cuts the base
            // to 76 characters, giving 80 in total. An extension longer than 20 characters is
            // itself cut to 20.
            if (name.Length > 80)
            {
                string ext = Path.GetExtension(name);
                if (ext.Length > 20) ext = ext.Substring(0, 20);
                var maxBase = Math.Max(1, 80 - ext.Length);
                var baseName = Path.GetFileNameWithoutExtension(name);
                if (baseName.Length > maxBase)
                    baseName = baseName.Substring(0, maxBase).TrimEnd(' ', '.');
                name = (string.IsNullOrEmpty(baseName) ? $"attachment_{index}" : baseName) + ext;
            }

            return name;
        }

        /// <summary>
        /// Writes the bytes from GetAttachmentBytes when there are any. Otherwise it lets the
        /// attachment save itself into the stream.
        /// </summary>
        private static void WriteAttachmentToStream(MapiAttachment att, Stream outStream)
        {
            var data = GetAttachmentBytes(att);
            if (data != null && data.Length > 0)
            {
                outStream.Write(data, 0, data.Length);
                return;
            }
            att.Save(outStream);
        }

        /// <summary>
        /// Tries the raw binary data first, then embedded object data, then saving the attachment
        /// into memory. Any exception falls through to the last line. It returns an empty array
        /// instead of null when nothing is found, so callers can test Length directly.
        /// </summary>
        private static byte[] GetAttachmentBytes(MapiAttachment att)
        {
            if (att == null)
                return new byte[0];

            try
            {
                if (att.BinaryData != null && att.BinaryData.Length > 0)
                    return att.BinaryData;

                // Embedded objects keep their data in the object property
                if (att.ObjectData != null && att.ObjectData.Data != null && att.ObjectData.Data.Length > 0)
                    return att.ObjectData.Data;

                // Save the attachment through Aspose's normal message code path
                using (var ms = new MemoryStream())
                {
                    att.Save(ms);
                    var data = ms.ToArray();
                    if (data != null && data.Length > 0)
                        return data;
                }
            }
            catch { }

            return att.BinaryData ?? new byte[0];
        }

        /// <summary>
        /// Treats an attachment as inline when any one of three tests passes: the hidden-flag
        /// property is true, its content id is referenced as cid: in bodyHtml, or its content
        /// disposition is "inline". Any exception while reading properties counts as not inline.
        /// </summary>
        private static bool IsInlineAttachment(MapiAttachment att, string bodyHtml)
        {
            const long attachmentHiddenTag = 0x7FFE000B;
            const long attachContentDispositionTag = 0x3716001E;
            const long attachContentDispositionWTag = 0x3716001F;

            try
            {
                var hiddenFlag = att.Properties[attachmentHiddenTag];
                if (hiddenFlag != null && hiddenFlag.GetBoolean())
                    return true;

                string cid = "";
                var cidProp = att.Properties[MapiPropertyTag.PR_ATTACH_CONTENT_ID] ?? att.Properties[MapiPropertyTag.PR_ATTACH_CONTENT_ID_W];
                if (cidProp != null)
                {
                    cid = cidProp.GetString() ?? "";
                    if (string.IsNullOrEmpty(cid))
                    {
                        var data = cidProp.Data;
                        if (data != null)
                        {
                            // When the property gives no string, the raw bytes are read as UTF-16
                            // first. If that leaves embedded NUL characters, as single-byte text
                            // produces, they are read again as ASCII.
                            cid = Encoding.Unicode.GetString(data).Trim('\0');
                            if (string.IsNullOrEmpty(cid) || cid.Contains("\0"))
                            {
                                cid = Encoding.ASCII.GetString(data).Trim('\0');
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(cid))
                {
                    // Content ids are often stored as "<logo@example>". Stripping the brackets
                    // lets them match the body's "cid:logo@example" reference.
                    if (cid.StartsWith("<") && cid.EndsWith(">")) cid = cid.Substring(1, cid.Length - 2);
                    if (!string.IsNullOrEmpty(bodyHtml) && bodyHtml.IndexOf("cid:" + cid, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }

                var dispositionProp = att.Properties[attachContentDispositionTag] ?? att.Properties[attachContentDispositionWTag];
                if (dispositionProp != null)
                {
                    string disp = dispositionProp.GetString() ?? "";
                    if (string.IsNullOrEmpty(disp))
                    {
                        var data = dispositionProp.Data;
                        if (data != null) disp = Encoding.ASCII.GetString(data).Trim('\0');
                    }
                    if (disp.Equals("inline", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns HTML ready to display without access to attachment parts. A plain-text body is
        /// HTML-encoded, web and email addresses are made into links, and it is wrapped in a
        /// pre-wrap body and returned at once. A missing body gives "". For an HTML body, each
        /// attachment with a content id, location or file name is turned into a base64 data URI,
        /// and every reference to it in the HTML is replaced.
        /// </summary>
        private static string GetHtmlWithBase64Images(MapiMessage msg)
        {
            string html = msg.BodyHtml;
            if (string.IsNullOrEmpty(html))
            {
                if (!string.IsNullOrEmpty(msg.Body))
                {
                    html = WebUtility.HtmlEncode(msg.Body);
                    html = Regex.Replace(html, @"(https?://[^\s<]+[^<.,:;""')\]\s])", "<a href=\"$1\" target=\"_blank\">$1</a>", RegexOptions.IgnoreCase);
                    html = Regex.Replace(html, @"([a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,})", "<a href=\"mailto:$1\">$1</a>", RegexOptions.IgnoreCase);
                    html = "<html><body style=\"font-family: inherit; white-space: pre-wrap; word-wrap: break-word;\">" + html + "</body></html>";
                    return html;
                }
                return "";
            }
            // Every attachment with any identifier is encoded, not only inline ones. A reference
            // that does not appear in the HTML is left unchanged.
            foreach (var att in msg.Attachments)
            {
                try
                {
                    string cid = "";
                    var cidProp = att.Properties[MapiPropertyTag.PR_ATTACH_CONTENT_ID] ?? att.Properties[MapiPropertyTag.PR_ATTACH_CONTENT_ID_W];
                    if (cidProp != null) 
                    { 
                        cid = cidProp.GetString() ?? ""; 
                        if (string.IsNullOrEmpty(cid))
                        {
                            var data = cidProp.Data;
                            if (data != null)
                            {
                                cid = System.Text.Encoding.Unicode.GetString(data).Trim('\0');
                                if (string.IsNullOrEmpty(cid) || cid.Contains("\0"))
                                {
                                    cid = System.Text.Encoding.ASCII.GetString(data).Trim('\0');
                                }
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(cid))
                    {
                        if (cid.StartsWith("<") && cid.EndsWith(">")) cid = cid.Substring(1, cid.Length - 2);
                    }

                    string location = "";
                    var locProp = att.Properties[MapiPropertyTag.PR_ATTACH_CONTENT_LOCATION] ?? att.Properties[MapiPropertyTag.PR_ATTACH_CONTENT_LOCATION_W];
                    if (locProp != null)
                    {
                        location = locProp.GetString() ?? "";
                        if (string.IsNullOrEmpty(location))
                        {
                            var data = locProp.Data;
                            if (data != null)
                            {
                                location = System.Text.Encoding.Unicode.GetString(data).Trim('\0');
                                if (string.IsNullOrEmpty(location) || location.Contains("\0"))
                                {
                                    location = System.Text.Encoding.ASCII.GetString(data).Trim('\0');
                                }
                            }
                        }
                    }

                    string fileName = att.LongFileName ?? att.DisplayName ?? "";
                    
                    if (!string.IsNullOrEmpty(cid) || !string.IsNullOrEmpty(location) || !string.IsNullOrEmpty(fileName))
                    {
                        var attData = GetAttachmentBytes(att);
                        if (attData != null && attData.Length > 0)
                        {
                            string b64 = Convert.ToBase64String(attData);
                            string mimeType = "image/png";
                            // The MIME type comes only from the file extension, and anything not
                            // listed defaults to image/png.
                            string ext = Path.GetExtension(fileName).ToLower();
                            if (ext == ".jpg" || ext == ".jpeg") mimeType = "image/jpeg";
                            else if (ext == ".gif") mimeType = "image/gif";
                            else if (ext == ".bmp") mimeType = "image/bmp";
                            else if (ext == ".svg") mimeType = "image/svg+xml";
                            string dataUri = $"data:{mimeType};base64,{b64}";
                            
                            if (!string.IsNullOrEmpty(cid))
                            {
                                // Regex.Escape makes dots and other characters in the content id
                                // match literally. Matching ignores case.
                                html = Regex.Replace(html, Regex.Escape("cid:" + cid), dataUri, RegexOptions.IgnoreCase);
                            }
                            if (!string.IsNullOrEmpty(location))
                            {
                                string locMatch = location;
                                if (locMatch.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) locMatch = locMatch.Substring(7);
                                else if (locMatch.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) locMatch = locMatch.Substring(8);

                                string escapedLocMatch = Regex.Escape(locMatch);

                                // The pattern matches a src or background attribute whose quoted
                                // value ends with the text. The backreference \2 keeps the same
                                // quote character at both ends, and $1 and $2 rebuild the
                                // attribute around the data URI.
                                html = Regex.Replace(html, 
                                    @"(?i)(src|background)\s*=\s*([""'])(?:(?!\2).)*?" + escapedLocMatch + @"\2", 
                                    $"$1=$2{dataUri}$2");
                            }
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                string escapedFile = Regex.Escape(fileName);
                                html = Regex.Replace(html, 
                                    @"(?i)(src|background)\s*=\s*([""'])(?:(?!\2).)*?" + escapedFile + @"\2", 
                                    $"$1=$2{dataUri}$2");
                                
                                html = Regex.Replace(html, "cid:" + escapedFile, dataUri, RegexOptions.IgnoreCase);
                            }
                        }
                    }
                }
                catch { }
            }
            // The no-referrer meta tag stops any remaining remote resources from receiving a
            // Referer header when the page loads.
            return "<meta name=\"referrer\" content=\"no-referrer\">\n" + html;
        }

        /// <summary>
        /// Lets only the app's own virtual host and about:blank load inside the WebView. Every
        /// other navigation is cancelled and passed to OpenExternalUrl.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            var uri = e.Uri;
            if (string.IsNullOrEmpty(uri))
                return;

            if (!uri.StartsWith("https://appassets/", StringComparison.OrdinalIgnoreCase) &&
                !uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                OpenExternalUrl(uri);
            }
        }

        /// <summary>
        /// All new-window requests are marked handled so no WebView popup opens, and the URL goes
        /// to OpenExternalUrl instead.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            var uri = e.Uri;
            if (string.IsNullOrEmpty(uri))
                return;
            e.Handled = true;
            OpenExternalUrl(uri);
        }

        private void OnScriptDialogOpening(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            // The deferral keeps the dialog pending while the WPF message box runs on the UI
            // thread. Completing it in finally releases the page even if showing the box throws.
            var deferral = e.GetDeferral();
            Dispatcher.Invoke(() =>
            {
                try
                {
                    if (e.Kind == CoreWebView2ScriptDialogKind.Confirm)
                    {
                        var result = MessageBox.Show(this, e.Message, "Solrevo OST Viewer", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                        // A confirm not accepted reports Cancel, so the page's confirm() returns
                        // false.
                        if (result == MessageBoxResult.OK) e.Accept();
                        return;
                    }

                    if (e.Kind == CoreWebView2ScriptDialogKind.Alert)
                    {
                        MessageBox.Show(this, e.Message, "Solrevo OST Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
                        e.Accept();
                        return;
                    }

                    // Other dialog kinds are accepted without being shown.
                    e.Accept();
                }
                finally
                {
                    deferral.Complete();
                }
            });
        }

        /// <summary>
        /// Opens only absolute http, https and mailto URLs, through the shell's default handler.
        /// Other schemes and start failures are only written to the console.
        /// </summary>
        private void OpenExternalUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
                !(parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeMailto))
            {
                Console.WriteLine("Ignored external link with unsupported scheme: " + url);
                return;
            }

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to open external link: " + ex.Message);
            }
        }
    }
}
