// Stands in for the maker's Explorer library (Explorer.Engine): the file systems behind a Reader.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Explorer.Engine
{
    /// <summary>
    /// A tree of files and folders. Lookups of a missing file or folder give null, and listing
    /// a missing or unreadable folder gives an empty list.
    /// </summary>
    public abstract class FileSystem : IDisposable
    {
        public abstract Entry GetFileInfo(string fileName);

        public abstract Entry GetDirectoryInfo(string folderName);

        public abstract List<string> GetFiles(string folderName);

        public abstract List<string> GetDirectories(string folderName);

        public abstract Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share);

        public virtual bool FileExists(string fileName)
        {
            return GetFileInfo(fileName) != null;
        }

        public virtual bool DirectoryExists(string folderName)
        {
            return GetDirectoryInfo(folderName) != null;
        }

        /// <summary>
        /// Releases what the calling thread holds.
        /// </summary>
        public virtual void DisconnectThread()
        {
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// "c:\dir\x.cs" on drive 'c' gives "dir\x.cs", and the root gives "". A path on another
        /// drive, or no drive path at all, gives null. Both '\' and '/' separate.
        /// </summary>
        internal static string GetRelativePath(char drive, string path)
        {
            if (path == null || path.Length < 2 || path[1] != ':'
                || char.ToLowerInvariant(path[0]) != char.ToLowerInvariant(drive))
                return null;

            return string.Join("\\", path.Substring(2).Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// The last part of a path, after the last '\' or '/'.
        /// </summary>
        internal static string GetName(string path)
        {
            path = path.TrimEnd('\\', '/');
            return path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }

        /// <summary>
        /// A name starting with '.' counts as hidden, as Mono reports it on Linux.
        /// </summary>
        internal static FileAttributes AddHidden(string path, FileAttributes attributes)
        {
            if (GetName(path).StartsWith("."))
                attributes |= FileAttributes.Hidden;
            return attributes;
        }

        internal static List<string> Sorted(List<string> list)
        {
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }
    }

    /// <summary>
    /// This machine's files.
    /// </summary>
    public class NativeFileSystem : FileSystem
    {
        public override Entry GetFileInfo(string fileName)
        {
            return GetEntry(() => new FileInfo(Resolve(fileName)));
        }

        public override Entry GetDirectoryInfo(string folderName)
        {
            return GetEntry(() => new DirectoryInfo(Resolve(folderName)));
        }

        /// <summary>
        /// Null for a missing file or folder, and for a path that is no valid path here.
        /// </summary>
        private static Entry GetEntry(Func<FileSystemInfo> create)
        {
            try
            {
                FileSystemInfo info = create();
                if (!info.Exists)
                    return null;

                long size = info is FileInfo ? ((FileInfo)info).Length : 0;
                return new Entry(info.FullName, size, info.LastWriteTime, AddHidden(info.FullName, info.Attributes));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return null;
            }
        }

        public override List<string> GetFiles(string folderName)
        {
            return List(() => Directory.GetFiles(Resolve(folderName)));
        }

        public override List<string> GetDirectories(string folderName)
        {
            return List(() => Directory.GetDirectories(Resolve(folderName)));
        }

        /// <summary>
        /// A folder that cannot be listed lists as empty, so one unreadable folder does not stop
        /// a walk.
        /// </summary>
        private static List<string> List(Func<string[]> list)
        {
            try
            {
                return Sorted(new List<string>(list()));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return new List<string>();
            }
        }

        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(Resolve(fileName), mode, access, share);
        }

        /// <summary>
        /// Names match whatever their case, as on Windows: a path that does not exist as written
        /// is looked up part by part, ignoring case. The index lower-cases its seeds.
        /// </summary>
        internal static string Resolve(string path)
        {
            if (File.Exists(path) || Directory.Exists(path) || !Path.IsPathRooted(path))
                return path;

            string result = Path.GetPathRoot(path);
            foreach (string part in path.Substring(result.Length).Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                string next = Path.Combine(result, part);
                if (!File.Exists(next) && !Directory.Exists(next) && Directory.Exists(result))
                    foreach (string item in Directory.GetFileSystemEntries(result))
                        if (string.Equals(Path.GetFileName(item), part, StringComparison.OrdinalIgnoreCase))
                        {
                            next = item;
                            break;
                        }
                result = next;
            }
            return result;
        }
    }

    /// <summary>
    /// A zip file's entries as a read-only drive, e.g. "c:\dir\x.cs". Folders implied by entry
    /// paths exist, and names are case-insensitive. Each thread reads through an archive of its
    /// own, which DisconnectThread closes.
    /// </summary>
    public class ZipFileSystem : FileSystem
    {
        private class Item
        {
            public string Name;             // the path inside the zip, '\' separated, "" for the root
            public int EntryIndex = -1;     // position in ZipArchive.Entries, -1 for folders
            public long Size;
            public DateTime LastWriteTime;
            public List<Item> Children;     // null for files
        }

        private char _drive;
        private string _zipFile;
        private Dictionary<string, Item> _items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<int, ZipArchive> _archives = new Dictionary<int, ZipArchive>();
        private bool _disposed;

        public ZipFileSystem(char drive, string zipFile)
        {
            _drive = char.ToLowerInvariant(drive);
            _zipFile = NativeFileSystem.Resolve(Path.GetFullPath(zipFile));
            try
            {
                DateTime zipTime = File.GetLastWriteTime(_zipFile);
                Item root = new Item { Name = "", LastWriteTime = zipTime, Children = new List<Item>() };
                _items.Add("", root);

                IList<ZipArchiveEntry> entries = GetArchive().Entries;
                for (int index = 0; index < entries.Count; index++)
                {
                    ZipArchiveEntry entry = entries[index];
                    string[] parts = entry.FullName.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    bool isFolder = entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\");
                    Item parent = root;
                    for (int i = 0; i < parts.Length && parent.Children != null; i++)
                    {
                        bool last = i == parts.Length - 1;
                        string name = parent.Name.Length == 0 ? parts[i] : parent.Name + "\\" + parts[i];
                        Item item;
                        if (!_items.TryGetValue(name, out item))
                        {
                            item = new Item { Name = name, LastWriteTime = zipTime };
                            if (!last || isFolder)
                                item.Children = new List<Item>();
                            _items.Add(name, item);
                            parent.Children.Add(item);
                        }

                        // The first entry of a name wins. A file and a folder of one name keep
                        // the one seen first.
                        if (last && isFolder && item.Children != null)
                            item.LastWriteTime = entry.LastWriteTime.LocalDateTime;
                        else if (last && !isFolder && item.Children == null && item.EntryIndex < 0)
                        {
                            item.EntryIndex = index;
                            item.Size = entry.Length;
                            item.LastWriteTime = entry.LastWriteTime.LocalDateTime;
                        }
                        parent = item;
                    }
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private Item Find(string path)
        {
            string relative = GetRelativePath(_drive, path);
            Item item;
            if (relative == null || !_items.TryGetValue(relative, out item))
                return null;
            return item;
        }

        private string GetFullName(Item item)
        {
            return _drive + ":\\" + item.Name;
        }

        private Entry CreateEntry(Item item)
        {
            FileAttributes attributes = item.Children != null ? FileAttributes.Directory : FileAttributes.ReadOnly;
            return new Entry(GetFullName(item), item.Size, item.LastWriteTime, attributes);
        }

        public override Entry GetFileInfo(string fileName)
        {
            Item item = Find(fileName);
            return item == null || item.Children != null ? null : CreateEntry(item);
        }

        public override Entry GetDirectoryInfo(string folderName)
        {
            Item item = Find(folderName);
            return item == null || item.Children == null ? null : CreateEntry(item);
        }

        public override List<string> GetFiles(string folderName)
        {
            return List(folderName, false);
        }

        public override List<string> GetDirectories(string folderName)
        {
            return List(folderName, true);
        }

        private List<string> List(string folderName, bool folders)
        {
            List<string> result = new List<string>();
            Item folder = Find(folderName);
            if (folder != null && folder.Children != null)
                foreach (Item item in folder.Children)
                    if ((item.Children != null) == folders)
                        result.Add(GetFullName(item));
            return Sorted(result);
        }

        /// <summary>
        /// The entry is unpacked into memory, so the stream is seekable.
        /// </summary>
        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            Item item = Find(fileName);
            if (item == null || item.Children != null)
                throw new FileNotFoundException("No such file in " + _zipFile + ".", fileName);
            if (mode != FileMode.Open || access != FileAccess.Read)
                throw new UnauthorizedAccessException(fileName + " is read-only.");

            MemoryStream result = new MemoryStream(item.Size < int.MaxValue ? (int)item.Size : 0);
            using (Stream input = GetArchive().Entries[item.EntryIndex].Open())
                input.CopyTo(result);
            result.Position = 0;
            return result;
        }

        private ZipArchive GetArchive()
        {
            lock (_archives)
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().Name);

                ZipArchive archive;
                int thread = Thread.CurrentThread.ManagedThreadId;
                if (!_archives.TryGetValue(thread, out archive))
                {
                    Stream stream = new FileStream(_zipFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    try
                    {
                        archive = new ZipArchive(stream, ZipArchiveMode.Read);
                    }
                    catch
                    {
                        stream.Dispose();
                        throw;
                    }
                    _archives.Add(thread, archive);
                }
                return archive;
            }
        }

        public override void DisconnectThread()
        {
            ZipArchive archive;
            lock (_archives)
            {
                int thread = Thread.CurrentThread.ManagedThreadId;
                if (!_archives.TryGetValue(thread, out archive))
                    return;
                _archives.Remove(thread);
            }
            archive.Dispose();
        }

        public override void Dispose()
        {
            lock (_archives)
            {
                _disposed = true;
                foreach (ZipArchive archive in _archives.Values)
                    archive.Dispose();
                _archives.Clear();
            }
        }
    }
}
