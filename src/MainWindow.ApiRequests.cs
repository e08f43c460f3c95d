/*
 * Answers the embedded page's API calls locally by handling WebView2 web resource requests whose
 * URI contains "/api/" or "appapi.local", so no network server is involved. OnWebResourceRequested
 * tests routes by substring in a fixed order and takes a session id out of the path with a regular
 * expression. It turns that id into a file path with DecodeSessionId and falls back to the shared
 * _selectedOstPath field when that path does not name an existing file. Most routes open the store
 * with Aspose.Email's PersonalStorage over a read-only stream and reply with JSON built from
 * anonymous types. Folder and message listings run on a worker thread under a deferral. The export
 * route copies its query options into the _final* fields and calls StartConversion on the
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;

namespace PstConverter.Desktop;

public partial class MainWindow : Window
{
    // ────────────────────────────────────────────────
    // API Handling & Secure Local Messaging Mapping
    // ────────────────────────────────────────────────

    private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The full request URI is the only routing input; every route below is chosen from
        // substrings of it, not from a parsed host and path.
        string uri = e.Request.Uri;
        // Because these are plain substring tests, "/api/" anywhere in the URI, including its
        // query, brings the request in here. A URI matching neither test leaves e.Response unset,
        // and WebView2 then carries on with the request as usual.
        if (uri.Contains("/api/") || uri.Contains("appapi.local"))
        {
            Console.WriteLine($"[API Request] {e.Request.Method} {uri}");
            // The cached _environment field is preferred, with the control's live environment as a
            // fallback. It is used only as the factory for every CreateWebResourceResponse call in
            // this handler.
            var env = _environment ?? webView.CoreWebView2.Environment;
            // Preflight requests are answered before any route matching, so a cross-origin
            // preflight for any route below succeeds without a file ever being opened.
            if (e.Request.Method == "OPTIONS")
            {
                // An empty 200 with wildcard CORS headers. CreateWebResourceResponse takes all
                // headers as one string, with each header on its own line separated by CRLF.
                e.Response = env.CreateWebResourceResponse(new MemoryStream(), 200, "OK", "Access-Control-Allow-Origin: *\r\nAccess-Control-Allow-Headers: *\r\nAccess-Control-Allow-Methods: *\r\nAccess-Control-Max-Age: 1728000");
                return;
            }

            // This try covers only work done synchronously on the handler's thread. The folder and
            // message-list routes hand work to Task.Run and catch their own exceptions there,
            // because an exception on the worker would never reach the catch at the bottom.
            try
            {
                // The tier is chosen with expiry first: isExpired true gives "expired" whatever
                // isDemo says; isExpired false with isDemo true gives "demo"; both false gives
                // "professional". The value is written under both "tier" and "Tier" so the page
                // can read either casing.
                if (uri.Contains("/api/license/status"))
                {
                    CheckLicenseStatus(out bool isDemo, out bool isExpired);
                    string tier = isExpired ? "expired" : isDemo ? "demo" : "professional";
                    string body = $"{{\"tier\":\"{tier}\",\"Tier\":\"{tier}\"}}";
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(body)), 200, "OK", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                    return;
                }
                // The recent-sessions route always returns an empty JSON array. Nothing in this
                // handler records sessions.
                if (uri.Contains("/api/sessions/recent"))
                {
                    string body = "[]";
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(body)), 200, "OK", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                    return;
                }
                // The regex needs "/sessions/{id}/check", and the id stops at the first '/' or
                // '?'. When "/check" is present but the regex fails, control falls through to the
                // later route tests instead of answering here.
                if (uri.Contains("/check"))
                {
                    var match = System.Text.RegularExpressions.Regex.Match(uri, @"/sessions/([^/?]+)/check");
                    if (match.Success)
                    {
                        string sessId = match.Groups[1].Value;
                        // DecodeSessionId maps the id from the URL to a local path. Placeholder
                        // values stay in place whenever that path is empty or the file does not
                        // exist.
                        string decodedPath = DecodeSessionId(sessId);
                        string fileName = "OfflineFile.ost";
                        long fileSize = 104857600; // 100MB fallback

                        if (!string.IsNullOrEmpty(decodedPath) && File.Exists(decodedPath))
                        {
                            fileName = Path.GetFileName(decodedPath);
                            // File.Exists has already passed, but the file can still vanish or be
                            // locked before FileInfo reads it. The empty catch then keeps the
                            // fallback size rather than failing the request.
                            try { fileSize = new FileInfo(decodedPath).Length; } catch { }
                        }

                        // Only the demo flag is used here; the expiry result is discarded with _.
                        // Both export flags in the reply come from isDemo alone, and FileId echoes
                        // the session id in its still-encoded form.
                        CheckLicenseStatus(out bool isDemo, out _);
                        var file = new { FileId = sessId, Status = "Ready", AllowExport = isDemo, IsDemoMode = !isDemo, FileName = fileName, FileSizeBytes = fileSize };
                        // System.Text.Json with default options keeps the anonymous type's
                        // PascalCase property names, so this reply uses keys such as "FileId" and
                        // "FileSizeBytes", unlike the camelCase keys in the message routes.
                        string body = System.Text.Json.JsonSerializer.Serialize(file);
                        e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(body)), 200, "OK", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                        return;
                    }
                }
                if (uri.Contains("/folders"))
                {
                    // The session id is the path segment between "/file-details/" and "/folders".
                    // If the regex fails, control falls through to the later route tests.
                    var match = System.Text.RegularExpressions.Regex.Match(uri, @"/file-details/([^/?]+)/folders");
                    if (match.Success)
                    {
                        string sessionId = match.Groups[1].Value;
                        Console.WriteLine($"[Folders] SessionID: {sessionId}");
                        
                        string decodedPath = DecodeSessionId(sessionId);
                        
                        // This is the fallback used by every file route: when the decoded path is
                        // empty or missing, the last file path stored in _selectedOstPath is used.
                        // The message-detail route's file dialog also sets that field, so a file
                        // picked there serves later requests whose session id no longer decodes to
                        // an existing file.
                        if (string.IsNullOrEmpty(decodedPath) || !File.Exists(decodedPath))
                        {
                            decodedPath = _selectedOstPath;
                        }

                        if (!string.IsNullOrEmpty(decodedPath) && File.Exists(decodedPath))
                        {
                            // GetDeferral keeps the page's request open after this handler
                            // returns. LoadFoldersAction receives the args, the environment and
                            // the deferral so it can set the response later; the request stays
                            // pending until that deferral is completed.
                            var deferral = e.GetDeferral();
                            _ = Task.Run(() => LoadFoldersAction(decodedPath, e, env, deferral));
                            return;
                        }

                        // Both the decoded path and the selected path are put into the message.
                        // JavaScriptStringEncode escapes quotes and the backslashes of Windows
                        // paths, so the hand-built JSON string stays valid.
                        string errorMsg = $"File not found. Decoded: '{decodedPath}', Selected: '{_selectedOstPath}'. Please re-select the file.";
                        string bodyErr = "{\"error\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(errorMsg) + "\"}";
                        e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(bodyErr)), 400, "Bad Request", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                        return;
                    }
                }
                // Answers with an empty 200 body. The export route below hands this URL back as
                // its downloadUrl, so the page's follow-up fetch succeeds without anything being
                // downloaded.
                if (uri.Contains("/noop"))
                {
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(), 200, "OK", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                    return;
                }
                // "/export" also appears in "/messages/export-offline-package". For that URI the
                // regex fails, because "/export" does not follow the id directly, so the request
                // falls through to the offline-package route further down.
                if (uri.Contains("/export") || uri.Contains("/convert-to-pst"))
                {
                    // Group 1 is the session id and group 2 is the action name, either "export" or
                    // "convert-to-pst".
                    var match = System.Text.RegularExpressions.Regex.Match(uri, @"/file-details/([^/?]+)/(export|convert-to-pst)");
                    if (match.Success)
                    {
                        string sessId = match.Groups[1].Value;
                        string apiAction = match.Groups[2].Value;

                        // The format defaults to "PST", and only the "export" action reads a
                        // format from the query, so convert-to-pst always yields PST.
                        string format = "PST";
                        if (apiAction == "export")
                        {
                            // Each option is read by running its own regex over the query string
                            // again; the value runs up to the next '&'. An empty value such as
                            // "format=&" does not match, because '+' needs at least one character,
                            // so the default stays.
                            var fmtMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"format=([^&]+)");
                            if (fmtMatch.Success) format = WebUtility.UrlDecode(fmtMatch.Groups[1].Value);
                        }

                        long splitSizeMb = 0;
                        var spMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"splitSizeMb=([^&]+)");
                        // If TryParse fails, its out value is set to 0. For example,
                        // "splitSizeMb=abc" leaves 0, the same as when the parameter is missing.
                        if (spMatch.Success) long.TryParse(spMatch.Groups[1].Value, out splitSizeMb);

                        bool skipDeleted = false;
                        var skipDeletedMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"skipDeleted=([^&]+)");
                        // bool.TryParse accepts only "true" or "false" in any letter case.
                        // "skipDeleted=1" fails and leaves false.
                        if (skipDeletedMatch.Success) bool.TryParse(skipDeletedMatch.Groups[1].Value, out skipDeleted);

                        bool excludeEmptyFolders = false;
                        var excludeEmptyMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"excludeEmptyFolders=([^&]+)");
                        if (excludeEmptyMatch.Success) bool.TryParse(excludeEmptyMatch.Groups[1].Value, out excludeEmptyFolders);

                        // The naming options and item types stay null when absent, so later code
                        // can tell "not sent" apart from any value that was sent.
                        string? mailNaming = null;
                        var mnMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"mailNaming=([^&]+)");
                        if (mnMatch.Success) mailNaming = WebUtility.UrlDecode(mnMatch.Groups[1].Value);

                        string? calendarNaming = null;
                        var cnMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"calendarNaming=([^&]+)");
                        if (cnMatch.Success) calendarNaming = WebUtility.UrlDecode(cnMatch.Groups[1].Value);

                        string? itemTypes = null;
                        var itemTypesMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"itemTypes=([^&]+)");
                        if (itemTypesMatch.Success) itemTypes = WebUtility.UrlDecode(itemTypesMatch.Groups[1].Value);

                        string? folderId = null;
                        var folderIdMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"folderId=([^&]+)");
                        // folderId is decoded with Uri.UnescapeDataString, unlike the
                        // WebUtility.UrlDecode used above. "a+b%2F" becomes "a+b/" here, while
                        // UrlDecode would give "a b/", so a literal '+' in a folder id survives.
                        if (folderIdMatch.Success) folderId = Uri.UnescapeDataString(folderIdMatch.Groups[1].Value);

                        DateTime? startDate = null;
                        var startDateMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"startDate=([^&]+)");
                        if (startDateMatch.Success && !string.IsNullOrEmpty(startDateMatch.Groups[1].Value))
                        {
                            // DateTime.TryParse uses the current culture's formats. A value it
                            // cannot parse leaves the date null, the same as an absent parameter.
                            if (DateTime.TryParse(WebUtility.UrlDecode(startDateMatch.Groups[1].Value), out var sd))
                                startDate = sd;
                        }

                        DateTime? endDate = null;
                        var endDateMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"endDate=([^&]+)");
                        if (endDateMatch.Success && !string.IsNullOrEmpty(endDateMatch.Groups[1].Value))
                        {
                            if (DateTime.TryParse(WebUtility.UrlDecode(endDateMatch.Groups[1].Value), out var ed))
                                endDate = ed;
                        }

                        string? localPath = null;
                        var lpMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"localPath=([^&]+)");
                        if (lpMatch.Success)
                        {
                            // The decoded local path is stored as sent; nothing in this route
                            // checks it.
                            localPath = WebUtility.UrlDecode(lpMatch.Groups[1].Value);
                        }

                        HashSet<string>? targetEntryIds = null;
                        var entryIdsMatch = System.Text.RegularExpressions.Regex.Match(new Uri(uri).Query, @"entryIds=([^&]+)");
                        if (entryIdsMatch.Success)
                        {
                            // The ids are split on commas with empty pieces dropped, and matched
                            // case-insensitively. "entryIds=A1,,b2" gives the set {A1, b2}, which
                            // also contains "a1". "entryIds=," gives an empty set, which differs
                            // from the null left when the parameter is missing.
                            targetEntryIds = new HashSet<string>(WebUtility.UrlDecode(entryIdsMatch.Groups[1].Value).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                        }

                        string decodedPath = DecodeSessionId(sessId);
                        // Same fallback as the other routes. If neither path exists, nothing is
                        // assigned; control falls through the remaining route tests and, when none
                        // matches, e.Response stays unset.
                        if (string.IsNullOrEmpty(decodedPath) || !File.Exists(decodedPath))
                        {
                            decodedPath = _selectedOstPath;
                        }

                        if (!string.IsNullOrEmpty(decodedPath) && File.Exists(decodedPath))
                        {
                            // In the shown code these fields are the only channel that carries the
                            // parsed options onward. All of them are written before
                            // StartConversion is invoked, and each new export request overwrites
                            // the previous values.
                            _finalInputPath = decodedPath;
                            _finalFormat = format;
                            _finalSplitSizeMb = splitSizeMb;
                            _finalSkipDeleted = skipDeleted;
                            _finalExcludeEmpty = excludeEmptyFolders;
                            _finalMailNaming = mailNaming;
                            _finalCalendarNaming = calendarNaming;
                            _finalItemTypes = itemTypes;
                            _finalFolderId = folderId;
                            _finalStartDate = startDate;
                            _finalEndDate = endDate;
                            _finalTargetEntryIds = targetEntryIds;
                            _finalLocalPath = localPath;

                            // Invoke runs StartConversion on the window's dispatcher and waits for
                            // it to return before the reply below is built.
                            Dispatcher.Invoke(() => StartConversion());
                            
                            // The reply reports the item as converted at once and points
                            // downloadUrl at the /noop route, so the page's download request gets
                            // an empty 200.
                            string resp = "{\"status\":\"Ready\",\"isConverted\":true,\"downloadUrl\":\"https://appapi.local/api/noop\"}";
                            e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(resp)), 200, "OK", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                            return;
                        }
                    }
                }
                // This route is tested before the general message list, which also excludes
                // "/messages/detail" on its own. Here the id pattern is [^/]+, so unlike the
                // earlier routes it does not stop at '?'.
                if (uri.Contains("/messages/detail"))
                {
                    var match = System.Text.RegularExpressions.Regex.Match(uri, @"/file-details/([^/]+)/messages/detail");
                    if (match.Success)
                    {
                        string sessionId = match.Groups[1].Value;
                        // entryId stays empty when the query lacks it. That sends the request to
                        // the 400 reply below and not into the store.
                        string targetEntryId = "";

                        var query = new Uri(uri).Query;
                        var entryIdMatch = System.Text.RegularExpressions.Regex.Match(query, @"entryId=([^&]+)");
                        if (entryIdMatch.Success)
                        {
                            targetEntryId = Uri.UnescapeDataString(entryIdMatch.Groups[1].Value);
                        }

                        string decodedPath = DecodeSessionId(sessionId);
                        if (string.IsNullOrEmpty(decodedPath) || !File.Exists(decodedPath))
                        {
                            decodedPath = _selectedOstPath;
                        }

                        // With no usable file at all, an open-file dialog is shown modally through
                        // the dispatcher, and the request waits while it is open. Picking a file
                        // updates both _selectedOstPath, so later requests fall back to it, and
                        // the local path. Cancelling leaves the path unusable, which produces the
                        // 400 reply.
                        if (string.IsNullOrEmpty(decodedPath) || !File.Exists(decodedPath))
                        {
                            Dispatcher.Invoke(() =>
                            {
                                var dlg = new Microsoft.Win32.OpenFileDialog
                                {
                                    Filter = "Microsoft Outlook Data File (*.ost;*.pst)|*.ost;*.pst",
                                    Title = "Select OST or PST File"
                                };
                                if (dlg.ShowDialog() == true)
                                {
                                    _selectedOstPath = dlg.FileName;
                                    decodedPath = dlg.FileName;
                                }
                            });
                        }

                        if (!string.IsNullOrEmpty(decodedPath) && File.Exists(decodedPath) && !string.IsNullOrEmpty(targetEntryId))
                        {
                            try
                            {
                                Console.WriteLine($"[API /messages] Reading file directly from: {decodedPath}");
                                // The stream is opened read-only with FileShare.ReadWrite, so the
                                // read works even while another process has the file open for
                                // writing. The PersonalStorage and the stream are both disposed
                                // when the using blocks end.
                                using (var fileStream = new FileStream(decodedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                using (var personalStorage = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(fileStream))
                                {
                                    // The message is looked up directly by its entry id string. A
                                    // null result sets no response here; control leaves the using
                                    // blocks, and none of the later route tests match a detail
                                    // URI.
                                    var msg = personalStorage.ExtractMessage(targetEntryId);
                                    if (msg != null)
                                    {
                                        // Calendar items are recognised by an ordinal,
                                        // case-insensitive prefix of the message class, so any
                                        // class beginning "IPM.Appointment" or
                                        // "IPM.Schedule.Meeting" counts.
                                        bool isCalendar = msg.MessageClass != null && (
                                            msg.MessageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) ||
                                            msg.MessageClass.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase));

                                        // ToMapiMessageItem converts the message to a typed item.
                                        // The 'as' cast gives null when the result is not a
                                        // MapiCalendar, and that null makes the code read raw MAPI
                                        // properties instead.
                                        var calInfo = isCalendar ? msg.ToMapiMessageItem() as Aspose.Email.Mapi.MapiCalendar : null;

                                        // MinValue and an empty string are the defaults serialized
                                        // for items that are not calendar items, and for any
                                        // calendar field that cannot be read.
                                        DateTime startDate = DateTime.MinValue;
                                        DateTime endDate = DateTime.MinValue;
                                        string location = "";

                                        if (isCalendar)
                                        {
                                            if (calInfo != null)
                                            {
                                                location = calInfo.Location ?? "";
                                                startDate = calInfo.StartDate;
                                                endDate = calInfo.EndDate;
                                            }
                                            else
                                            {
                                                // Raw properties are read one after another in a
                                                // single try. If the end date throws after the start
                                                // date was read, the start is kept and the end and
                                                // location keep their defaults.
                                                try
                                                {
                                                    var startProp = msg.Properties[Aspose.Email.Mapi.MapiPropertyTag.PR_START_DATE];
                                                    if (startProp != null) startDate = startProp.GetDateTime();
                                                    var endProp = msg.Properties[Aspose.Email.Mapi.MapiPropertyTag.PR_END_DATE];
                                                    if (endProp != null) endDate = endProp.GetDateTime();
                                                    var locationProp = msg.Properties[Aspose.Email.Mapi.MapiPropertyTag.PR_LOCATION];
                                                    if (locationProp != null) location = locationProp.GetString() ?? "";
                                                }
                                                catch { }
                                            }
                                        }

                                        // Distribution lists count as contacts, but a typed
                                        // MapiContact is built only for "IPM.Contact". For a
                                        // distribution list, contactInfo is null, so every payload
                                        // field is empty except displayName, taken from the
                                        // subject, and notes, taken from the body.
                                        bool isContact = msg.MessageClass != null && (
                                            msg.MessageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) ||
                                            msg.MessageClass.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase));

                                        var contactInfo = msg.MessageClass != null && msg.MessageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) 
                                            ? msg.ToMapiMessageItem() as Aspose.Email.Mapi.MapiContact 
                                            : null;

                                        object? contactPayload = null;
                                        if (isContact)
                                        {
                                            // The contact's title is its display name, or the
                                            // message subject when there is none.
                                            var contactTitle = contactInfo?.NameInfo?.DisplayName ?? msg.Subject ?? "";

                                            // CleanExchangeAddress is applied to the name, email,
                                            // manager and assistant fields but not to phones or
                                            // postal addresses. For items that are not contacts,
                                            // the payload stays null and is serialized as JSON
                                            // null.
                                            contactPayload = new
                                            {
                                                displayName = CleanExchangeAddress(contactTitle),
                                                firstName = CleanExchangeAddress(contactInfo?.NameInfo?.GivenName ?? ""),
                                                lastName = CleanExchangeAddress(contactInfo?.NameInfo?.Surname ?? ""),
                                                email1 = CleanExchangeAddress(contactInfo?.ElectronicAddresses?.Email1?.EmailAddress ?? ""),
                                                email2 = CleanExchangeAddress(contactInfo?.ElectronicAddresses?.Email2?.EmailAddress ?? ""),
                                                email3 = CleanExchangeAddress(contactInfo?.ElectronicAddresses?.Email3?.EmailAddress ?? ""),
                                                primaryPhone = contactInfo?.Telephones?.PrimaryTelephoneNumber ?? "",
                                                businessPhone = contactInfo?.Telephones?.BusinessTelephoneNumber ?? "",
                                                mobilePhone = contactInfo?.Telephones?.MobileTelephoneNumber ?? "",
                                                homePhone = contactInfo?.Telephones?.HomeTelephoneNumber ?? "",
                                                company = contactInfo?.ProfessionalInfo?.CompanyName ?? "",
                                                jobTitle = contactInfo?.ProfessionalInfo?.Title ?? "",
                                                department = contactInfo?.ProfessionalInfo?.DepartmentName ?? "",
                                                office = contactInfo?.ProfessionalInfo?.OfficeLocation ?? "",
                                                manager = CleanExchangeAddress(contactInfo?.ProfessionalInfo?.ManagerName ?? ""),
                                                assistant = CleanExchangeAddress(contactInfo?.ProfessionalInfo?.Assistant ?? ""),
                                                workAddress = contactInfo?.PhysicalAddresses?.WorkAddress?.Address ?? "",
                                                homeAddress = contactInfo?.PhysicalAddresses?.HomeAddress?.Address ?? "",
                                                otherAddress = contactInfo?.PhysicalAddresses?.OtherAddress?.Address ?? "",
                                                notes = msg.Body ?? ""
                                            };
                                        }

                                        // The sender name and address come from the sender fields,
                                        // or from the sent-representing fields when those are
                                        // empty. Formatting: a name and an address give "Name
                                        // <address>"; only an address gives the address; only a
                                        // name gives the name; neither gives "Unknown Sender".
                                        string senderName = !string.IsNullOrEmpty(msg.SenderName) ? msg.SenderName : msg.SentRepresentingName;
                                        string senderEmail = !string.IsNullOrEmpty(msg.SenderEmailAddress) ? msg.SenderEmailAddress : msg.SentRepresentingEmailAddress;
                                        string senderFormatted = string.IsNullOrEmpty(senderName) 
                                            ? (string.IsNullOrEmpty(senderEmail) ? "Unknown Sender" : senderEmail)
                                            : (string.IsNullOrEmpty(senderEmail) ? senderName : $"{senderName} <{senderEmail}>");

                                        // For contact items the subject replaces the sender line,
                                        // because the page shows it as the contact's title.
                                        if (msg.MessageClass != null && msg.MessageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase))
                                        {
                                            senderFormatted = msg.Subject ?? "Unknown Contact";
                                        }

                                        // Cleaning is applied to the final string, so the fallback
                                        // texts pass through CleanFormattedAddress as well.
                                        senderFormatted = CleanFormattedAddress(senderFormatted);
                                        // The original HTML is kept apart from the rewritten
                                        // version, because IsInlineAttachment tests each
                                        // attachment against the unmodified HTML.
                                        string rawHtml = msg.BodyHtml ?? "";

                                        // Secure Embedded Base64 Images
                                        string embeddedHtml = GetHtmlWithBase64Images(msg);

                                        // The anonymous type is serialized with its camelCase
                                        // names as written. DateTime values use System.Text.Json's
                                        // default ISO 8601 form.
                                        string jsonResponse = System.Text.Json.JsonSerializer.Serialize(new
                                        {
                                            messageClass = msg.MessageClass ?? "",
                                            subject = string.IsNullOrEmpty(msg.Subject) ? "[No Subject]" : msg.Subject,
                                            from = senderFormatted,
                                            to = CleanFormattedAddress(string.IsNullOrEmpty(msg.DisplayTo) ? "Undisclosed Recipients" : msg.DisplayTo),
                                            date = msg.DeliveryTime,
                                            html = embeddedHtml,
                                            text = msg.Body,
                                            isCalendar = isCalendar,
                                            location = location,
                                            startDate = startDate,
                                            endDate = endDate,
                                            isContact = isContact,
                                            contact = contactPayload,
                                            attachments = msg.Attachments.Select((a, index) =>
                                            {
                                                // The size comes from the PR_ATTACH_SIZE property
                                                // first. If that property is missing, throws or is
                                                // 0, the attachment bytes are read and their length
                                                // is used instead.
                                                long actualSize = 0;
                                                try
                                                {
                                                    var sizeProp = a.Properties[Aspose.Email.Mapi.MapiPropertyTag.PR_ATTACH_SIZE];
                                                    if (sizeProp != null) actualSize = sizeProp.GetLong();
                                                }
                                                catch { }
                                                if (actualSize == 0)
                                                {
                                                    var bytes = GetAttachmentBytes(a);
                                                    if (bytes != null) actualSize = bytes.Length;
                                                }

                                                // The name is the first non-empty of LongFileName,
                                                // FileName and DisplayName, else
                                                // "attachment_{index}"; an unnamed third attachment
                                                // becomes "attachment_2". index is the position in
                                                // msg.Attachments, which the attachment routes use
                                                // to find the same item again, so both places must
                                                // keep the same order.
                                                return new
                                                {
                                                    fileName = SanitizeFileName(
                                                        !string.IsNullOrEmpty(a.LongFileName) ? a.LongFileName :
                                                        (!string.IsNullOrEmpty(a.FileName) ? a.FileName :
                                                        (!string.IsNullOrEmpty(a.DisplayName) ? a.DisplayName : $"attachment_{index}")),
                                                        a
                                                    ),
                                                    fileSize = actualSize,
                                                    index = index,
                                                    isInline = IsInlineAttachment(a, rawHtml)
                                                };
                                            }).ToList(),
                                            entryId = targetEntryId
                                        });

                                        e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(jsonResponse)), 200, "OK", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                                        return;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Failures while opening the store or building the reply become a
                                // 500 with the exception message. Exceptions from the file dialog
                                // happen outside this try and reach the outer catch.
                                string errMsg = $"Failed to extract message details: {ex.Message}";
                                string bodyErr = "{\"error\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(errMsg) + "\"}";
                                e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(bodyErr)), 500, "Internal Server Error", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                                return;
                            }
                        }
                        else
                        {
                            // Reached when there is no usable file or when the entryId is empty;
                            // either case gets this 400 reply.
                            string errorMsgDetail = $"File not found. Decoded: '{decodedPath}', Selected: '{_selectedOstPath}'. Please re-select the file.";
                            string bodyErrDetail = "{\"error\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(errorMsgDetail) + "\"}";
                            e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(bodyErrDetail)), 400, "Bad Request", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                            return;
                        }
                    }
                }
                // The list route excludes every other "/messages" sub-route, and any URI
                // containing "/export", so it answers only plain listing requests.
                if (uri.Contains("/messages") && !uri.Contains("/messages/detail") && !uri.Contains("/attachment") && !uri.Contains("open-attachment") && !uri.Contains("/export"))
                {
                    var match = System.Text.RegularExpressions.Regex.Match(uri, @"/file-details/([^/?]+)/messages");
                    if (match.Success)
                    {
                        string sessionId = match.Groups[1].Value;
                        Console.WriteLine($"[Messages] SessionID: {sessionId}");

                        string folderId = "";
                        // Both limit and offset default to 0. Take(0) returns no items, so a
                        // request without a limit gets an empty page while totalMessages still
                        // holds the full count.
                        int queryLimit = 0;
                        int queryOffset = 0;
                        string searchQuery = "";
                        try
                        {
                            var queryStr = new Uri(uri).Query;
                            var folderMatch = System.Text.RegularExpressions.Regex.Match(queryStr, @"folderId=([^&]+)");
                            if (folderMatch.Success)
                            {
                                folderId = Uri.UnescapeDataString(folderMatch.Groups[1].Value);
                            }
                            // Only digits match. A value too large for int, such as
                            // "limit=99999999999", makes TryParse fail and leaves 0.
                            var limitMatch = System.Text.RegularExpressions.Regex.Match(queryStr, @"limit=([0-9]+)");
                            if (limitMatch.Success)
                            {
                                int.TryParse(limitMatch.Groups[1].Value, out queryLimit);
                            }
                            var offsetMatch = System.Text.RegularExpressions.Regex.Match(queryStr, @"offset=([0-9]+)");
                            if (offsetMatch.Success)
                            {
                                int.TryParse(offsetMatch.Groups[1].Value, out queryOffset);
                            }

                            var searchMatch = System.Text.RegularExpressions.Regex.Match(queryStr, @"search=([^&]+)");
                            if (searchMatch.Success)
                            {
                                // The search text is unescaped, trimmed and lower-cased once here.
                                // The filter below lower-cases each field as well, which makes the
                                // match a case-insensitive substring test.
                                searchQuery = Uri.UnescapeDataString(searchMatch.Groups[1].Value).Trim().ToLowerInvariant();
                            }
                        }
                        catch { }

                        string decodedPath = DecodeSessionId(sessionId);

                        if (string.IsNullOrEmpty(decodedPath) || !File.Exists(decodedPath))
                        {
                            decodedPath = _selectedOstPath;
                        }

                        // Listing needs a file and a non-empty folderId. Without either, the 400
                        // reply after this block is sent.
                        if (!string.IsNullOrEmpty(decodedPath) && File.Exists(decodedPath) && !string.IsNullOrEmpty(folderId))
                        {
                            // The deferral keeps the request open while the whole folder is read
                            // on a worker thread, which keeps large folders from blocking the UI
                            // thread.
                            var deferral = e.GetDeferral();
                            _ = Task.Run(() =>
                            {
                                try
                                {
                                    string body;
                                    Console.WriteLine($"[Messages] Opening file: {decodedPath}");
                                    using (var fileStream = new FileStream(decodedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    using (var personalStorage = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(fileStream))
                                    {
                                        // FindFolderById searches from the root folder. A null
                                        // result gives an empty page labelled "Root" and not an
                                        // error.
                                        var folder = FindFolderById(personalStorage.RootFolder, folderId);
                                        if (folder != null)
                                        {
                                            Console.WriteLine($"[Messages] Found folder: {(string.IsNullOrEmpty(folder.DisplayName) ? "[Root]" : folder.DisplayName)}, contains {folder.Contents.Count} messages.");
                                            var messages = folder.Contents;
                                            // The summaries form a lazy projection over
                                            // folder.Contents. Each one includes the full body so
                                            // that search can test it. This sender line, unlike
                                            // the detail route's, has no sent-representing
                                            // fallback and no cleaning, and the recipient falls
                                            // back from DisplayTo to To to "No Recipient".
                                            var messageSummaries = 
                                                messages.Select(msg => new
                                                {
                                                    subject = string.IsNullOrEmpty(msg.Subject) ? "[No Subject]" : msg.Subject,
                                                    from = string.IsNullOrEmpty(msg.SenderName) ? (string.IsNullOrEmpty(msg.SenderEmailAddress) ? "Unknown Sender" : msg.SenderEmailAddress) : (string.IsNullOrEmpty(msg.SenderEmailAddress) ? msg.SenderName : $"{msg.SenderName} <{msg.SenderEmailAddress}>"),
                                                    to = string.IsNullOrEmpty(msg.DisplayTo) ? (string.IsNullOrEmpty(msg.To) ? "No Recipient" : msg.To) : msg.DisplayTo,
                                                    date = msg.DeliveryTime.ToString("yyyy-MM-dd HH:mm"),
                                                    messageClass = msg.MessageClass ?? "IPM.Note",
                                                    hasAttachments = msg.Attachments.Count > 0,
                                                    body = msg.Body ?? "",
                                                    entryId = msg.EntryIdString
                                                });

                                            // The search filters before paging, so offsets count
                                            // matching messages only.
                                            if (!string.IsNullOrEmpty(searchQuery))
                                            {
                                                messageSummaries = messageSummaries.Where(m =>
                                                    (m.subject != null && m.subject.ToLowerInvariant().Contains(searchQuery)) ||
                                                    (m.from != null && m.from.ToLowerInvariant().Contains(searchQuery)) ||
                                                    (m.to != null && m.to.ToLowerInvariant().Contains(searchQuery)) ||
                                                    (m.body != null && m.body.ToLowerInvariant().Contains(searchQuery))
                                                );
                                            }

                                            // Count() enumerates the projection and filter once,
                                            // and Skip/Take/ToList enumerates them again.
                                            // totalMessages is the number of matches before
                                            // paging. Example: 45 matches, offset 20, limit 10
                                            // gives items 21 to 30 and totalMessages 45.
                                            int totalMessages = messageSummaries.Count();
                                            var pagedMessages = messageSummaries.Skip(queryOffset).Take(queryLimit).ToList();

                                            body = System.Text.Json.JsonSerializer.Serialize(new
                                            {
                                                subFolder = folder.DisplayName,
                                                totalMessages = totalMessages,
                                                items = pagedMessages
                                            });
                                        }
                                        else
                                        {
                                            body = System.Text.Json.JsonSerializer.Serialize(new { subFolder = "Root", totalMessages = 0, items = new object[] { } });
                                        }
                                    }
                                    // The response is set through the dispatcher, because WebView2
                                    // objects must be used on the thread that created them; this
                                    // worker thread is not that thread.
                                    Dispatcher.Invoke(() =>
                                    {
                                        e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(body)), 200, "OK", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                                    });
                                }
                                catch (Exception ex)
                                {
                                    // Any failure while reading the folder becomes a 500 JSON
                                    // error, set on the UI thread for the same reason.
                                    Dispatcher.Invoke(() =>
                                    {
                                        string err = "{\"error\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(ex.Message) + "\"}";
                                        e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(err)), 500, "Internal Server Error", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                                    });
                                }
                                finally
                                {
                                    // The deferral is completed in finally, after the response or
                                    // the error has been set, so the page's request always
                                    // finishes even when the work throws.
                                    Dispatcher.Invoke(() => deferral.Complete());
                                }
                            });
                            return;
                        }

                        // Reached when the file is missing or folderId is empty, and answered with
                        // a 400.
                        string errorMsgMsgs = $"File not found. Decoded: '{decodedPath}', Selected: '{_selectedOstPath}'. Please re-select the file.";
                        string bodyErrMsg = "{\"error\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(errorMsgMsgs) + "\"}";
                        e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(bodyErrMsg)), 400, "Bad Request", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                        return;
                    }
                }
                if (uri.Contains("/messages/open-attachment"))
                {
                    var match = System.Text.RegularExpressions.Regex.Match(uri, @"/file-details/([^/]+)/messages/open-attachment");
                    if (match.Success)
                    {
                        string sessionId = match.Groups[1].Value;
                        // ParseQueryString percent-decodes each value, and also turns '+' into a
                        // space, so entryId and index need no further decoding.
                        var query = System.Web.HttpUtility.ParseQueryString(new Uri(uri).Query);
                        string targetEntryId = query["entryId"] ?? "";
                        string indexStr = query["index"] ?? "";

                        string decodedPath = DecodeSessionId(sessionId);
                        if (string.IsNullOrEmpty(decodedPath) || !File.Exists(decodedPath))
                        {
                            decodedPath = _selectedOstPath;
                        }

                        // An index that does not parse as an int, a missing entryId or a missing
                        // file leads straight to the 404 below.
                        if (!string.IsNullOrEmpty(decodedPath) && File.Exists(decodedPath) && !string.IsNullOrEmpty(targetEntryId) && int.TryParse(indexStr, out int index))
                        {
                            using (var fileStream = new FileStream(decodedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var personalStorage = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(fileStream))
                            {
                                var msg = personalStorage.ExtractMessage(targetEntryId);
                                // The index must lie within the attachment list; an out-of-range
                                // value also ends in the 404.
                                if (msg != null && index >= 0 && index < msg.Attachments.Count)
                                {
                                    var att = msg.Attachments[index];
                                    // Same name fallback as the detail route, except that the last
                                    // resort is plain "attachment".
                                    string fName = SanitizeFileName(
                                        !string.IsNullOrEmpty(att.LongFileName) ? att.LongFileName :
                                        (!string.IsNullOrEmpty(att.FileName) ? att.FileName :
                                        (!string.IsNullOrEmpty(att.DisplayName) ? att.DisplayName : "attachment")),
                                        att
                                    );

                                    // The file goes to the user's temp folder under its sanitized
                                    // name. WriteAllBytes replaces any earlier file with that
                                    // name, so opening two attachments with the same name reuses
                                    // one path.
                                    string tempPath = Path.Combine(Path.GetTempPath(), fName);
                                    File.WriteAllBytes(tempPath, GetAttachmentBytes(att));

                                    // With UseShellExecute the shell opens the file in the program
                                    // associated with its extension. The success reply is sent
                                    // only after the launch call returns.
                                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                    {
                                        FileName = tempPath,
                                        UseShellExecute = true
                                    });

                                    e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes("{\"success\":true}")), 200, "OK", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                                    return;
                                }
                            }
                        }
                        // Every failure in this route that does not throw gets the same 404: no
                        // file, a bad index or a missing message.
                        e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes("{\"error\":\"Attachment not found\"}")), 404, "Not Found", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                        return;
                    }
                }
                // Downloads the attachment's raw bytes. If nothing matches here, no response is
                // set and the later offline-package test does not match either.
                if (uri.Contains("/messages/attachment"))
                {
                    var match = System.Text.RegularExpressions.Regex.Match(uri, @"/file-details/([^/]+)/messages/attachment");
                    if (match.Success)
                    {
                        string sessionId = match.Groups[1].Value;
                        var query = System.Web.HttpUtility.ParseQueryString(new Uri(uri).Query);
                        string targetEntryId = query["entryId"] ?? "";
                        string indexStr = query["index"] ?? "";

                        string decodedPath = DecodeSessionId(sessionId);
                        if (string.IsNullOrEmpty(decodedPath) || !File.Exists(decodedPath))
                        {
                            decodedPath = _selectedOstPath;
                        }

                        if (!string.IsNullOrEmpty(decodedPath) && File.Exists(decodedPath) && !string.IsNullOrEmpty(targetEntryId) && int.TryParse(indexStr, out int index))
                        {
                            Console.WriteLine($"[API /attachments] Reading attachment from: {decodedPath}");
                            using (var fileStream = new FileStream(decodedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var personalStorage = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(fileStream))
                            {
                                var msg = personalStorage.ExtractMessage(targetEntryId);
                                if (msg != null && index >= 0 && index < msg.Attachments.Count)
                                {
                                    var att = msg.Attachments[index];
                                    string fName = SanitizeFileName(
                                        !string.IsNullOrEmpty(att.LongFileName) ? att.LongFileName :
                                        (!string.IsNullOrEmpty(att.FileName) ? att.FileName :
                                        (!string.IsNullOrEmpty(att.DisplayName) ? att.DisplayName : "attachment")),
                                        att
                                    );

                                    // The file name is percent-escaped inside Content-Disposition,
                                    // so "my file.pdf" is sent as "my%20file.pdf". If
                                    // GetAttachmentBytes returns null, the MemoryStream
                                    // constructor throws and the outer catch sends a 500.
                                    e.Response = env.CreateWebResourceResponse(new MemoryStream(GetAttachmentBytes(att)), 200, "OK", $"Content-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"{Uri.EscapeDataString(fName)}\"\r\nAccess-Control-Allow-Origin: *");
                                    return;
                                }
                            }
                        }
                    }
                }
                // Builds a zip in memory that holds the message in three formats plus its
                // attachments. The export route and the message-list route both let this URI
                // through.
                if (uri.Contains("/messages/export-offline-package"))
                {
                    var match = System.Text.RegularExpressions.Regex.Match(uri, @"/file-details/([^/]+)/messages/export-offline-package");
                    if (match.Success)
                    {
                        string sessionId = match.Groups[1].Value;
                        var query = System.Web.HttpUtility.ParseQueryString(new Uri(uri).Query);
                        string targetEntryId = query["entryId"] ?? "";

                        string decodedPath = DecodeSessionId(sessionId);
                        if (string.IsNullOrEmpty(decodedPath) || !File.Exists(decodedPath))
                        {
                            decodedPath = _selectedOstPath;
                        }

                        if (!string.IsNullOrEmpty(decodedPath) && File.Exists(decodedPath) && !string.IsNullOrEmpty(targetEntryId))
                        {
                            using (var fileStream = new FileStream(decodedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var personalStorage = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(fileStream))
                            {
                                var msg = personalStorage.ExtractMessage(targetEntryId);
                                if (msg != null)
                                {
                                    // Characters that are not valid in file names are replaced by
                                    // splitting on them and joining with "_". "Re: Q1/Q2" becomes
                                    // "Re_ Q1_Q2".
                                    string safeSubject = string.IsNullOrEmpty(msg.Subject) ? "NoSubject" : string.Join("_", msg.Subject.Split(Path.GetInvalidFileNameChars()));
                                    string zipFileName = $"{safeSubject}_OfflinePackage.zip";

                                    using (var memoryStream = new MemoryStream())
                                    {
                                        // leaveOpen is true so the MemoryStream survives when the
                                        // archive is disposed. The archive writes its central
                                        // directory on disposal, so ToArray must run after this
                                        // using block ends, as it does below.
                                        using (var archive = new System.IO.Compression.ZipArchive(memoryStream, System.IO.Compression.ZipArchiveMode.Create, true))
                                        {
                                            // Each save option writes one entry. The extension and
                                            // folder default to EML and switch only when opt
                                            // equals the MSG or HTML default option.
                                            var formats = new[] { Aspose.Email.SaveOptions.DefaultEml, Aspose.Email.SaveOptions.DefaultMsgUnicode, Aspose.Email.SaveOptions.DefaultHtml };
                                            foreach (var opt in formats)
                                            {
                                                string ext = ".eml";
                                                string formatFolder = "EML";
                                                if (opt == Aspose.Email.SaveOptions.DefaultMsgUnicode)
                                                {
                                                    ext = ".msg";
                                                    formatFolder = "MSG";
                                                }
                                                else if (opt == Aspose.Email.SaveOptions.DefaultHtml)
                                                {
                                                    ext = ".html";
                                                    formatFolder = "HTML";
                                                }

                                                string innerPath = $"{formatFolder}/{safeSubject}{ext}";
                                                var entry = archive.CreateEntry(innerPath);
                                                using (var entryStream = entry.Open())
                                                {
                                                    using (var tempMemory = new MemoryStream())
                                                    {
                                                        // The message is saved to a scratch stream first,
                                                        // and Position is reset to 0 before copying; without
                                                        // the reset, CopyTo would start at the end and write
                                                        // an empty entry.
                                                        msg.Save(tempMemory, opt);
                                                        tempMemory.Position = 0;
                                                        tempMemory.CopyTo(entryStream);
                                                    }
                                                }
                                            }

                                            // Attachment names fall back from LongFileName to
                                            // DisplayName to "attachment_{i}", with no FileName
                                            // step, unlike the other routes.
                                            if (msg.Attachments.Count > 0)
                                            {
                                                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                                for (int i = 0; i < msg.Attachments.Count; i++)
                                                {
                                                    var att = msg.Attachments[i];
                                                    string fileName = !string.IsNullOrEmpty(att.LongFileName) ? att.LongFileName : !string.IsNullOrEmpty(att.DisplayName) ? att.DisplayName : $"attachment_{i}";
                                                    string safeFileName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
                                                    string entryPath = $"Attachments/{safeFileName}";

                                                    // Duplicate names get a counter before the
                                                    // extension, compared case-insensitively. Two
                                                    // attachments named "report.pdf" become
                                                    // "Attachments/report.pdf" and
                                                    // "Attachments/report_1.pdf", a third becomes
                                                    // "report_2.pdf", and "Report.PDF" counts as a
                                                    // duplicate too.
                                                    if (usedNames.Contains(entryPath))
                                                    {
                                                        int counter = 1;
                                                        string nameOnly = Path.GetFileNameWithoutExtension(safeFileName);
                                                        string ext = Path.GetExtension(safeFileName);
                                                        while (usedNames.Contains($"Attachments/{nameOnly}_{counter}{ext}"))
                                                        {
                                                            counter++;
                                                        }
                                                        entryPath = $"Attachments/{nameOnly}_{counter}{ext}";
                                                    }
                                                    usedNames.Add(entryPath);

                                                    var entry = archive.CreateEntry(entryPath);
                                                    using (var entryStream = entry.Open())
                                                    {
                                                        // An attachment with no bytes still gets a
                                                        // zero-length entry, because the entry was created
                                                        // before the bytes were read.
                                                        byte[] bytes = GetAttachmentBytes(att);
                                                        if (bytes != null && bytes.Length > 0)
                                                        {
                                                            entryStream.Write(bytes, 0, bytes.Length);
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // The completed zip is copied out and sent as
                                        // application/zip, with its name percent-escaped in
                                        // Content-Disposition.
                                        byte[] zipBytes = memoryStream.ToArray();
                                        e.Response = env.CreateWebResourceResponse(new MemoryStream(zipBytes), 200, "OK", $"Content-Type: application/zip\r\nContent-Disposition: attachment; filename=\"{Uri.EscapeDataString(zipFileName)}\"\r\nAccess-Control-Allow-Origin: *");
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The log gets the full exception, while the page gets only its message, escaped
                // into a 500 JSON error body.
                Console.WriteLine($"[API Error] {ex}");
                string bodyErr = "{\"error\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(ex.Message) + "\"}";
                e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(bodyErr)), 500, "Internal Server Error", "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
            }
        }
    }
}
