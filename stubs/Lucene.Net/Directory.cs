// Stands in for Lucene.Net 2.0 (Lucene.Net.Store.Directory): only the members this program calls,
// written for it. The registry serves Lucene.Net 4.8 alone, whose API and file layout differ.
using System.IO;

namespace Lucene.Net.Store
{
    /// <summary>
    /// A flat set of named files that an index lives in.
    /// </summary>
    public abstract class Directory
    {
        public abstract bool FileExists(string name);
        public abstract void DeleteFile(string name);
        /// <summary>
        /// Opens an existing file for reading; throws FileNotFoundException when it is missing.
        /// </summary>
        public abstract Stream OpenInput(string name);
        /// <summary>
        /// Creates or replaces a file.
        /// </summary>
        public abstract Stream CreateOutput(string name);
    }
}
