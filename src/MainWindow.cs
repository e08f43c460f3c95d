/*
 * Main window of the desktop viewer, hosting a WebView2 page that serves files from a local
 * wwwroot folder through a virtual host. The constructor starts product licensing and a
 * license-status check on thread-pool threads, and runs browser initialization, which registers
 * the request, message, download, navigation and dialog handlers before loading index.html. A
 * dropped or selected OST/PST path is stored in _selectedOstPath, and DecodeSessionId maps session
 * ids from the page back to a file path. Static and instance helpers pick the right folder class,
 * check whether a message fits a folder, find special root folders in a storage file, and turn a
 * folder tree into objects for JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Aspose.Email.Storage.Pst;
using Lib;
using System.Runtime;
using LicenseApi;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;


namespace PstConverter.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Path of a temporary file for the current session; CleanupSession deletes it and sets the
    /// field back to null.
    /// </summary>
    private string _currentTempPath;
    private CoreWebView2Environment _environment;
    /// <summary>
    /// Stays null until PrewarmLicenseAsync finishes; a failed check leaves Trial.
    /// </summary>
    private ToolVersion? _cachedLicenseVersion = null;
    /// <summary>
    /// Set in a finally block, so it turns true whether the check succeeded or not.
    /// </summary>
    private bool _licenseCheckComplete = false;

    // Track active export for cancellation and cleanup
    private System.Threading.CancellationTokenSource _activeExportCts = null;
    private System.Windows.Window _activeProgressWin = null;

    // Desktop state (set when user picks a file via dialog)
    private string _selectedOstPath = "";
    private string _wwwrootPath = "";

    /// <summary>
    /// SetupBackend and PrewarmLicenseAsync run on the thread pool and are not awaited.
    /// InitializeAsync is async void and returns at its first await, so the constructor does not
    /// wait for any of them.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Task.Run(() => SetupBackend());
        Task.Run(() => PrewarmLicenseAsync()); // Pre-load license info in background
        InitializeAsync();
    }

    /// <summary>Runs license check in background immediately at startup</summary>
    private void PrewarmLicenseAsync()
    {
        try
        {
            var lc = new LicenseApi.LicenseController(67, "Solrevo OST Viewer");
            // The controller arguments are passed as they stand; any exception falls back to
            // Trial.
            _cachedLicenseVersion = lc.GetLicenceStatus(36000);
        }
        catch { _cachedLicenseVersion = ToolVersion.Trial; }
        finally { _licenseCheckComplete = true; }
    }

    /// <summary>
    /// Shows the copy cursor only when the drag carries files.
    /// </summary>
    private void Window_DragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            e.Effects = DragDropEffects.Copy;
        else
            e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                // Only the first dropped file is used, and only if it ends in .ost or .pst,
                // ignoring case.
                var path = files[0];
                if (path.EndsWith(".ost", StringComparison.OrdinalIgnoreCase) ||
                    path.EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
                {
                    _selectedOstPath = path;
                    var msg = JsonSerializer.Serialize(new {
                        type = "FILE_SELECTED",
                        name = Path.GetFileName(path),
                        path = path
                    });
                    // A file dropped while InitializeAsync is still starting the browser is only
                    // remembered: there is no page yet to tell.
                    webView.CoreWebView2?.PostWebMessageAsJson(msg);
                }
            }
        }
    }

    private void SetupBackend()
    {
        try
        {
            // One license text is loaded into a single stream and applied to three products.
            // Position is reset to 0 before each reuse because each SetLicense call reads the
            // stream to its end.
            var license = AsposeLicense.Get();
            // Registers the code-page encodings so legacy single-byte and double-byte message text
            // can be decoded.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using (var licStream = new MemoryStream(Encoding.UTF8.GetBytes(license)))
            {
                new Aspose.Email.License().SetLicense(licStream);
                licStream.Position = 0;
                new Aspose.Words.License().SetLicense(licStream);
                licStream.Position = 0;
                new Aspose.Zip.License().SetLicense(licStream);
            }
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Backend Setup Error: {ex.Message}"); }
    }

    private async void InitializeAsync()
    {
        try
        {
            // Let the window render first before doing heavy async work
            await Task.Yield();
            // The browser profile lives in the user's temp folder.
            var userDataFolder = Path.Combine(Path.GetTempPath(), "OstConverterWebView2");

            // Find WebView2 Fixed Version folder (supports both wwwroot/WebView2 and ../Webview2 layout)
            string webView2Folder = await Task.Run(() =>
            {
                var baseDir = AppContext.BaseDirectory;
                var fixedInBase = Path.Combine(baseDir, "WebView2");
                // A runtime is recognised by msedge.dll, searched first in the base directory,
                // then in a WebView2 subfolder, then in any subfolder whose name contains
                // "ebView2".
                if (File.Exists(Path.Combine(baseDir, "msedge.dll")))
                    return baseDir;
                if (Directory.Exists(fixedInBase) && File.Exists(Path.Combine(fixedInBase, "msedge.dll")))
                    return fixedInBase;
                // Also search subdirectories
                try
                {
                    var dirs = Directory.GetDirectories(baseDir, "*ebView2*", SearchOption.AllDirectories);
                    foreach (var d in dirs)
                        if (File.Exists(Path.Combine(d, "msedge.dll"))) return d;
                }
                catch { }
                // An empty result makes the environment use the installed runtime instead.
                return "";
            });

            // Browser environment options
            var options = new CoreWebView2EnvironmentOptions();

            if (!string.IsNullOrEmpty(webView2Folder) && Directory.Exists(webView2Folder))
            {
                _environment = await CoreWebView2Environment.CreateAsync(webView2Folder, userDataFolder, options);
            }
            else
            {
                _environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            }

            await webView.EnsureCoreWebView2Async(_environment);

            // Reliable wwwroot path resolution
            var searchDir = AppDomain.CurrentDomain.BaseDirectory;
            var wwwrootDir = Path.Combine(searchDir, "wwwroot");
            if (!Directory.Exists(wwwrootDir))
            {
                // If not in AppDomain base, try walking up from the base directory
                var curr = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up at most five directory levels looking for wwwroot. If none is found,
                // the unchecked base/wwwroot path is still used.
                for (int i = 0; i < 5; i++)
                {
                    if (string.IsNullOrEmpty(curr)) break;
                    var testPath = Path.Combine(curr, "wwwroot");
                    if (Directory.Exists(testPath)) { wwwrootDir = testPath; break; }
                    curr = Path.GetDirectoryName(curr) ?? "";
                }
            }
            _wwwrootPath = wwwrootDir;

            webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping("appassets", wwwrootDir, CoreWebView2HostResourceAccessKind.Allow);
            
            // Intercept requests to appassets/api/*
            webView.CoreWebView2.AddWebResourceRequestedFilter("https://appassets/api/*", CoreWebView2WebResourceContext.All);
            // Also intercept the virtual host API (https://appapi.local/api/*)
            try { webView.CoreWebView2.AddWebResourceRequestedFilter("https://appapi.local/api/*", CoreWebView2WebResourceContext.All); } catch { }

            webView.CoreWebView2.WebResourceRequested += OnWebResourceRequested;
            webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            webView.CoreWebView2.DownloadStarting += OnDownloadStarting;
            webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            webView.CoreWebView2.ScriptDialogOpening += OnScriptDialogOpening;

            // Browser settings
            webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;

            // Runs after every completed navigation, centring the window and maximizing it.
            webView.NavigationCompleted += (s, e) => 
            {
                // Re-center and show maximized as soon as content is ready
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                this.Left = (SystemParameters.PrimaryScreenWidth - this.Width) / 2;
                this.Top = (SystemParameters.PrimaryScreenHeight - this.Height) / 2;
                this.WindowState = WindowState.Maximized;
            };

            webView.CoreWebView2.Navigate("https://appassets/index.html");
        }
        catch (Exception ex) { MessageBox.Show($"Failed to initialize WebView2: {ex.Message}\n\nPlease ensure the WebView2 Runtime is installed.", "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Copies a directory tree recursively, overwriting existing files at the destination.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destinationDir)
    {
        Directory.CreateDirectory(destinationDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            string targetFilePath = Path.Combine(destinationDir, Path.GetFileName(file));
            File.Copy(file, targetFilePath, true);
        }

        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            string newDestinationDir = Path.Combine(destinationDir, Path.GetFileName(subDir));
            CopyDirectory(subDir, newDestinationDir);
        }
    }

    private void CleanupSession()
    {
        if (!string.IsNullOrEmpty(_currentTempPath) && File.Exists(_currentTempPath))
        {
            try { File.Delete(_currentTempPath); } catch { }
        }
        _currentTempPath = null;
    }

    /// <summary>
    /// Asks the user to confirm before closing. Choosing No cancels the close before any cleanup
    /// runs.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        var result = MessageBox.Show("Are you sure you want to close the software?",
            "Solrevo OST Viewer", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.No) { e.Cancel = true; return; }
        CleanupSession();
        base.OnClosing(e);
    }

    // Resolve sessionId → file path
    // Desktop: sessionId = "desktop_{timestamp}" → use _selectedOstPath
    // Web/offline: sessionId = "offline_{base64path}" → decode path
    private string DecodeSessionId(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return "";
        // The id is unescaped first, because the page may send it URL-encoded.
        sessionId = Uri.UnescapeDataString(sessionId);
        if (sessionId.StartsWith("offline_"))
        {
            try
            {
                // Converts the URL-safe base64 alphabet back to standard base64 and pads to a
                // multiple of 4. For example, 18 characters get two '='.
                var encoded = sessionId.Substring("offline_".Length).Replace("_", "/").Replace("-", "+");
                while (encoded.Length % 4 != 0) encoded += "=";
                var bytes = Convert.FromBase64String(encoded);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { }
        }
        // A desktop id, or an offline id whose decoding failed, resolves to the last selected
        // file; other ids give "".
        if (sessionId.StartsWith("desktop_") || sessionId.StartsWith("offline_"))
            return _selectedOstPath;
        return "";
    }

    // Module-level helper (static, no UI dependency)
    private static string GetCorrectContainerClass(string name, string originalClass)
    {
        // A missing class defaults to IPF.Note, and IMAP folder classes are treated as mail.
        var fc = string.IsNullOrEmpty(originalClass) ? "IPF.Note" : originalClass;
        if (fc.StartsWith("IPF.Imap", StringComparison.OrdinalIgnoreCase)) fc = "IPF.Note";
        if (string.IsNullOrWhiteSpace(name)) return fc;
        // Name keywords override the stored class and are tested in order. "Calendar Contacts"
        // becomes IPF.Contact, and "Tasks" with class IPF.Note becomes IPF.Task.
        var n = name.ToLowerInvariant();
        if (n.Contains("contact")) return "IPF.Contact";
        if (n.Contains("calendar") || n.Contains("appointment")) return "IPF.Appointment";
        if (n.Contains("task")) return "IPF.Task";
        if (n.Contains("journal")) return "IPF.Journal";
        if (n.Contains("sticky")) return "IPF.StickyNote";
        return fc;
    }
    // Module-level helper (static, no UI dependency)
    private static bool IsValidMessageForFolder(string messageClass, string containerClass, string folderName)
    {
        // Messages without a class are always accepted.
        if (string.IsNullOrEmpty(messageClass)) return true;
        var msgClassUpper = messageClass.ToUpperInvariant();

        // Always allow cross-class items in special system folders
        if (!string.IsNullOrEmpty(folderName) && new[]
        {
            "Deleted Items", "Trash", "Recoverable Items", "Deletions", "Purges", "Versions", "DiscoveryHolds"
        }.Any(n => string.Equals(n, folderName, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (string.IsNullOrEmpty(containerClass)) return true;
        var folderClassUpper = containerClass.ToUpperInvariant();

        // Heuristic: if standard IPF.Note contains keywords indicating special folders, apply rules
        if (folderClassUpper.StartsWith("IPF.NOTE") && !string.IsNullOrEmpty(folderName))
        {
            var n = folderName.ToLowerInvariant();
            if (n.Contains("contact") && (msgClassUpper.StartsWith("IPM.CONTACT") || msgClassUpper.StartsWith("IPM.DISTLIST"))) return true;
            if ((n.Contains("calendar") || n.Contains("appointment")) 
                    && (msgClassUpper.StartsWith("IPM.APPOINTMENT") || msgClassUpper.StartsWith("IPM.SCHEDULE.MEETING"))) return true;
            if (n.Contains("task") && msgClassUpper.StartsWith("IPM.TASK")) return true;
            if (n.Contains("sticky") && msgClassUpper.StartsWith("IPM.STICKYNOTE")) return true;
        }

        if (folderClassUpper.StartsWith("IPF.NOTE"))
            return msgClassUpper.StartsWith("IPM.NOTE") || msgClassUpper.StartsWith("REPORT.") || msgClassUpper.StartsWith("IPM.SCHEDULE.MEETING");
        if (folderClassUpper.StartsWith("IPF.CONTACT"))
            return msgClassUpper.StartsWith("IPM.CONTACT") || msgClassUpper.StartsWith("IPM.DISTLIST");
        if (folderClassUpper.StartsWith("IPF.APPOINTMENT"))
            return msgClassUpper.StartsWith("IPM.APPOINTMENT") || msgClassUpper.StartsWith("IPM.SCHEDULE.MEETING");
        if (folderClassUpper.StartsWith("IPF.TASK"))
            return msgClassUpper.StartsWith("IPM.TASK");
        if (folderClassUpper.StartsWith("IPF.STICKYNOTE"))
            return msgClassUpper.StartsWith("IPM.STICKYNOTE");
        // Folder classes not listed, such as journal folders, accept every message class.
        return true;
    }

    // Helper to get the IPM_SUBTREE root folder (skips 'Root - Mailbox' / 'Outlook_XXXX' wrapper)
    private FolderInfo GetBestRootFolder(PersonalStorage pst)
    {
        try
        {
            var rootSubFolders = pst.RootFolder.EnumerateFolders().ToList();

            // 1. Direct match in root
            var direct = rootSubFolders.FirstOrDefault(f => f.DisplayName != null && 
                (f.DisplayName.Contains("IPM_SUBTREE", StringComparison.OrdinalIgnoreCase) || f.DisplayName.StartsWith("Top of", StringComparison.OrdinalIgnoreCase)));
            if (direct != null) return direct;

            // 2. Nested match - find wrapper with most children
            FolderInfo best = null;
            int maxChildren = -1;

            foreach (var f in rootSubFolders)
            {
                // Only the first matching child of each wrapper is considered.
                var match = f.EnumerateFolders().FirstOrDefault(sub => sub.DisplayName != null && 
                    (sub.DisplayName.Contains("IPM_SUBTREE", StringComparison.OrdinalIgnoreCase) || sub.DisplayName.StartsWith("Top of", StringComparison.OrdinalIgnoreCase)));
                
                if (match != null)
                {
                    var childCount = match.EnumerateFolders().Count();
                    if (childCount > maxChildren)
                    {
                        maxChildren = childCount;
                        best = match;
                    }
                }
            }

            if (best != null) return best;
        }
        catch { }
        return pst.RootFolder;
    }

    // Helper to find nested 'Shared Data' folder (Exchange-style metadata)
    private FolderInfo GetSharedDataFolder(PersonalStorage pst)
    {
        try
        {
            var rootSubFolders = pst.RootFolder.EnumerateFolders().ToList();
            var direct = rootSubFolders.FirstOrDefault(f => f.DisplayName != null && f.DisplayName.Contains("Shared Data", StringComparison.OrdinalIgnoreCase));
            if (direct != null) return direct;

            foreach (var f in rootSubFolders)
            {
                var match = f.EnumerateFolders().FirstOrDefault(sub => sub.DisplayName != null && sub.DisplayName.Contains("Shared Data", StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }
        }
        catch { }
        return null;
    }

    // Helper to find nested 'Yammer' root (often wrapped)
    private FolderInfo GetYammerRootFolder(PersonalStorage pst)
    {
        try
        {
            var rootSubFolders = pst.RootFolder.EnumerateFolders().ToList();
            var direct = rootSubFolders.FirstOrDefault(f => f.DisplayName != null && f.DisplayName.Contains("Yammer", StringComparison.OrdinalIgnoreCase));
            if (direct != null) return direct;

            foreach (var f in rootSubFolders)
            {
                var match = f.EnumerateFolders().FirstOrDefault(sub => sub.DisplayName != null && sub.DisplayName.Contains("Yammer", StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }
        }
        catch { }
        return null;
    }
    // Depth-first search of the tree under root for the folder with that entry id; null if none.
    private FolderInfo FindFolderById(FolderInfo root, string id)
    {
        if (root.EntryIdString == id) return root;
        foreach (var sub in root.EnumerateFolders())
        {
            var found = FindFolderById(sub, id);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Builds an anonymous object for JSON serialization, recursing through the whole subtree with
    /// subfolders sorted by name. The unread count appears under two keys, unread and unreadCount.
    /// </summary>
    private object MapFolder(FolderInfo folder)
    {
        return new
        {
            id = folder.EntryIdString,
            name = folder.DisplayName,
            count = folder.ContentCount,
            unread = folder.ContentUnreadCount,
            unreadCount = folder.ContentUnreadCount,
            subFolders = folder.EnumerateFolders().OrderBy(f => f.DisplayName).Select(MapFolder).ToList()
        };
    }

}
