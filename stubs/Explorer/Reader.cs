// Stands in for the maker's Explorer library (Explorer.Engine): the reader the index reads files through.
using System;
using System.Collections.Generic;
using System.IO;
using Explorer.Model;

namespace Explorer.Engine
{
    /// <summary>
    /// A file or folder as a file system reports it.
    /// </summary>
    public class Entry
    {
        public Entry(string fullName, long size, DateTime lastWriteTime, FileAttributes attributes)
        {
            FullName = fullName;
            Size = size;
            LastWriteTime = lastWriteTime;
            Attributes = attributes;
        }

        public string FullName { get; }

        public long Size { get; }

        public DateTime LastWriteTime { get; }

        public FileAttributes Attributes { get; }
    }

    /// <summary>
    /// Reads files through the installed file system. With no file system installed nothing
    /// exists: the queries answer false, null or an empty list, and opening throws
    /// FileNotFoundException. Calls from several threads at once are allowed.
    /// </summary>
    public class Reader
    {
        private readonly object _lock = new object();
        private FileSystem _fileSystem;

        /// <summary>
        /// Assigning disposes the file system installed before. Null leaves none installed.
        /// </summary>
        public FileSystem FileSystem
        {
            get
            {
                lock (_lock)
                    return _fileSystem;
            }
            set
            {
                FileSystem old;
                lock (_lock)
                {
                    old = _fileSystem;
                    _fileSystem = value;
                }
                if (old != null && old != value)
                    old.Dispose();
            }
        }

        public bool FileExists(string fileName)
        {
            FileSystem fileSystem = FileSystem;
            return fileSystem != null && fileSystem.FileExists(fileName);
        }

        public bool DirectoryExists(string folderName)
        {
            FileSystem fileSystem = FileSystem;
            return fileSystem != null && fileSystem.DirectoryExists(folderName);
        }

        public Entry GetFileInfo(string fileName)
        {
            FileSystem fileSystem = FileSystem;
            return fileSystem == null ? null : fileSystem.GetFileInfo(fileName);
        }

        public Entry GetDirectoryInfo(string folderName)
        {
            FileSystem fileSystem = FileSystem;
            return fileSystem == null ? null : fileSystem.GetDirectoryInfo(folderName);
        }

        /// <summary>
        /// The full paths of the files in a folder.
        /// </summary>
        public List<string> GetFiles(string folderName)
        {
            FileSystem fileSystem = FileSystem;
            return fileSystem == null ? new List<string>() : fileSystem.GetFiles(folderName);
        }

        /// <summary>
        /// The full paths of the subfolders of a folder.
        /// </summary>
        public List<string> GetDirectories(string folderName)
        {
            FileSystem fileSystem = FileSystem;
            return fileSystem == null ? new List<string>() : fileSystem.GetDirectories(folderName);
        }

        /// <summary>
        /// The stream is seekable.
        /// </summary>
        public Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            FileSystem fileSystem = FileSystem;
            if (fileSystem == null)
                throw new FileNotFoundException("No file system is installed.", fileName);

            return fileSystem.OpenFile(fileName, mode, access, share);
        }

        /// <summary>
        /// Honours a byte-order mark. Without one the text is read as Encoding.Default.
        /// </summary>
        public TextReader CreateTextReader(string fileName)
        {
            return OpenFile(fileName, FileMode.Open, FileAccess.Read, FileShare.Read).CreateReader();
        }

        /// <summary>
        /// Releases what the calling thread holds in the file system, such as its open archives.
        /// </summary>
        public void DisconnectThread()
        {
            FileSystem fileSystem = FileSystem;
            if (fileSystem != null)
                fileSystem.DisconnectThread();
        }
    }
}
