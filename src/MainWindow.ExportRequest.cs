/*
 * Answers two kinds of web-page request from the WebView2 control and runs exports of an Outlook
 * storage file. A folder request opens the file read-only and returns its top-level folders as a
 * JSON array, or an error object with status 500, after which the request's deferral is completed.
 * An export request leaves its options in the _final fields, and StartConversion passes copies of
 * them to LaunchNativeExportProgressModal through the dispatcher queue. That method picks an
 * output path, shows a modal progress window and runs the export on a worker thread.
 * _activeExportCts and _activeProgressWin expose the running export to the rest of the class and
 * are cleared when it ends.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace PstConverter.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the file the user picks and also stores it in _selectedOstPath; on cancel it
        /// returns decodedPath unchanged and leaves _selectedOstPath as it was.
        /// </summary>
        private string BrowseForOstFile(string decodedPath)
        {
            // Open file dialog
            var dialog = new OpenFileDialog { Filter = "Outlook OST File (*.ost)|*.ost", Title = "Please Locate your OST File on Disk to Preview It" };
            // ShowDialog returns bool?, so comparing with true treats both false and null as a
            // cancel.
            if (dialog.ShowDialog() == true)
            {
                decodedPath = dialog.FileName;
                _selectedOstPath = dialog.FileName;
            }
            return decodedPath;
        }

        /// <summary>
        /// Sends errorJson with the given status. Unlike LoadFoldersAction it does not go through
        /// Dispatcher, so it must be called on the UI thread.
        /// </summary>
        private void SendErrorResponse(CoreWebView2WebResourceRequestedEventArgs e, CoreWebView2Environment env, CoreWebView2Deferral deferral, string errorJson, int statusCode, string reasonPhrase)
        {
            try
            {
                // The headers argument is one CRLF-separated string, and the wildcard CORS header
                // lets the page read the body.
                e.Response = env.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes(errorJson)),
                    statusCode,
                    reasonPhrase,
                    "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
            }
            finally
            {
                // Completing in finally releases the held request even if building the response
                // throws; otherwise the page's request would stay pending.
                deferral.Complete();
            }
        }

        /// <summary>
        /// Builds the folder list for the page: top-level folders of the best root sorted by
        /// DisplayName, then SharedData, then the Yammer folder when no listed name already
        /// contains "Yammer". Because the reply is marshalled through Dispatcher.Invoke, this can
        /// run on a worker thread.
        /// </summary>
        private void LoadFoldersAction(string decodedPath, CoreWebView2WebResourceRequestedEventArgs e, CoreWebView2Environment env, CoreWebView2Deferral deferral)
        {
            // Exactly one of the try block or a catch sets these before the response is built.
            string jsonResponse = "";
            bool isError = false;

            try
            {
                Console.WriteLine($"[API /folders] Reading file directly from: {decodedPath}");
                // FileShare.ReadWrite lets the open succeed while another process has the file
                // open for writing.
                using (var fileStream = new FileStream(decodedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var pst = PersonalStorage.FromStream(fileStream))
                {
                    // Falls back to the storage's own RootFolder when GetBestRootFolder returns
                    // null.
                    var root = GetBestRootFolder(pst) ?? pst.RootFolder;
                    var sharedDataFolder = GetSharedDataFolder(pst);
                    
                    var foldersList = new List<object>();
                    
                    // Map regular folders first
                    foreach (var f in root.EnumerateFolders().OrderBy(f => f.DisplayName))
                    {
                        foldersList.Add(MapFolder(f));
                    }
                    
                    // Append SharedData folder at the end
                    if (sharedDataFolder != null)
                    {
                        foldersList.Add(MapFolder(sharedDataFolder));
                    }
                    
                    // Append the Yammer folder unless it is already listed
                    var yammerFolder = GetYammerRootFolder(pst);
                    if (yammerFolder != null)
                    {
                        // Each entry is read through dynamic, so the check depends on whatever
                        // MapFolder returns having a name member. The match is case-insensitive,
                        // so a listed "yammer feed" counts.
                        bool alreadyListed = foldersList.Any(f => 
                            (f as dynamic)?.name?.ToString().IndexOf("Yammer", StringComparison.OrdinalIgnoreCase) >= 0);
                        if (!alreadyListed)
                        {
                            foldersList.Add(MapFolder(yammerFolder));
                        }
                    }

                    // A List<object> is serialized using each element's runtime type, so the
                    // members of the objects MapFolder returns become the JSON fields.
                    jsonResponse = JsonSerializer.Serialize(foldersList);
                }
            }
            catch (Exception ex) when (ex.GetType().Name.Contains("PersonalStorageException") || ex.Message.IndexOf("corrupt", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Corrupted OST
                jsonResponse = "{\"error\":\"Corrupted file detected. Initiating recovery process...\"}";
                // The when filter above sends errors whose type name contains
                // PersonalStorageException, or whose message contains "corrupt" or "invalid" in
                // any case, to this fixed message; every other error falls through to the next
                // catch.
                isError = true;
            }
            catch (Exception ex)
            {
                // JavaScriptStringEncode escapes quotes, backslashes and control characters, so a
                // message such as Path "x" not found becomes Path \"x\" not found and the body
                // stays valid JSON.
                jsonResponse = $"{{\"error\":\"{System.Web.HttpUtility.JavaScriptStringEncode(ex.Message)}\"}}";
                isError = true;
            }

            // WebView2 API calls MUST be on the UI thread
            Dispatcher.Invoke(() => {
                try
                {
                    // The status follows isError: 500 "Error" for either catch, 200 "OK"
                    // otherwise.
                    e.Response = env.CreateWebResourceResponse(
                        new MemoryStream(Encoding.UTF8.GetBytes(jsonResponse)),
                        isError ? 500 : 200,
                        isError ? "Error" : "OK",
                        "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
                }
                finally
                {
                    deferral.Complete();
                }
            });
        }

        // The options of the last export/convert-to-pst request, set by OnWebResourceRequested for
        // StartConversion.
        private string _finalInputPath;
        private string _finalFormat;
        /// <summary>
        /// A value above zero makes the completion message report the directory that holds the
        /// output path rather than the path itself.
        /// </summary>
        private long _finalSplitSizeMb;
        private bool _finalSkipDeleted;
        private bool _finalExcludeEmpty;
        private string _finalMailNaming;
        private string _finalCalendarNaming;
        private string _finalItemTypes;
        private string _finalFolderId;
        private DateTime? _finalStartDate;
        private DateTime? _finalEndDate;
        private HashSet<string> _finalTargetEntryIds;
        /// <summary>
        /// When this names an existing directory, the export writes there without showing any
        /// dialog.
        /// </summary>
        private string _finalLocalPath;

        /// <summary>
        /// Starts the export that the last request described. It is queued rather than run, so the
        /// request gets its answer before the dialogs and the progress window open; the values are
        /// handed over now, so a later request cannot change the export that this one queued.
        /// </summary>
        private void StartConversion()
        {
            // The delegate type lists the thirteen parameters in the order
            // LaunchNativeExportProgressModal declares them. The arguments are matched against it
            // only when the dispatcher runs the call, so the order here must stay in step with
            // that signature.
            Dispatcher.BeginInvoke(new Action<string, string, string, bool, bool, long, string, DateTime?, DateTime?, string, HashSet<string>, string, string>(LaunchNativeExportProgressModal), _finalLocalPath, _finalFormat, _finalInputPath, _finalSkipDeleted, _finalExcludeEmpty, _finalSplitSizeMb, _finalFolderId, _finalStartDate, _finalEndDate, _finalItemTypes, _finalTargetEntryIds, _finalMailNaming, _finalCalendarNaming);
        }

        /// <summary>
        /// Chooses the output location, then shows a modal progress window while a worker thread
        /// does the export. The window's Closing handler turns a user close into cancellation, and
        /// the worker closes the window itself on success, failure or a failed license check.
        /// </summary>
        private async void LaunchNativeExportProgressModal(string localPath, string finalFormat, string finalInputPath, bool finalSkipDeleted, bool finalExcludeEmpty, long finalSplitSizeMb, string finalFolderId, DateTime? finalStartDate, DateTime? finalEndDate, string finalItemTypes, HashSet<string> finalTargetEntryIds, string finalMailNaming, string finalCalendarNaming)
        {
            try
            {
                // While selected stays false or outputPath stays empty, the method ends without
                // exporting and without any message.
                string outputPath = "";
                bool selected = false;

                // 1. Determine output path automatically from localPath if set
                if (!string.IsNullOrEmpty(localPath) && Directory.Exists(localPath))
                {
                    // The upper-case comparison makes "pst" in any case take the PST route. A null
                    // format throws here and ends in the outer catch's toast.
                    if (finalFormat.ToUpper() == "PST")
                    {
                        // Example: input C:\data\mail.ost with localPath D:\out gives
                        // D:\out\mail.pst.
                        outputPath = Path.Combine(localPath, Path.GetFileNameWithoutExtension(finalInputPath) + ".pst");
                    }
                    else
                    {
                        // Example: format "Eml" gives the folder D:\out\mail_export_eml. If that
                        // folder exists, it is reused with its contents and without a prompt.
                        outputPath = Path.Combine(localPath, Path.GetFileNameWithoutExtension(finalInputPath) + "_export_" + finalFormat.ToLower());
                        Directory.CreateDirectory(outputPath);
                    }
                    selected = true;
                }

                // 2. Otherwise show save/open file dialogs as normal
                if (!selected)
                {
                    if (finalFormat.ToUpper() == "PST")
                    {
                        // OverwritePrompt is off because the code below asks its own replace
                        // question.
                        var saveFile = new Microsoft.Win32.SaveFileDialog
                        {
                            Filter = "Outlook PST File (*.pst)|*.pst",
                            FileName = Path.GetFileNameWithoutExtension(finalInputPath) + ".pst",
                            Title = "Save Converted PST File",
                            OverwritePrompt = false
                        };
                        if (saveFile.ShowDialog() == true)
                        {
                            if (File.Exists(saveFile.FileName))
                            {
                                var result = MessageBox.Show($"that the file already exist do you to replace it", "Confirm Replace", MessageBoxButton.YesNo, MessageBoxImage.Question);
                                // Answering No returns before any window or export is started.
                                if (result == MessageBoxResult.No) return;
                            }
                            outputPath = saveFile.FileName;
                            selected = true;
                        }
                    }
                    else
                    {
                        var folderDialog = new Microsoft.Win32.OpenFolderDialog
                        {
                            Title = "Select Output Folder for Exported " + finalFormat + " Files"
                        };
                        if (folderDialog.ShowDialog() == true)
                        {
                            // The export goes into a new subfolder of the chosen folder, named
                            // like the one in the localPath branch.
                            outputPath = Path.Combine(folderDialog.FolderName, Path.GetFileNameWithoutExtension(finalInputPath) + "_export_" + finalFormat.ToLower());
                            if (Directory.Exists(outputPath) || File.Exists(outputPath))
                            {
                                var result = MessageBox.Show($"that the file already exist do you to replace it", "Confirm Replace", MessageBoxButton.YesNo, MessageBoxImage.Question);
                                if (result == MessageBoxResult.No) return;
                                // Agreeing to replace removes what is there first, so the old
                                // export's files do not mix with the new ones.
                                if (Directory.Exists(outputPath)) Directory.Delete(outputPath, true); else File.Delete(outputPath);
                            }
                            // This recreates the folder after a replace, or creates it the first
                            // time.
                            Directory.CreateDirectory(outputPath);
                            selected = true;
                        }
                    }
                }

                // Both checks hold only when one of the two branches above completed its choice.
                if (selected && !string.IsNullOrEmpty(outputPath))
                {
                    // Show modal progress animation overlay
                    var progressWin = new Window
                    {
                        Title = "Solrevo OST Viewer",
                        Width = 400,
                        Height = 150,
                        Icon = new BitmapImage(new Uri("pack://application:,,,/favicon gradient.png")),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ResizeMode = ResizeMode.NoResize,
                        Background = System.Windows.Media.Brushes.White
                    };
                    var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20) };
                    stack.Children.Add(new TextBlock 
                    { 
                        Text = finalFormat.ToUpper() == "PST" ? "Converting OST to PST..." : "Exporting messages as " + finalFormat + "...", 
                        Foreground = System.Windows.Media.Brushes.Black, 
                        FontSize = 14, 
                        FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 15)
                    });
                    stack.Children.Add(new ProgressBar 
                    { 
                        IsIndeterminate = true, 
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235)),
                        Height = 10,
                        Width = 300
                    });
                    progressWin.Content = stack;

                    // Each launch replaces the shared field. The local cts keeps this export's
                    // source, so the handler and the worker still use their own token after a
                    // later launch replaces the field.
                    _activeExportCts = new System.Threading.CancellationTokenSource();
                    var cts = _activeExportCts;

                    // The worker sets this flag before closing the window itself, so the Closing
                    // handler asks the user only when the user closes it.
                    bool isProgrammaticClose = false;
                    _activeProgressWin = progressWin;

                    // For a user close, No keeps the window open. Yes cancels the token, lets the
                    // window close, and tells the page the export was cancelled and the close was
                    // confirmed.
                    progressWin.Closing += (s, eArgs) =>
                    {
                        if (!isProgrammaticClose)
                        {
                            var confirm = MessageBox.Show(progressWin, "Do you want to stop the conversion?", "Solrevo OST Viewer", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                            if (confirm == MessageBoxResult.No)
                            {
                                eArgs.Cancel = true;
                            }
                            else
                            {
                                cts.Cancel();
                                // Unblock the web UI overlay
                                try {
                                    // Any failure while posting these messages is swallowed, so
                                    // the window still closes.
                                    var stopDone = System.Text.Json.JsonSerializer.Serialize(new { type = "EXPORT_CANCELLED" });
                                    webView.CoreWebView2.PostWebMessageAsString(stopDone);
                                    var closeResultMsg = System.Text.Json.JsonSerializer.Serialize(new { type = "CONFIRM_CLOSE_EXPORT_RESULT", payload = true });
                                    webView.CoreWebView2.PostWebMessageAsString(closeResultMsg);
                                } catch { }
                            }
                        }
                    };

                    // Passed to ConvertOstToPstManual and later to CleanupCancelledExport, which
                    // receives the list when the export is cancelled.
                    var createdFiles = new List<string>();

                    // Use Task.Run to avoid freezing the WebView2 UI thread
                    Task.Run(() =>
                    {
                        // When the license check fails, the window closes with no message and
                        // nothing is exported. Otherwise isValid is passed to the exporters
                        // unchanged.
                        if (!CheckLicenseStatus(out bool isValid, out bool isTampered))
                        {
                            isProgrammaticClose = true;
                            Dispatcher.Invoke(() => progressWin.Close());
                            return;
                        }
                        try
                        {
                        // Support OST to PST export as PST
                        if (finalFormat.ToUpper() == "PST")
                        {
                            ConvertOstToPstManual(finalInputPath, outputPath, isValid, finalSkipDeleted, finalExcludeEmpty, finalSplitSizeMb, finalFolderId, finalStartDate, finalEndDate, finalItemTypes, cts.Token, createdFiles, finalTargetEntryIds);
                        }
                        else
                        {
                            using (var fileStream = new FileStream(finalInputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var pst = PersonalStorage.FromStream(fileStream))
                            {
                                var foldersToExport = new List<FolderInfo>();
                                if (!string.IsNullOrEmpty(finalFolderId))
                                {
                                    // finalFolderId is a comma-separated list with empty entries
                                    // dropped. Example: "root,abc" exports the best root plus the
                                    // folder with id abc. Ids that fail to resolve or throw are
                                    // skipped silently.
                                    var ids = finalFolderId.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (var uniqueId in ids)
                                    {
                                        try
                                        {
                                            if (uniqueId == "root" || uniqueId == "root-file")
                                            {
                                                var actualRoot = GetBestRootFolder(pst) ?? pst.RootFolder;
                                                if (actualRoot != null) foldersToExport.Add(actualRoot);
                                            }
                                            else
                                            {
                                                var folder = pst.GetFolderById(uniqueId);
                                                if (folder != null) foldersToExport.Add(folder);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                
                                // When no id resolved, for example when all were unknown, the
                                // whole best root is exported instead.
                                if (foldersToExport.Count == 0)
                                {
                                    var actualRoot = GetBestRootFolder(pst) ?? pst.RootFolder;
                                    if (actualRoot != null) foldersToExport.Add(actualRoot);
                                }

                                foreach (var folder in foldersToExport)
                                {
                                    // Cancellation is checked between folders, and
                                    // ExportFolderToDisk also receives the token.
                                    if (cts.Token.IsCancellationRequested) break;
                                    // The seventh argument is true for folders chosen here and
                                    // false for the SharedData and Yammer passes below.
                                    ExportFolderToDisk(pst, folder, outputPath, "", finalFormat, isValid, true, "", finalSkipDeleted, finalExcludeEmpty, finalMailNaming, finalCalendarNaming, finalStartDate, finalEndDate, finalItemTypes, false, cts.Token, finalTargetEntryIds);
                                }

                                // When exporting all, also automatically include SharedData and Yammer
                                if (!cts.Token.IsCancellationRequested && (string.IsNullOrEmpty(finalFolderId) || finalFolderId == "root" || finalFolderId == "root-file"))
                                {
                                    // These extra passes run only when finalFolderId is empty or
                                    // exactly "root" or "root-file"; a list such as "root,abc"
                                    // does not add them.
                                    var sharedDataFolder = GetSharedDataFolder(pst);
                                    if (sharedDataFolder != null && !cts.Token.IsCancellationRequested)
                                    {
                                        ExportFolderToDisk(pst, sharedDataFolder, outputPath, "", finalFormat, isValid, false, "", finalSkipDeleted, finalExcludeEmpty, finalMailNaming, finalCalendarNaming, finalStartDate, finalEndDate, finalItemTypes, false, cts.Token, finalTargetEntryIds);
                                    }
                                    var yammerFolder = GetYammerRootFolder(pst);
                                    if (yammerFolder != null && !cts.Token.IsCancellationRequested)
                                    {
                                        ExportFolderToDisk(pst, yammerFolder, outputPath, "", finalFormat, isValid, false, "", finalSkipDeleted, finalExcludeEmpty, finalMailNaming, finalCalendarNaming, finalStartDate, finalEndDate, finalItemTypes, false, cts.Token, finalTargetEntryIds);
                                    }
                                }
                            }
                        }

                        // On cancellation the Closing handler has already closed the window and
                        // informed the page; the finally block below does the cleanup.
                        if (cts.Token.IsCancellationRequested)
                        {
                            // Program cancelled, windows already closed by closing handler above
                            return;
                        }

                        // Close modal overlay and notify completion. Close is called even before
                        // the window has loaded, as a quick export finishes before that.
                        isProgrammaticClose = true;
                            Dispatcher.Invoke(() =>
                            {
                                progressWin.Close();
                                // Example for a split export: output D:\out\mail.pst is reported
                                // as D:\out.
                                MessageBox.Show(finalSplitSizeMb > 0 ? 
                                    $"Export completed successfully!\n\nSplit files saved to:\n{Path.GetDirectoryName(outputPath) ?? outputPath}" : 
                                    $"Export completed successfully!\n\nFile saved to:\n{outputPath}", "Solrevo OST Viewer", MessageBoxButton.OK, MessageBoxImage.Information);
                                
                                // For a folder export, GetDirectoryName gives the parent of the
                                // export folder, so Explorer opens the folder that contains it.
                                // The quotes keep paths with spaces intact.
                                string folderToOpen = Path.GetDirectoryName(outputPath) ?? outputPath;
                                Process.Start("explorer.exe", "\"" + folderToOpen + "\"");
                            });
                        }
                        catch (Exception ex)
                        {
                            // Errors after a cancel are dropped, because the window is already
                            // closed and the page has been told.
                            if (cts.Token.IsCancellationRequested) return;
                            isProgrammaticClose = true;
                            Dispatcher.Invoke(() =>
                            {
                                progressWin.Close();
                                // The error goes to the page as a TOAST message rather than a
                                // message box.
                                var toastMsg = System.Text.Json.JsonSerializer.Serialize(new { type = "TOAST", level = "error", text = "Export failed: " + ex.Message });
                                webView.CoreWebView2.PostWebMessageAsString(toastMsg);
                            });
                        }
                        finally
                        {
                            // This runs on every exit from the try, including returns and
                            // exceptions, so a cancelled export is always handed to
                            // CleanupCancelledExport.
                            if (cts.Token.IsCancellationRequested)
                            {
                                CleanupCancelledExport(finalFormat, outputPath, createdFiles);
                            }
                            // The shared fields are cleared only when they still point at this
                            // export's objects, so a newer export's source and window are left
                            // alone.
                            if (_activeExportCts == cts) _activeExportCts = null;
                            if (_activeProgressWin == progressWin) _activeProgressWin = null;
                        }
                    });

                    // This blocks until the window closes, whether the worker or the user closes
                    // it.
                    progressWin.ShowDialog();
                }
            }
            catch (Exception ex) {
                // This catches failures on the UI thread, such as dialog setup, Directory.Delete
                // or window creation. Errors inside the worker task are handled by its own catch.
                var toastMsg = System.Text.Json.JsonSerializer.Serialize(new { type = "TOAST", level = "error", text = "Local Export failed: " + ex.Message });
                webView.CoreWebView2.PostWebMessageAsString(toastMsg);
            }
        }

    }
}
