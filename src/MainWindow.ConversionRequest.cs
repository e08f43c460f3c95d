/*
 * Runs one export of an OST file, either to a single PST file or to a folder of per-item files in
 * the chosen format, after asking the user for any missing input and for the destination. The UI
 * thread picks the paths, builds a modal progress window and blocks in its ShowDialog, while a
 * background task does the conversion and reports back through Dispatcher.Invoke and web messages.
 * Cancellation flows one way: closing the window and confirming cancels the token source, the
 * worker stops, and its finally block cleans up partial output, closes the window and clears the
 * shared export fields.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Aspose.Email.Storage.Pst;

namespace PstConverter.Desktop
{
    public partial class MainWindow : Window
    {
        private async Task RunExportAsync(
            string finalInputPath,
            string finalFormat,
            bool finalSkipDeleted,
            bool finalExcludeEmpty,
            long finalSplitSizeMb,
            string finalFolderId,
            DateTime? finalStartDate,
            DateTime? finalEndDate,
            string finalItemTypes,
            string finalMailNaming,
            string finalCalendarNaming,
            HashSet<string> finalTargetEntryIds)
        {
            // A missing or non-existent input path is replaced by a file the user picks.
            // Cancelling that picker ends the method with no message and no export.
            string resolvedInputPath = finalInputPath;
            if (string.IsNullOrEmpty(resolvedInputPath) || !File.Exists(resolvedInputPath))
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Outlook OST File (*.ost)|*.ost", Title = "Select the Source OST File to Convert" };
                if (dialog.ShowDialog() == true)
                {
                    resolvedInputPath = dialog.FileName;
                    // The picked file is also stored in _selectedOstPath, so later actions in the
                    // window use the same source.
                    _selectedOstPath = dialog.FileName;
                }
                else
                {
                    return;
                }
            }

            string outputPath = "";
            bool ready = false;

            // ToUpper makes the format test case-insensitive, so "pst" and "Pst" also take the
            // single-file branch.
            if (finalFormat.ToUpper() == "PST")
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog();
                saveDialog.Filter = "Outlook PST File (*.pst)|*.pst";
                // The suggested name keeps the input's base name, so "C:\mail\box.ost" becomes
                // "box.pst".
                saveDialog.FileName = Path.GetFileNameWithoutExtension(resolvedInputPath) + ".pst";
                saveDialog.Title = "Save Converted PST File";
                // The dialog's own overwrite prompt is off, so the replace question below is the
                // only one the user sees. Answering No ends the method without exporting.
                saveDialog.OverwritePrompt = false;
                if (saveDialog.ShowDialog() == true)
                {
                    if (File.Exists(saveDialog.FileName))
                    {
                        if (MessageBox.Show("that the file already exist do you to replace it", "Confirm Replace", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                            return;
                    }
                    outputPath = saveDialog.FileName;
                    ready = true;
                }
            }
            else
            {
                var folderDialog = new Microsoft.Win32.OpenFolderDialog();
                folderDialog.Title = "Select Output Folder for Exported " + finalFormat + " Files";
                if (folderDialog.ShowDialog() == true)
                {
                    // Other formats write into a subfolder named from the input and the format.
                    // For example, input "box.ost", format "EML" and folder "D:\out" give
                    // "D:\out\box_export_eml".
                    outputPath = Path.Combine(folderDialog.FolderName, Path.GetFileNameWithoutExtension(resolvedInputPath) + "_export_" + finalFormat.ToLower());
                    if (Directory.Exists(outputPath) || File.Exists(outputPath))
                    {
                        if (MessageBox.Show("that the file already exist do you to replace it", "Confirm Replace", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                            return;
                    }
                    ready = true;
                }
            }

            // ready stays false when either save dialog is cancelled. In that case nothing is
            // created and no message is sent.
            if (ready && !string.IsNullOrEmpty(outputPath))
            {
                try
                {
                    // The export folder is made inside the try, so a folder that cannot be
                    // replaced or made is reported below. A confirmed replace removes what is
                    // there first, so the old export's files do not mix with the new ones.
                    if (finalFormat.ToUpper() != "PST")
                    {
                        if (Directory.Exists(outputPath)) Directory.Delete(outputPath, true); else if (File.Exists(outputPath)) File.Delete(outputPath);
                        Directory.CreateDirectory(outputPath);
                    }

                    // The progress window and its contents are built inside the try. A failure
                    // here, such as the icon resource not loading, goes to the outer catch and is
                    // shown as an error toast.
                    Window progressWin = new Window
                    {
                        Title = finalFormat.ToUpper() == "PST" ? "Converting File" : "Extracting Emails",
                        Width = 400,
                        Height = 150,
                        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/favicon gradient.png")),
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        ResizeMode = ResizeMode.NoResize,
                        Background = System.Windows.Media.Brushes.White
                    };

                    var panel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(20) };
                    panel.Children.Add(new TextBlock
                    {
                        Text = finalFormat.ToUpper() == "PST" ? "Converting OST to PST..." : "Extracting emails as " + finalFormat + " to ZIP...",
                        Foreground = System.Windows.Media.Brushes.Black,
                        FontSize = 14,
                        FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 15)
                    });
                    panel.Children.Add(new ProgressBar
                    {
                        IsIndeterminate = true,
                        Height = 10,
                        Width = 300,
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235))
                    });
                    progressWin.Content = panel;

                    // Each run gets a new token source, stored in _activeExportCts so other code
                    // can reach it. The local copy cts keeps pointing at this run's source even if
                    // the field is later replaced.
                    _activeExportCts = new System.Threading.CancellationTokenSource();
                    var cts = _activeExportCts;

                    // isProgrammaticClose tells the Closing handler whether the close came from
                    // code or from the user. The worker sets it to true before every close it
                    // makes, so its own closes do not ask the stop question.
                    bool isProgrammaticClose = false;
                    _activeProgressWin = progressWin;
                    // A close by the user asks whether to stop. No keeps the window open. Yes
                    // cancels the token, and the window then closes while the worker notices the
                    // cancellation on its own.
                    progressWin.Closing += (s, eArgs) =>
                    {
                        if (!isProgrammaticClose)
                        {
                            var res = System.Windows.MessageBox.Show(progressWin, "Do you want to stop the conversion?", "Solrevo OST Viewer", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
                            if (res == System.Windows.MessageBoxResult.No)
                            {
                                eArgs.Cancel = true;
                                return;
                            }

                            cts.Cancel();

                            // The page is told the export was cancelled and that the close is
                            // allowed. Any failure while posting these messages is ignored so the
                            // window still closes.
                            try
                            {
                                var cancelPayload = System.Text.Json.JsonSerializer.Serialize(new { type = "EXPORT_CANCELLED" });
                                this.webView.CoreWebView2.PostWebMessageAsString(cancelPayload);
                                var closingMsg = System.Text.Json.JsonSerializer.Serialize(new { type = "CONFIRM_CLOSE_EXPORT_RESULT", allow = true });
                                this.webView.CoreWebView2.PostWebMessageAsString(closingMsg);
                            }
                            catch { }
                        }
                    };

                    // createdFiles is handed to ConvertOstToPstManual and later to the cleanup. In
                    // the folder branch it is not passed to the export calls.
                    var createdFiles = new List<string>();

                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // If the licence check fails, the window is closed without the stop
                            // question and the export does not run. The finally block still runs
                            // after this return.
                            if (!this.CheckLicenseStatus(out bool isActivated, out bool isTrial))
                            {
                                isProgrammaticClose = true;
                                this.Dispatcher.Invoke(() => progressWin.Close());
                                return;
                            }

                            if (finalFormat.ToUpper() == "PST")
                            {
                                this.ConvertOstToPstManual(resolvedInputPath, outputPath, isActivated, finalSkipDeleted, finalExcludeEmpty, finalSplitSizeMb, finalFolderId, finalStartDate, finalEndDate, finalItemTypes, cts.Token, createdFiles, finalTargetEntryIds);
                            }
                            else
                            {
                                // The stream shares read and write access, so the source can be
                                // opened even while another process holds it open for writing.
                                using var fs = new System.IO.FileStream(resolvedInputPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                                using var storage = PersonalStorage.FromStream(fs);
                                var targetsToExport = new List<FolderInfo>();
                                if (!string.IsNullOrEmpty(finalFolderId))
                                {
                                    // finalFolderId is a comma-separated list, and empty entries
                                    // are dropped, so "a,,b" yields "a" and "b". An id that cannot
                                    // be found, or one that throws, is skipped silently.
                                    var targetIds = finalFolderId.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (var targetId in targetIds)
                                    {
                                        try
                                        {
                                            // "root" and "root-file" stand for the mailbox root.
                                            // That is GetBestRootFolder's result, or the storage
                                            // root when it returns null.
                                            if (targetId == "root" || targetId == "root-file")
                                            {
                                                var best = this.GetBestRootFolder(storage);
                                                if (best != null) targetsToExport.Add(best);
                                                else if (storage.RootFolder != null) targetsToExport.Add(storage.RootFolder);
                                            }
                                            else
                                            {
                                                var foundFolder = storage.GetFolderById(targetId);
                                                if (foundFolder != null) targetsToExport.Add(foundFolder);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }

                                // When no target resolves, including when the list is empty, the
                                // whole mailbox root is exported instead.
                                if (targetsToExport.Count == 0)
                                {
                                    var best = this.GetBestRootFolder(storage);
                                    if (best != null) targetsToExport.Add(best);
                                    else if (storage.RootFolder != null) targetsToExport.Add(storage.RootFolder);
                                }

                                foreach (var rootFolder in targetsToExport)
                                {
                                    // Cancellation is checked between targets. Each
                                    // ExportFolderToDisk call also receives the token.
                                    if (cts.Token.IsCancellationRequested) break;
                                    this.ExportFolderToDisk(storage, rootFolder, outputPath, "", finalFormat, isActivated, true, "", finalSkipDeleted, finalExcludeEmpty, finalMailNaming, finalCalendarNaming, finalStartDate, finalEndDate, finalItemTypes, false, cts.Token, finalTargetEntryIds);
                                }

                                // The shared-data and Yammer roots are added only for a
                                // whole-mailbox export, where the id is empty or exactly "root" or
                                // "root-file". A list such as "root,x" does not include them.
                                if (!cts.Token.IsCancellationRequested && (string.IsNullOrEmpty(finalFolderId) || finalFolderId == "root" || finalFolderId == "root-file"))
                                {
                                    var sharedRoot = this.GetSharedDataFolder(storage);
                                    if (sharedRoot != null && !cts.Token.IsCancellationRequested)
                                        this.ExportFolderToDisk(storage, sharedRoot, outputPath, "", finalFormat, isActivated, false, "", finalSkipDeleted, finalExcludeEmpty, finalMailNaming, finalCalendarNaming, finalStartDate, finalEndDate, finalItemTypes, false, cts.Token, finalTargetEntryIds);

                                    var yammerRoot = this.GetYammerRootFolder(storage);
                                    if (yammerRoot != null && !cts.Token.IsCancellationRequested)
                                        this.ExportFolderToDisk(storage, yammerRoot, outputPath, "", finalFormat, isActivated, false, "", finalSkipDeleted, finalExcludeEmpty, finalMailNaming, finalCalendarNaming, finalStartDate, finalEndDate, finalItemTypes, false, cts.Token, finalTargetEntryIds);
                                }
                            }

                            // The success toast is posted only for a run that was not cancelled.
                            // When a split size is set, the message names the directory containing
                            // outputPath; for example, "D:\out\box.pst" reports "D:\out".
                            if (!cts.Token.IsCancellationRequested)
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    string resultSummary = finalSplitSizeMb > 0 ? "Export completed successfully!\n\nSaved split files to folder:\n" + Path.GetDirectoryName(outputPath) : "Export completed successfully!\n\nSaved to:\n" + outputPath;
                                    var successPayload = JsonSerializer.Serialize(new { type = "TOAST", status = "success", message = resultSummary });
                                    this.webView.CoreWebView2.PostWebMessageAsString(successPayload);
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception after cancellation is treated as part of stopping and
                            // produces no error toast. The cleanup still happens in finally.
                            if (cts.Token.IsCancellationRequested) return;
                            this.Dispatcher.Invoke(() =>
                            {
                                string errorPayload = System.Text.Json.JsonSerializer.Serialize(new { type = "TOAST", status = "error", message = "Export failed: " + ex.Message });
                                this.webView.CoreWebView2.PostWebMessageAsString(errorPayload);
                            });
                        }
                        finally
                        {
                            // Partial output is removed only for a cancelled run. A failed,
                            // uncancelled run keeps whatever it wrote.
                            if (cts.Token.IsCancellationRequested)
                            {
                                CleanupCancelledExport(finalFormat, outputPath, createdFiles);
                            }
                            isProgrammaticClose = true;
                            this.Dispatcher.Invoke(() =>
                            {
                                // The window may already be closed by the user or by the licence
                                // path, where Close does nothing, or may not have loaded yet when
                                // the worker ends quickly, and then it must still close.
                                progressWin.Close();
                            });

                            // The shared fields are cleared only while they still refer to this
                            // run, so a newer export that has replaced them is left alone.
                            if (_activeExportCts == cts) _activeExportCts = null;
                            if (_activeProgressWin == progressWin) _activeProgressWin = null;
                        }
                    });

                    // ShowDialog blocks here until the worker or the user closes the window. Its
                    // nested message loop is what lets the worker's Dispatcher.Invoke calls run
                    // meanwhile.
                    progressWin.ShowDialog();
                }
                catch (Exception ex)
                {
                    // This catch handles errors on the UI-thread side, such as failing to replace
                    // or create the export folder or to build the window. Worker errors are
                    // reported by the worker's own catch instead.
                    string errorPayloadDialog = System.Text.Json.JsonSerializer.Serialize(new { type = "TOAST", status = "error", message = "Export failed: " + ex.Message });
                    this.Dispatcher.Invoke(() =>
                    {
                        this.webView.CoreWebView2.PostWebMessageAsString(errorPayloadDialog);
                    });
                }
            }
        }
    }
}
