// Stands in for the maker's Explorer library (Explorer.Engine): a virtual drive of mounted file systems.
using System;
using System.Collections.Generic;
using System.IO;

namespace Explorer.Engine
{
    /// <summary>
    /// A virtual drive, e.g. "a:\", whose root merges the file systems mounted on it. Names
    /// inside the drive are case-insensitive. Paths outside the drive reach this machine's files.
    /// Disposing disposes the mounted file systems.
    /// </summary>
    public class MountFileSystem : FileSystem
    {
        public enum FileSystemAccess
        {
            ReadOnly
        }

        public enum FileSystemMode
        {
            /// <summary>
            /// A path is looked up in the mounted file systems in the order they were added: the
            /// first one having a file gives it, and folder listings merge all of them.
            /// </summary>
            ResolveDown
        }

        /// <summary>
        /// A folder of the drive that file systems are mounted on.
        /// </summary>
        public class MountPoint
        {
            internal class Layer
            {
                public FileSystem FileSystem;
                public string Root;
            }

            // Replaced, never changed, so readers on other threads see a whole list.
            internal Layer[] Layers = new Layer[0];

            internal MountPoint()
            {
            }

            /// <summary>
            /// Mounts the folder path of fileSystem here. The mount owns fileSystem from now on.
            /// </summary>
            public void Add(FileSystem fileSystem, string path, FileSystemMode mode, FileSystemAccess access)
            {
                if (fileSystem == null)
                    throw new ArgumentNullException("fileSystem");

                List<Layer> layers = new List<Layer>(Layers);
                layers.Add(new Layer { FileSystem = fileSystem, Root = path });
                Layers = layers.ToArray();
            }

            /// <summary>
            /// Unmounts and disposes the file systems mounted here.
            /// </summary>
            public void Clear()
            {
                Layer[] layers = Layers;
                Layers = new Layer[0];
                foreach (Layer layer in layers)
                    layer.FileSystem.Dispose();
            }
        }

        private char _drive;
        private string _root;
        private MountPoint _mountPoint;
        private NativeFileSystem _native = new NativeFileSystem();
        private DateTime _created = DateTime.Now;

        public MountFileSystem(char drive)
        {
            _drive = char.ToLowerInvariant(drive);
            _root = _drive + ":\\";
        }

        /// <summary>
        /// Only the drive root can be a mount point. Adding it again returns the same one.
        /// </summary>
        public MountPoint Add(string path, FileSystemAccess access)
        {
            if (GetRelativePath(_drive, path) != "")
                throw new ArgumentException("Only " + _root + " can be mounted on.", "path");

            if (_mountPoint == null)
                _mountPoint = new MountPoint();
            return _mountPoint;
        }

        public MountPoint this[string path]
        {
            get
            {
                if (GetRelativePath(_drive, path) != "" || _mountPoint == null)
                    throw new KeyNotFoundException(path + " is no mount point.");
                return _mountPoint;
            }
        }

        private MountPoint.Layer[] Layers
        {
            get { return _mountPoint == null ? new MountPoint.Layer[0] : _mountPoint.Layers; }
        }

        /// <summary>
        /// The path in a mounted file system of the drive's relative path.
        /// </summary>
        private static string GetLayerPath(MountPoint.Layer layer, string relative)
        {
            if (relative.Length == 0)
                return layer.Root;

            char separator = layer.Root.Length >= 2 && layer.Root[1] == ':' ? '\\' : Path.DirectorySeparatorChar;
            return layer.Root.TrimEnd('\\', '/') + separator + relative.Replace('\\', separator);
        }

        private string GetFullName(string relative)
        {
            return _root + relative;
        }

        private string GetFullName(string relative, string name)
        {
            return relative.Length == 0 ? _root + name : _root + relative + "\\" + name;
        }

        public override Entry GetFileInfo(string fileName)
        {
            string relative = GetRelativePath(_drive, fileName);
            if (relative == null)
                return _native.GetFileInfo(fileName);

            foreach (MountPoint.Layer layer in Layers)
            {
                Entry entry = layer.FileSystem.GetFileInfo(GetLayerPath(layer, relative));
                if (entry != null)
                    return new Entry(GetFullName(relative), entry.Size, entry.LastWriteTime, entry.Attributes);
            }
            return null;
        }

        public override Entry GetDirectoryInfo(string folderName)
        {
            string relative = GetRelativePath(_drive, folderName);
            if (relative == null)
                return _native.GetDirectoryInfo(folderName);

            foreach (MountPoint.Layer layer in Layers)
            {
                Entry entry = layer.FileSystem.GetDirectoryInfo(GetLayerPath(layer, relative));
                if (entry != null)
                    return new Entry(GetFullName(relative), 0, entry.LastWriteTime, entry.Attributes);
            }

            if (relative.Length == 0)
                return new Entry(_root, 0, _created, FileAttributes.Directory);
            return null;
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
            string relative = GetRelativePath(_drive, folderName);
            if (relative == null)
                return folders ? _native.GetDirectories(folderName) : _native.GetFiles(folderName);

            List<string> result = new List<string>();
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MountPoint.Layer layer in Layers)
            {
                string path = GetLayerPath(layer, relative);
                foreach (string item in folders ? layer.FileSystem.GetDirectories(path) : layer.FileSystem.GetFiles(path))
                {
                    string name = GetName(item);
                    if (names.Add(name))
                        result.Add(GetFullName(relative, name));
                }
            }
            return Sorted(result);
        }

        /// <summary>
        /// The drive is read-only.
        /// </summary>
        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            string relative = GetRelativePath(_drive, fileName);
            if (relative == null)
                return _native.OpenFile(fileName, mode, access, share);

            if (mode != FileMode.Open || access != FileAccess.Read)
                throw new UnauthorizedAccessException(fileName + " is read-only.");

            foreach (MountPoint.Layer layer in Layers)
            {
                string path = GetLayerPath(layer, relative);
                if (layer.FileSystem.FileExists(path))
                    return layer.FileSystem.OpenFile(path, mode, access, share);
            }
            throw new FileNotFoundException("No such file.", fileName);
        }

        public override void DisconnectThread()
        {
            _native.DisconnectThread();
            foreach (MountPoint.Layer layer in Layers)
                layer.FileSystem.DisconnectThread();
        }

        public override void Dispose()
        {
            if (_mountPoint != null)
                _mountPoint.Clear();
            _native.Dispose();
        }
    }
}
