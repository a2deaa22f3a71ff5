using System;
using System.Collections.Generic;
using System.IO;
using Indexer.Gui;

namespace Indexer.Engine
{
    /// <summary>
    /// The index's working folder, a private folder under the temp path that Dispose removes, and
    /// the Lucene directory over it. An index file is a zip of this folder's files: OpenArchive
    /// unpacks one into it, and ZipFile.Create packs the files CreateFileFeeder lists.
    /// </summary>
    public class IndexStore : Lucene.Net.Store.Directory, IDisposable
    {
        public enum InputStreamAccessMode
        {
            SingleShotSequentialScan,
            MultipleSequentialScan
        }

        private string _folder;
        private string _archiveFileName;
        private FileStream _archive;

        public IndexStore()
        {
            _folder = Path.Combine(Path.GetTempPath(), "Indexer." + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(_folder);
        }

        public string Folder
        {
            get { return _folder; }
        }

        public long Size
        {
            get
            {
                long result = 0;
                foreach (string item in List())
                    result += FileLength(item);
                return result;
            }
        }

        /// <summary>
        /// Replaces the folder's files with those of the archive.
        /// </summary>
        public void OpenArchive(IProgress progress, string fileName)
        {
            Clear();
            ZipFile.Extract(progress, fileName, _folder);
            _archiveFileName = fileName;
        }

        /// <summary>
        /// From here on the index is in use: the archive it came from is held open for reading,
        /// so no other program replaces it until Save releases it.
        /// </summary>
        public void Initialized()
        {
            if (_archiveFileName != null && _archive == null)
                _archive = new FileStream(_archiveFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public void CloseArchive()
        {
            if (_archive != null)
            {
                _archive.Dispose();
                _archive = null;
            }
            _archiveFileName = null;
        }

        /// <summary>
        /// The full paths of the files to pack, taken now.
        /// </summary>
        public IEnumerable<string> CreateFileFeeder()
        {
            return System.IO.Directory.GetFiles(_folder);
        }

        public void Clear()
        {
            foreach (string item in List())
                DeleteFile(item);
        }

        public string GetFullPath(string name)
        {
            return Path.Combine(_folder, name);
        }

        public string[] List()
        {
            string[] result = System.IO.Directory.GetFiles(_folder);
            for (int i = 0; i < result.Length; i++)
                result[i] = Path.GetFileName(result[i]);
            return result;
        }

        public override bool FileExists(string name)
        {
            return File.Exists(GetFullPath(name));
        }

        public long FileModified(string name)
        {
            return File.GetLastWriteTimeUtc(GetFullPath(name)).ToFileTimeUtc();
        }

        public static DateTime FileModifiedToDateTime(long value)
        {
            return DateTime.FromFileTime(value);
        }

        /// <summary>
        /// A missing file has length 0.
        /// </summary>
        public long FileLength(string name)
        {
            FileInfo info = new FileInfo(GetFullPath(name));
            return info.Exists ? info.Length : 0;
        }

        public override void DeleteFile(string name)
        {
            File.Delete(GetFullPath(name));
        }

        public Stream OpenInputStream(string name, InputStreamAccessMode mode)
        {
            FileOptions options = mode == InputStreamAccessMode.SingleShotSequentialScan ? FileOptions.SequentialScan : FileOptions.None;
            return new FileStream(GetFullPath(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, options);
        }

        public Stream CreateOutputStream(string name)
        {
            return new FileStream(GetFullPath(name), FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        public override Stream OpenInput(string name)
        {
            return OpenInputStream(name, InputStreamAccessMode.SingleShotSequentialScan);
        }

        public override Stream CreateOutput(string name)
        {
            return CreateOutputStream(name);
        }

        /// <summary>
        /// The Worker whose job runs on the calling thread, or null outside a job.
        /// </summary>
        public Worker GetWorker()
        {
            return Worker.Running;
        }

        public void Dispose()
        {
            CloseArchive();
            if (System.IO.Directory.Exists(_folder))
                System.IO.Directory.Delete(_folder, true);
        }
    }
}
