using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Indexer.Tests
{
    /// <summary>
    /// A folder of test files under the temp path, removed on Dispose.
    /// </summary>
    public class Files : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "indexer-tests", Guid.NewGuid().ToString("N"));

        public Files()
        {
            Directory.CreateDirectory(Folder);
        }

        public string Write(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A zip of the given entries: name, then text or bytes, and so on.
        /// </summary>
        public string WriteZip(string name, params object[] entries)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllBytes(path, Zip(entries));
            return path;
        }

        public static byte[] Zip(params object[] entries)
        {
            MemoryStream result = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(result, ZipArchiveMode.Create))
                for (int i = 0; i < entries.Length; i += 2)
                    using (Stream stream = archive.CreateEntry((string)entries[i]).Open())
                    {
                        byte[] bytes = entries[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)entries[i + 1]);
                        stream.Write(bytes, 0, bytes.Length);
                    }
            return result.ToArray();
        }

        /// <summary>
        /// The least .docx a Word filter reads: word/document.xml with the given paragraphs.
        /// </summary>
        public static byte[] Docx(params string[] paragraphs)
        {
            return Zip("word/document.xml", "<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                + string.Concat(paragraphs.Select(p => "<w:p><w:r><w:t>" + p + "</w:t></w:r></w:p>")) + "</w:body></w:document>");
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
