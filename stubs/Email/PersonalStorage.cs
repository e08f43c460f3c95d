// Stand-in for Aspose.Email's personal storage (PST/OST) reader and writer: a paid library that
// cannot be had here, and no served package reads or writes PST/OST. It reads and writes a mail
// store file of its own instead, so a real .ost or .pst file does not open (it is "invalid").
//
// The store file is UTF-8 text in JSON Lines: one record a line, appended as it is written.
// - The first line is the store record: {"kind":"store","name":"Mailbox"}. A later store record
//   renames the store.
// - A folder: {"kind":"folder","id":"1","parent":"root","name":"Inbox","containerClass":"IPF.Note"}.
//   The root folder, id "root", has no line of its own; a folder without "parent" sits under it.
//   The parent must stand on an earlier line. A later folder record with the same id renames it.
// - A message: {"kind":"message","folder":"1","id":"m1", ...} sits in the folder with that id,
//   which must stand on an earlier line. Its fields are MapiMessage's, in camel case:
//   messageClass, subject, senderName, senderEmailAddress, sentRepresentingName,
//   sentRepresentingEmailAddress, displayTo (names), to (addresses, ";" between them),
//   deliveryTime, clientSubmitTime, creationTime, body, bodyHtml, bodyRtf, categories, isRead;
//   startDate, endDate and location (an appointment's, also a task's start and due dates and a
//   journal entry's start and end); "contact", "task", "journal" and "note" hold the rest of those
//   items (MapiItems.cs); "attachments" is a list of {"longFileName", "fileName", "displayName",
//   "binaryData" (Base64), "contentId", "contentLocation", "disposition", "hidden"}.
//   Dates are ISO 8601; a field left out is empty, and a message without "isRead" is unread.
//
// Example: two folders and three messages.
// {"kind":"store","name":"Example"}
// {"kind":"folder","id":"1","name":"Inbox","containerClass":"IPF.Note"}
// {"kind":"folder","id":"2","name":"Calendar","containerClass":"IPF.Appointment"}
// {"kind":"message","folder":"1","id":"m1","messageClass":"IPM.Note","subject":"Hello","senderName":"Ann Lee","senderEmailAddress":"ann@example.com","displayTo":"Bob Ray","to":"bob@example.com","deliveryTime":"2024-03-01T09:30:00","body":"Hi Bob,\nthe notes are attached.","attachments":[{"longFileName":"notes.txt","binaryData":"SGVsbG8h"}]}
// {"kind":"message","folder":"1","id":"m2","messageClass":"IPM.Note","subject":"Re: Hello","senderName":"Bob Ray","senderEmailAddress":"bob@example.com","displayTo":"Ann Lee","to":"ann@example.com","deliveryTime":"2024-03-01T11:00:00","bodyHtml":"<p>Thanks!</p>","isRead":true}
// {"kind":"message","folder":"2","id":"m3","messageClass":"IPM.Appointment","subject":"Review","location":"Room 4","startDate":"2024-03-04T10:00:00","endDate":"2024-03-04T11:00:00"}
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion { Unicode }

    public enum StandardIpmFolder { Inbox, SentItems, DeletedItems, Outbox, Drafts, Appointments, Contacts, Tasks, Notes, Journal, JunkEmail, RssFeeds, SyncIssues }

    public class PersonalStorage : IDisposable
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly Dictionary<string, FolderInfo> _folders = new Dictionary<string, FolderInfo>();
        private readonly Dictionary<string, MapiMessage> _messages = new Dictionary<string, MapiMessage>();
        // The file that writes go to; null for a store read from a stream, which is read-only.
        private string _path;
        private int _lastId;

        private PersonalStorage()
        {
            _folders["root"] = new FolderInfo(this, "root", "", null);
            Store = new MessageStore(this);
        }

        public FolderInfo RootFolder => _folders["root"];

        public MessageStore Store { get; }

        public static PersonalStorage FromStream(Stream stream)
        {
            var pst = new PersonalStorage();
            var reader = new StreamReader(stream, Encoding.UTF8);
            int lineNumber = 0;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                if (line.Trim().Length == 0) continue;
                try
                {
                    pst.Apply(JsonNode.Parse(line).AsObject());
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException($"Invalid mail store file (line {lineNumber}): {ex.Message}", ex);
                }
            }
            if (pst.Store.DisplayName == null) throw new InvalidDataException("Invalid mail store file: it has no store record.");
            return pst;
        }

        public static PersonalStorage Create(string path, FileFormatVersion version)
        {
            var pst = new PersonalStorage { _path = path };
            File.WriteAllText(path, "");
            pst.Store.ChangeDisplayName(Path.GetFileNameWithoutExtension(path));
            return pst;
        }

        public FolderInfo CreatePredefinedFolder(string name, StandardIpmFolder folder)
        {
            string containerClass = folder switch
            {
                StandardIpmFolder.Appointments => "IPF.Appointment",
                StandardIpmFolder.Contacts => "IPF.Contact",
                StandardIpmFolder.Tasks => "IPF.Task",
                StandardIpmFolder.Notes => "IPF.StickyNote",
                StandardIpmFolder.Journal => "IPF.Journal",
                _ => "IPF.Note"
            };
            return RootFolder.AddSubFolder(name, containerClass);
        }

        public FolderInfo GetFolderById(string entryId) => entryId != null && _folders.TryGetValue(entryId, out var folder) ? folder : null;

        public MapiMessage ExtractMessage(string entryId) => entryId != null && _messages.TryGetValue(entryId, out var message) ? message : null;

        public MapiMessage ExtractMessage(MessageInfo messageInfo) => ExtractMessage(messageInfo.EntryIdString);

        // Every write has already reached the file, so there is nothing left to release.
        public void Dispose() { }

        private void Apply(JsonObject record)
        {
            string kind = (string)record["kind"];
            if (Store.DisplayName == null && kind != "store") throw new InvalidDataException("the first record is not the store record");
            switch (kind)
            {
                case "store":
                    Store.DisplayName = (string)record["name"] ?? "";
                    break;
                case "folder":
                    string id = (string)record["id"] ?? throw new InvalidDataException("a folder has no id");
                    if (_folders.TryGetValue(id, out var existing))
                    {
                        existing.DisplayName = (string)record["name"] ?? existing.DisplayName;
                    }
                    else
                    {
                        var folder = new FolderInfo(this, id, (string)record["name"] ?? "", (string)record["containerClass"]);
                        FolderOf(record, "parent").Folders.Add(folder);
                        _folders[id] = folder;
                    }
                    break;
                case "message":
                    var message = record.Deserialize<MapiMessage>(Json);
                    if (string.IsNullOrEmpty(message.EntryIdString)) throw new InvalidDataException("a message has no id");
                    FolderOf(record, "folder").Messages.Add(message);
                    _messages[message.EntryIdString] = message;
                    break;
                default:
                    throw new InvalidDataException($"unknown record kind '{kind}'");
            }
        }

        private FolderInfo FolderOf(JsonObject record, string key)
        {
            string id = (string)record[key] ?? "root";
            return GetFolderById(id) ?? throw new InvalidDataException($"no folder with id '{id}' stands before this line");
        }

        internal FolderInfo AddFolder(FolderInfo parent, string name, string containerClass)
        {
            string id = NewId();
            Write(new { kind = "folder", id, parent = parent.EntryIdString, name, containerClass });
            var folder = new FolderInfo(this, id, name, containerClass);
            parent.Folders.Add(folder);
            _folders[id] = folder;
            return folder;
        }

        internal void AddMessage(FolderInfo folder, MapiMessage message)
        {
            var record = new JsonObject { ["kind"] = "message", ["folder"] = folder.EntryIdString, ["id"] = NewId() };
            foreach (var field in JsonSerializer.SerializeToNode(message, Json).AsObject())
            {
                if (field.Key != "id") record[field.Key] = field.Value?.DeepClone();
            }
            Write(record);
            Apply(record);
        }

        internal void Write(object record)
        {
            if (_path == null) throw new InvalidOperationException("This mail store was opened for reading only.");
            File.AppendAllText(_path, JsonSerializer.Serialize(record, Json) + "\n");
        }

        private string NewId() => (++_lastId).ToString();
    }

    public class MessageStore
    {
        private readonly PersonalStorage _pst;

        internal MessageStore(PersonalStorage pst) { _pst = pst; }

        // Null until the store record is read or written.
        internal string DisplayName { get; set; }

        public void ChangeDisplayName(string name)
        {
            _pst.Write(new { kind = "store", name });
            DisplayName = name;
        }
    }

    public class FolderInfo
    {
        private readonly PersonalStorage _pst;
        internal readonly List<FolderInfo> Folders = new List<FolderInfo>();
        internal readonly List<MapiMessage> Messages = new List<MapiMessage>();

        internal FolderInfo(PersonalStorage pst, string entryId, string displayName, string containerClass)
        {
            _pst = pst;
            EntryIdString = entryId;
            DisplayName = displayName;
            ContainerClass = containerClass;
        }

        public string EntryIdString { get; }
        public string DisplayName { get; internal set; }
        public string ContainerClass { get; }
        public int ContentCount => Messages.Count;
        public int ContentUnreadCount => Messages.Count(m => !m.IsRead);
        public IList<MapiMessage> Contents => Messages.AsReadOnly();

        public IEnumerable<FolderInfo> EnumerateFolders() => Folders.ToList();

        public IEnumerable<MessageInfo> EnumerateMessages() => GetContents();

        // The whole store is read when it opens, so the list is always complete and the flag that
        // asks for a full read changes nothing here.
        public IList<MessageInfo> GetContents(bool fullRead) => Messages.Select(m => new MessageInfo(m.EntryIdString, m.MessageClass)).ToList();

        public IList<MessageInfo> GetContents() => GetContents(true);

        public FolderInfo GetSubFolder(string name) => Folders.FirstOrDefault(f => string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase));

        public FolderInfo AddSubFolder(string name) => AddSubFolder(name, null);

        public FolderInfo AddSubFolder(string name, string containerClass) => _pst.AddFolder(this, name, containerClass);

        public void AddMessage(MapiMessage message) => _pst.AddMessage(this, message);

        public void ChangeDisplayName(string name)
        {
            _pst.Write(new { kind = "folder", id = EntryIdString, name });
            DisplayName = name;
        }
    }

    public class MessageInfo
    {
        internal MessageInfo(string entryId, string messageClass)
        {
            EntryIdString = entryId;
            MessageClass = messageClass;
        }

        public string EntryIdString { get; }
        public string MessageClass { get; }
    }
}
