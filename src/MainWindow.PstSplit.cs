/*
 * Writes mail into a chain of PST files, starting a new numbered part once the current file grows
 * past a size limit. CheckAndRollOver closes the full PST and opens the next part in CurrentPst.
 * It then names the new store and gives it the standard folders through InitializeNewPst.
 * GetOrCreateFolder walks a folder path from CurrentPst's root and creates any missing levels.
 * Dispose releases whichever PST is open at the time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using Aspose.Email.Storage.Pst;

namespace PstConverter.Desktop
{
    public partial class MainWindow : System.Windows.Window
    {
        private partial class PstSplitContext : IDisposable
        {
            public void InitializeNewPst(Aspose.Email.Storage.Pst.PersonalStorage pst, string path)
            {
                // The store is named after the file, so "archive_part2.pst" gives "archive_part2".
                string name = System.IO.Path.GetFileNameWithoutExtension(path);
                // Each rename is wrapped on its own, so one failing still lets the other and the
                // folder setup run.
                try { pst.RootFolder.ChangeDisplayName(name); } catch {}
                try { pst.Store.ChangeDisplayName(name); } catch {}

                var standardFolders = new[]
                {
                    ("Inbox", StandardIpmFolder.Inbox),
                    ("Sent Items", StandardIpmFolder.SentItems),
                    ("Deleted Items", StandardIpmFolder.DeletedItems),
                    ("Outbox", StandardIpmFolder.Outbox),
                    ("Drafts", StandardIpmFolder.Drafts),
                    ("Calendar", StandardIpmFolder.Appointments),
                    ("Contacts", StandardIpmFolder.Contacts),
                    ("Tasks", StandardIpmFolder.Tasks),
                    ("Notes", StandardIpmFolder.Notes),
                    ("Journal", StandardIpmFolder.Journal),
                    ("Junk Email", StandardIpmFolder.JunkEmail),
                    ("RSS Feeds", StandardIpmFolder.RssFeeds),
                    ("Sync Issues", StandardIpmFolder.SyncIssues)
                };

                foreach (var (displayName, standardFolder) in standardFolders)
                {
                    // Each folder gets its own try, so one failure does not stop the rest of the
                    // list.
                    try
                    {
                        pst.CreatePredefinedFolder(displayName, standardFolder);
                    }
                    catch { }
                }
            }

            public Aspose.Email.Storage.Pst.FolderInfo GetOrCreateFolder(List<string> path, string? leafContainerClass = null)
            {
                // CurrentPst must already be open, and an empty path returns the root itself.
                Aspose.Email.Storage.Pst.FolderInfo current = CurrentPst!.RootFolder;
                for (int i = 0; i < path.Count; i++)
                {
                    string folderName = path[i];
                    Aspose.Email.Storage.Pst.FolderInfo? existing = null;
                    // An error during lookup is treated the same as the folder not existing.
                    try { existing = current.GetSubFolder(folderName); } catch { }

                    if (existing == null)
                    {
                        try
                        {
                            // Only the last path segment gets the requested container class,
                            // passed through GetCorrectContainerClass with its name; intermediate
                            // folders use the default.
                            if (i == path.Count - 1 && !string.IsNullOrEmpty(leafContainerClass))
                            {
                                string safeClass = MainWindow.GetCorrectContainerClass(folderName, leafContainerClass!);
                                existing = current.AddSubFolder(folderName, safeClass);
                            }
                            else
                            {
                                existing = current.AddSubFolder(folderName);
                            }
                        }
                        catch { }
                    }
                    // If both lookup and creation fail, the walk stays at the parent, so the
                    // returned folder can sit higher than the path asked for.
                    if (existing != null)
                    {
                        current = existing;
                    }
                }
                return current;
            }

            public bool CheckAndRollOver()
            {
                // A limit of zero or below turns splitting off.
                if (SplitSizeMb <= 0) return false;

                FileInfo info = new FileInfo(CurrentPstPath);
                // The limit is in bytes and must be strictly exceeded: 500 gives 524,288,000.
                if (info.Exists && info.Length > (SplitSizeMb * 1024L * 1024L))
                {
                    CurrentPst!.Dispose();
                    CurrentPart++;
                    
                    string dir = System.IO.Path.GetDirectoryName(BasePstPath) ?? "";
                    string baseName = System.IO.Path.GetFileNameWithoutExtension(BasePstPath);
                    // Base "C:\out\mail.pst" at part 2 gives "C:\out\mail_part2.pst".
                    CurrentPstPath = System.IO.Path.Combine(dir, $"{baseName}_part{CurrentPart}.pst");
                    
                    // Any existing file with that name is replaced.
                    if (System.IO.File.Exists(CurrentPstPath)) System.IO.File.Delete(CurrentPstPath);
                    CurrentPst = Aspose.Email.Storage.Pst.PersonalStorage.Create(CurrentPstPath, Aspose.Email.Storage.Pst.FileFormatVersion.Unicode);
                    _createdFiles?.Add(CurrentPstPath);
                    InitializeNewPst(CurrentPst, CurrentPstPath);
                    // True means CurrentPst is a new store, so folders obtained earlier belong to
                    // the disposed one and must be looked up again.
                    return true;
                }
                return false;
            }

            public void Dispose()
            {
                // Does nothing if no PST is open.
                CurrentPst?.Dispose();
            }
        }
    }
}
