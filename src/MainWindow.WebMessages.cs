/*
 * Connects the page hosted in WebView2 to the native WPF window. Downloads go through a native
 * save dialog. JSON messages from the page are routed by their "type" field to dialogs, license
 * checks, link launching, closing, file and folder pickers, and export runs. Replies go back to
 * the page as messages such as FILE_SELECTED or CONFIRM_CLOSE_EXPORT_RESULT. A file picked through
 * SELECT_FILE is kept in _selectedOstPath, and a later CONVERSION_REQUEST uses it as the default
 * input unless the request gives a usable localPath or offline session id. The static helpers at
 * the end turn subjects, senders and dates into names the file system accepts.
 */
using Aspose.Email.Mapi;
using Aspose.Words;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PstConverter.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Marks the download as handled and takes a deferral, so the download waits while a save
        /// dialog runs on the UI thread. It then either points ResultFilePath at the chosen file or
        /// cancels. A name containing "noop" in any letter case is cancelled at once, so
        /// "Export_NOOP.zip" never reaches the dialog.
        /// </summary>
        private void OnDownloadStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2DownloadStartingEventArgs e)
        {
            // ResultFilePath may be null, so an empty name is used instead; it contains no "noop"
            // and goes on to the dialog.
            var fileName = Path.GetFileName(e.ResultFilePath ?? "");
            if (fileName.ToLower().Contains("noop"))
            {
                e.Handled = true;
                e.Cancel = true;
                return;
            }

            e.Handled = true;
            // WebView2 holds the download until the deferral is completed. The finally block
            // completes it on every path, including cancel, early return and exceptions, so the
            // download is never left waiting.
            var deferral = e.GetDeferral();

            // Invoke runs the dialog synchronously on the UI thread, which the save dialog and
            // message boxes require.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    var defaultFileName = Path.GetFileName(e.ResultFilePath);
                    var saveDialog = new SaveFileDialog
                    {
                        FileName = defaultFileName,
                        Title = "Select Destination to Save File"
                    };

                    // Set initial directory to Downloads if it exists
                    var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    var downloadsPath = Path.Combine(userProfile, "Downloads");
                    if (Directory.Exists(downloadsPath))
                    {
                        saveDialog.InitialDirectory = downloadsPath;
                    }

                    // The lowercased extension of the suggested name picks the filter. For
                    // example, "Inbox.MSG" becomes ".msg" and shows the Outlook message filter
                    // first. Any other extension gets only All Files.
                    var ext = Path.GetExtension(defaultFileName).ToLower();
                    if (ext == ".pst")
                    {
                        saveDialog.Filter = "Outlook PST Data File (*.pst)|*.pst|All Files (*.*)|*.*";
                    }
                    else if (ext == ".zip")
                    {
                        saveDialog.Filter = "ZIP Archive (*.zip)|*.zip|All Files (*.*)|*.*";
                    }
                    else if (ext == ".eml")
                    {
                        saveDialog.Filter = "Email Message (*.eml)|*.eml|All Files (*.*)|*.*";
                    }
                    else if (ext == ".msg")
                    {
                        saveDialog.Filter = "Outlook Message (*.msg)|*.msg|All Files (*.*)|*.*";
                    }
                    else if (ext == ".html" || ext == ".htm")
                    {
                        saveDialog.Filter = "HTML Document (*.html;*.htm)|*.html;*.htm|All Files (*.*)|*.*";
                    }
                    else if (ext == ".mhtml" || ext == ".mht")
                    {
                        saveDialog.Filter = "MHTML Web Archive (*.mhtml;*.mht)|*.mhtml;*.mht|All Files (*.*)|*.*";
                    }
                    else
                    {
                        saveDialog.Filter = "All Files (*.*)|*.*";
                    }

                    // The dialog's own overwrite prompt is turned off because an existing file is
                    // confirmed with the message box below.
                    saveDialog.OverwritePrompt = false;

                    bool? result = saveDialog.ShowDialog();
                    if (result == true)
                    {
                        if (System.IO.File.Exists(saveDialog.FileName))
                        {
                            // Answering No cancels the whole download instead of reopening the
                            // dialog.
                            if (MessageBox.Show("that the file already exist do you to replace it", "Confirm Replace", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                            {
                                e.Cancel = true;
                                return;
                            }
                        }
                        // Setting ResultFilePath before the deferral completes makes WebView2
                        // write the download to the chosen path.
                        e.ResultFilePath = saveDialog.FileName;
                    }
                    else
                    {
                        // Closing or cancelling the save dialog cancels the download.
                        e.Cancel = true;
                    }
                }
                finally
                {
                    deferral.Complete();
                }
            });
        }

        /// <summary>
        /// Reads the message as a string, or as its JSON text if that fails, then parses it and
        /// branches on the root "type" property. Messages without a type, or with an unknown type,
        /// are ignored. Malformed JSON and any exception thrown synchronously in a branch end in
        /// the outer catch.
        /// </summary>
        private void OnWebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string message = "";
                try
                {
                    // TryGetWebMessageAsString throws when the page posted a non-string value such
                    // as an object. The catch then reads the JSON text, which parses the same way
                    // below.
                    message = e.TryGetWebMessageAsString();
                }
                catch
                {
                    message = e.WebMessageAsJson;
                }

                // Empty payloads are dropped here because JsonDocument.Parse would throw on them.
                if (string.IsNullOrEmpty(message))
                {
                    return;
                }

                using var doc = JsonDocument.Parse(message);
                var root = doc.RootElement;
                if (root.TryGetProperty("type", out var typeProp))
                {
                    // A "type" that is a number or object makes GetString throw into the outer
                    // catch. A JSON null becomes an empty string and matches no branch.
                    var type = typeProp.GetString() ?? "";
                    if (type == "SHOW_ACTIVATE_UI")
                    {
                        // Shows the activation dialog modally. Only when it returns true is the
                        // license re-queried, the cache replaced and the new tier sent to the
                        // page.
                        Dispatcher.Invoke(() =>
                        {
                            var activateWindow = new LicenseActivationWindow
                            {
                                Owner = this
                            };
                            bool? result = activateWindow.ShowDialog();
                            if (result == true)
                            {
                                // The cached status and the completion flag are reset before the
                                // synchronous re-query and set again once it returns.
                                _cachedLicenseVersion = null;
                                _licenseCheckComplete = false;
                                var lc = new LicenseApi.LicenseController(67, "Solrevo OST Viewer");
                                _cachedLicenseVersion = lc.GetLicenceStatus(36000);
                                _licenseCheckComplete = true;

                                // Push updated license status to web UI
                                CheckLicenseStatus(out bool cbIsDemo, out bool cbIsExpired);
                                // Expired wins over demo, so an expired demo reports "expired". A
                                // license that is neither demo nor expired reports "professional".
                                // The JSON carries the tier under both "tier" and "Tier", and
                                // plain interpolation is enough because the value is always one of
                                // three fixed words.
                                string cbTierString = cbIsExpired ? "expired" : (cbIsDemo ? "demo" : "professional");
                                string statusJson = $"{{\"type\":\"LICENSE_UPDATED\",\"tier\":\"{cbTierString}\",\"Tier\":\"{cbTierString}\"}}";
                                webView.CoreWebView2.PostWebMessageAsString(statusJson);
                                // Besides the posted message, a 'license-refresh' event is
                                // dispatched on the page's window object.
                                webView.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('license-refresh'));");
                            }
                        });
                    }
                    else if (type == "SHOW_ABOUT_UI")
                    {
                        Dispatcher.Invoke(() =>
                        {
                            var aboutWin = new AboutWindow
                            {
                                Owner = this
                            };
                            aboutWin.ShowDialog();
                        });
                    }
                    else if (type == "CONFIRM_CLOSE_EXPORT")
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // An export counts as running when a cancellation source exists and
                            // has not been cancelled yet. That choice sets both the wording and
                            // the icon of the prompt.
                            bool isExporting = (_activeExportCts != null && !_activeExportCts.IsCancellationRequested);
                            string msg = isExporting ? "Do you want to stop the conversion?" : "Are you sure you want to close the export window?";
                            var img = isExporting ? MessageBoxImage.Warning : MessageBoxImage.Question;

                            var res = MessageBox.Show(this, msg, "Solrevo OST Viewer", MessageBoxButton.YesNo, img);
                            bool confirmed = (res == MessageBoxResult.Yes);
                            // Confirming during an export cancels its token and closes the
                            // progress window if it is still loaded. Confirming with no export
                            // running only reports back. Either way the page gets
                            // CONFIRM_CLOSE_EXPORT_RESULT with confirmed set to true or false.
                            if (confirmed && isExporting)
                            {
                                _activeExportCts?.Cancel();
                                if (_activeProgressWin != null && _activeProgressWin.IsLoaded)
                                {
                                    _activeProgressWin.Close();
                                }
                            }
                            string responseStr = JsonSerializer.Serialize(new { type = "CONFIRM_CLOSE_EXPORT_RESULT", confirmed = confirmed });
                            webView.CoreWebView2.PostWebMessageAsString(responseStr);
                        });
                    }
                    else if (type == "LICENSE_CHECK")
                    {
                        // Queries the license fresh instead of using the cache. Demo and expired
                        // statuses each show their own notice. The module status is checked only
                        // when neither applies, and a valid license whose module is not expired
                        // shows nothing.
                        var licenseController = new LicenseApi.LicenseController(67, "Solrevo OST Viewer");
                        var licenseStatus = licenseController.GetLicenceStatus(36000);

                        if (licenseStatus == LicenseApi.ToolVersion.Demo)
                        {
                            MessageBox.Show("Your are using Trial mode of the software. It will export only 10 items per folder. Please Purchase license to remove this limitation.", "Solrevo OST Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (licenseStatus == LicenseApi.ToolVersion.Expired)
                        {
                            MessageBox.Show("Your are using Trial Expired. Please Purchase license to remove this limitation.", "Solrevo OST Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (licenseController.GetModuleStatus(71, "Solrevo OST Viewer") == LicenseApi.ModuleStatus.Expired)
                        {
                            MessageBox.Show("Your are using License Expired. Please renew license to remove this limitation.", "Solrevo OST Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    else if (type == "OPEN_URL")
                    {
                        // Only absolute http, https and mailto URLs are opened, through the shell
                        // so the default handler launches them. A missing or empty url, a relative
                        // url or any other scheme is ignored without a message.
                        if (root.TryGetProperty("url", out var urlProp))
                        {
                            var url = urlProp.GetString() ?? "";
                            if (!string.IsNullOrEmpty(url) && IsWebLink(url, out var linkUri))
                            {
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = linkUri.AbsoluteUri,
                                    UseShellExecute = true
                                });
                            }
                        }
                    }
                    else if (type == "EXIT_APP")
                    {
                        // Closes this window on the UI thread through the normal WPF close path,
                        // so its Closing handlers still run.
                        Dispatcher.Invoke(() =>
                        {
                            this.Close();
                        });
                    }
                    else if (type == "SELECT_FILE")
                    {
                        // BeginInvoke queues the picker instead of blocking, so this handler
                        // returns before the dialog opens. The page gets FILE_SELECTED or
                        // FILE_SELECTION_CANCELLED, unless the dialog throws, in which case only
                        // an error box appears.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                var dlg = new OpenFileDialog
                                {
                                    Filter = "Outlook OST File (*.ost)|*.ost",
                                    Title = "Select OST File for Browsing",
                                    CheckFileExists = true,
                                    Multiselect = false
                                };

                                if (dlg.ShowDialog(this) == true)
                                {
                                    // The stored path becomes the default input of the next
                                    // CONVERSION_REQUEST.
                                    _selectedOstPath = dlg.FileName;
                                    string fileSelectedMsg = JsonSerializer.Serialize(new
                                    {
                                        type = "FILE_SELECTED",
                                        fileName = System.IO.Path.GetFileName(dlg.FileName),
                                        path = dlg.FileName
                                    });
                                    webView.CoreWebView2.PostWebMessageAsJson(fileSelectedMsg);
                                }
                                else
                                {
                                    string cancelledMsg = JsonSerializer.Serialize(new { type = "FILE_SELECTION_CANCELLED" });
                                    webView.CoreWebView2.PostWebMessageAsJson(cancelledMsg);
                                }
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(this, "File Selection Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }));
                    }
                    else if (type == "SELECT_FOLDER")
                    {
                        // The optional fileName names what the export will produce in the chosen
                        // folder. It is used only to ask before replacing an existing file or
                        // directory of that name.
                        string? providedFileName = null;
                        if (root.TryGetProperty("fileName", out var fileNameProp))
                        {
                            providedFileName = fileNameProp.GetString();
                        }

                        Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                var dlg = new OpenFolderDialog
                                {
                                    Title = "Select Destination Folder"
                                };

                                if (dlg.ShowDialog() == true)
                                {
                                    if (!string.IsNullOrEmpty(providedFileName))
                                    {
                                        var targetPath = System.IO.Path.Combine(dlg.FolderName, providedFileName);
                                        if (System.IO.File.Exists(targetPath) || System.IO.Directory.Exists(targetPath))
                                        {
                                            // Answering No returns without posting anything, so
                                            // the page gets no FOLDER_SELECTED. A cancelled folder
                                            // dialog also posts nothing.
                                            if (MessageBox.Show("that the file already exist do you to replace it", "Confirm Replace", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                                            {
                                                return;
                                            }
                                        }
                                    }
                                    string folderSelectedMsg = JsonSerializer.Serialize(new
                                    {
                                        type = "FOLDER_SELECTED",
                                        path = dlg.FolderName
                                    });
                                    webView.CoreWebView2.PostWebMessageAsJson(folderSelectedMsg);
                                }
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Folder Selection Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        });
                    }
                    else if (type == "CONVERSION_REQUEST")
                    {
                        // Defaults are the last picked file, format PST, no split (0) and no
                        // filters. Each option below overrides its default only when it is present
                        // and of a usable JSON type.
                        string? inputPath = _selectedOstPath;
                        string format = "PST";
                        string sessionId = "";
                        if (root.TryGetProperty("sessionId", out var sessionIdProp))
                        {
                            sessionId = sessionIdProp.GetString() ?? "";
                        }

                        long splitSize = 0;
                        string? mailNaming = null;
                        string? calNaming = null;
                        string? itemTypes = null;
                        string? folderId = null;
                        bool skipDeleted = false;
                        bool excludeEmpty = false;
                        DateTime? startDate = null;
                        DateTime? endDate = null;
                        HashSet<string>? targetEntryIds = null;

                        if (root.TryGetProperty("options", out var opts))
                        {
                            if (opts.TryGetProperty("folderId", out var fidProp))
                            {
                                folderId = fidProp.GetString();
                            }

                            if (opts.TryGetProperty("format", out var formatProp))
                            {
                                format = formatProp.GetString() ?? "PST";
                            }

                            // splitSizeMb accepts a number or a numeric string, so "500" gives
                            // 500. A string such as "abc" leaves splitSize at 0 because TryParse
                            // fails. A fractional number such as 1.5 makes GetInt64 throw into the
                            // outer catch.
                            if (opts.TryGetProperty("splitSizeMb", out var splitProp))
                            {
                                if (splitProp.ValueKind == JsonValueKind.Number)
                                {
                                    splitSize = splitProp.GetInt64();
                                }
                                else if (splitProp.ValueKind == JsonValueKind.String)
                                {
                                    long.TryParse(splitProp.GetString(), out splitSize);
                                }
                            }

                            if (opts.TryGetProperty("localPath", out var localPathProp))
                            {
                                var lp = localPathProp.GetString() ?? "";
                                // localPath replaces the picked file only if it names an existing
                                // file; otherwise the earlier path stays.
                                if (!string.IsNullOrEmpty(lp) && System.IO.File.Exists(lp))
                                {
                                    inputPath = lp;
                                }
                            }

                            if (opts.TryGetProperty("mailNaming", out var mailProp))
                            {
                                mailNaming = mailProp.GetString();
                            }

                            if (opts.TryGetProperty("calendarNaming", out var calProp))
                            {
                                calNaming = calProp.GetString();
                            }

                            if (opts.TryGetProperty("itemTypes", out var itemTypesProp))
                            {
                                itemTypes = itemTypesProp.GetString();
                            }

                            if (opts.TryGetProperty("skipDeleted", out var skipDelProp))
                            {
                                // True only for JSON true or a string that parses as true, such as
                                // "True". False, numbers, other strings or a missing option leave
                                // it false. The excludeEmptyFolders option below follows the same
                                // rule.
                                skipDeleted = (skipDelProp.ValueKind == System.Text.Json.JsonValueKind.True) || (skipDelProp.ValueKind == System.Text.Json.JsonValueKind.String && bool.TryParse(skipDelProp.GetString(), out bool val) && val);
                            }

                            if (opts.TryGetProperty("excludeEmptyFolders", out var excludeProp))
                            {
                                excludeEmpty = (excludeProp.ValueKind == System.Text.Json.JsonValueKind.True) || (excludeProp.ValueKind == System.Text.Json.JsonValueKind.String && bool.TryParse(excludeProp.GetString(), out bool val) && val);
                            }

                            // Dates must be JSON strings. DateTime.TryParse reads them in the
                            // current culture, and a value it cannot parse leaves that bound null
                            // instead of failing.
                            if (opts.TryGetProperty("startDate", out var startProp) && startProp.ValueKind == System.Text.Json.JsonValueKind.String)
                            {
                                if (DateTime.TryParse(startProp.GetString(), out DateTime sd))
                                {
                                    startDate = sd;
                                }
                            }

                            if (opts.TryGetProperty("endDate", out var endProp) && endProp.ValueKind == System.Text.Json.JsonValueKind.String)
                            {
                                if (DateTime.TryParse(endProp.GetString(), out DateTime ed))
                                {
                                    endDate = ed;
                                }
                            }

                            // entryIds may be a JSON array or a comma-separated string. Both build
                            // a case-insensitive set with empty entries dropped, so "A1,,b2" gives
                            // {A1, b2}. Spaces after commas are kept, so " b2" would stay as
                            // written. An empty array gives an empty set rather than null.
                            if (opts.TryGetProperty("entryIds", out var entryIdsProp))
                            {
                                if (entryIdsProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    targetEntryIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                    foreach (var item in entryIdsProp.EnumerateArray())
                                    {
                                        var id = item.GetString();
                                        if (!string.IsNullOrEmpty(id)) targetEntryIds.Add(id);
                                    }
                                }
                                else if (entryIdsProp.ValueKind == System.Text.Json.JsonValueKind.String)
                                {
                                    var idsStr = entryIdsProp.GetString();
                                    if (!string.IsNullOrEmpty(idsStr))
                                    {
                                        targetEntryIds = new HashSet<string>(idsStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                                    }
                                }
                            }
                        }

                        // Decode session Id for backward compatibility if path is temp file
                        if (string.IsNullOrEmpty(inputPath) || !System.IO.File.Exists(inputPath))
                        {
                            // Runs only when neither the picked file nor localPath names an
                            // existing file. A decode error is swallowed, and a decoded path that
                            // does not exist leaves inputPath unchanged. In both cases inputPath
                            // may still be null or missing when the export starts.
                            if (sessionId.StartsWith("offline_"))
                            {
                                try
                                {
                                    // The text after "offline_" is decoded as UTF-8 path bytes.
                                    // Padding brings the length to a multiple of four, so a
                                    // 6-character body gets two '='. A body whose length leaves
                                    // remainder 1 still fails to decode and falls into the empty
                                    // catch.
                                    string base64 = sessionId.Substring("offline_".Length);
                                    // Restore URL-safe base64 to standard base64
                                    base64 = base64.Replace('_', '/').Replace('-', '+');
                                    // Add padding if needed
                                    while (base64.Length % 4 != 0) base64 += "=";
                                    byte[] pathBytes = Convert.FromBase64String(base64);
                                    string decodedPath = System.Text.Encoding.UTF8.GetString(pathBytes);
                                    if (System.IO.File.Exists(decodedPath))
                                    {
                                        inputPath = decodedPath;
                                    }
                                }
                                catch { }
                            }
                        }

                        // Invoke with an async lambda returns when RunExportAsync first awaits,
                        // and the returned task is discarded. This handler does not wait for the
                        // export, and errors raised after that point stay in the task instead of
                        // reaching the catch below.
                        _ = Dispatcher.Invoke(async () =>
                        {
                            await RunExportAsync(inputPath, format, skipDeleted, excludeEmpty, splitSize, folderId, startDate, endDate, itemTypes, mailNaming, calNaming, targetEntryIds);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message and its stack trace for a parse failure or any error
                // in a synchronous branch.
                MessageBox.Show("Web Message Error: " + ex.Message + "\nStack: " + ex.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Accepts only absolute URIs with the http, https or mailto scheme and returns the parsed
        /// Uri. Relative strings and schemes such as file fail. On failure uri is set to null, so
        /// callers must check the return value first.
        /// </summary>
        private static bool IsWebLink(string url, out Uri uri)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
                (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeMailto))
            {
                uri = parsed;
                return true;
            }
            uri = null!;
            return false;
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_', trims spaces and dots
        /// from both ends, and caps the length at 120. Null or empty input, or input that trims to
        /// nothing, becomes "NoName". For example, " .. " gives "NoName" and "Re: a/b" gives "Re_
        /// a_b" on Windows.
        /// </summary>
        private static string SanitizeFileName(string? fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "NoName";

            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char c in invalidChars)
            {
                fileName = fileName.Replace(c, '_');
            }

            fileName = fileName.Trim(' ', '.');
            if (string.IsNullOrEmpty(fileName)) fileName = "NoName";

            if (fileName.Length > 120)
            {
                // Trimming again after the cut stops it from leaving a trailing space or dot, so
                // the result can be shorter than 120 characters.
                fileName = fileName.Substring(0, 120).TrimEnd(' ', '.');
            }

            return fileName;
        }

        /// <summary>
        /// Follows the same steps as SanitizeFileName, with an 80-character limit and "Folder" as
        /// the fallback; whitespace-only input also falls back. Invalid path characters and an
        /// explicit list of reserved characters are replaced too. The list covers them even where
        /// the platform's invalid-character sets are narrower, so "Inbox/Archive:2" gives
        /// "Inbox_Archive_2".
        /// </summary>
        private static string SanitizeFolderName(string? folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName)) return "Folder";
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char c in invalidChars)
            {
                folderName = folderName.Replace(c, '_');
            }
            char[] invalidPathChars = Path.GetInvalidPathChars();
            foreach (char c in invalidPathChars)
            {
                folderName = folderName.Replace(c, '_');
            }
            // Replace additional bad characters
            folderName = folderName.Replace(':', '_')
                                   .Replace('*', '_')
                                   .Replace('?', '_')
                                   .Replace('"', '_')
                                   .Replace('<', '_')
                                   .Replace('>', '_')
                                   .Replace('|', '_')
                                   .Replace('/', '_')
                                   .Replace('\\', '_');
            folderName = folderName.Trim(' ', '.');
            if (string.IsNullOrWhiteSpace(folderName)) return "Folder";
            if (folderName.Length > 80) folderName = folderName.Substring(0, 80).TrimEnd(' ', '.');
            return folderName;
        }

        private static string GenerateFileName(MapiMessage msg, string namingConvention, bool isCalendar)
        {
            var defaultSubject = string.IsNullOrEmpty(msg.Subject) ? "NoSubject" : msg.Subject;
            if (string.IsNullOrEmpty(namingConvention) || namingConvention == "Subject")
            {
                return SanitizeFileName(defaultSubject);
            }

            var parts = namingConvention.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            var nameList = new List<string>();

            foreach (var part in parts)
            {
                if (part == "Subject")
                {
                    nameList.Add(defaultSubject);
                }
                else if (part == "From")
                {
                    // The sender falls back from address to name to "UnknownSender" only on null,
                    // so an empty address gives an empty part.
                    nameList.Add(msg.SenderEmailAddress ?? msg.SenderName ?? "UnknownSender");
                }
                else if (part == "To")
                {
                    nameList.Add(msg.DisplayTo ?? "UnknownTo");
                }
                else if (part.StartsWith("Date(") || part.StartsWith("StartDate(") || part.StartsWith("EndDate("))
                {
                    // A date token carries its format in parentheses and uses DD-MM-YYYY when none
                    // or "()" is given. DD and YYYY are mapped to .NET's dd and yyyy while MM
                    // stays as it is. So "Date(YYYY-MM-DD)" formats as yyyy-MM-dd, and the default
                    // becomes dd-MM-yyyy.
                    string format = "DD-MM-YYYY";
                    var openIdx = part.IndexOf('(');
                    var closeIdx = part.IndexOf(')');
                    if (openIdx != -1 && closeIdx != -1 && closeIdx > openIdx + 1)
                    {
                        format = part.Substring(openIdx + 1, closeIdx - openIdx - 1);
                    }

                    format = format.Replace("DD", "dd")
                                   .Replace("YYYY", "yyyy");

                    // For calendar items, StartDate and EndDate read PR_START_DATE and
                    // PR_END_DATE, giving "NoStartDate" or "NoEndDate" when the property is
                    // absent. Date on calendar items, and every date token on other items, uses
                    // ClientSubmitTime.
                    if (isCalendar)
                    {
                        if (part.StartsWith("StartDate("))
                        {
                            var startDate = msg.Properties.ContainsKey(Aspose.Email.Mapi.MapiPropertyTag.PR_START_DATE)
                                ? msg.Properties[Aspose.Email.Mapi.MapiPropertyTag.PR_START_DATE].GetDateTime()
                                : (DateTime?)null;
                            nameList.Add(startDate?.ToString(format) ?? "NoStartDate");
                        }
                        else if (part.StartsWith("EndDate("))
                        {
                            var endDate = msg.Properties.ContainsKey(Aspose.Email.Mapi.MapiPropertyTag.PR_END_DATE)
                                ? msg.Properties[Aspose.Email.Mapi.MapiPropertyTag.PR_END_DATE].GetDateTime()
                                : (DateTime?)null;
                            nameList.Add(endDate?.ToString(format) ?? "NoEndDate");
                        }
                        else
                        {
                            nameList.Add(msg.ClientSubmitTime.ToString(format));
                        }
                    }
                    else
                    {
                        nameList.Add(msg.ClientSubmitTime.ToString(format));
                    }
                }
            }

            // A pattern such as "Size+Flags" matches no token and leaves the list empty, so the
            // subject is used.
            if (nameList.Count == 0) nameList.Add(defaultSubject);

            var finalName = string.Join("_", nameList);
            return SanitizeFileName(finalName);
        }
    }
}
