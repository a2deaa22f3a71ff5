using System;
using System.IO;
using LorreNo.IFilter;

namespace Indexer.Engine.Parsers
{
    /// <summary>
    /// Reads the text of one kind of document, by extension, through the IFilter that the
    /// system's filter host serves for it.
    /// </summary>
    public class FilterParser : IParser
    {
        private string _extension;

        public FilterParser(string extension)
        {
            _extension = extension;
        }

        public string Extension
        {
            get { return _extension; }
        }

        /// <summary>
        /// The filter host needs no set-up: each file loads its own filter in Copy.
        /// </summary>
        public void Initialize()
        {
        }

        public bool Accepts(string fileName, byte[] previewBuffer)
        {
            return Accepts(fileName);
        }

        public bool Accepts(string fileName, string previewBuffer)
        {
            return Accepts(fileName);
        }

        private bool Accepts(string fileName)
        {
            return string.Equals(Path.GetExtension(fileName), _extension, StringComparison.OrdinalIgnoreCase);
        }

        public void Copy(string fileName, TextWriter output)
        {
            char[] buffer = new char[4096];
            using (TextReader reader = new FilterReader(fileName))
            {
                int length;
                while ((length = reader.Read(buffer, 0, buffer.Length)) > 0)
                    output.Write(buffer, 0, length);
            }
        }

        public bool SupportsCopy
        {
            get { return true; }
        }
    }
}
