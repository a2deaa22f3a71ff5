// Stands in for the maker's Explorer library (Explorer.Model): settings kept in an ini file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Explorer.Model
{
    /// <summary>
    /// Keys are "Section/Key". A key without '/' lies before the first section.
    /// </summary>
    public interface ISettingsReader : IDisposable
    {
        string ReadString(string key, string defaultValue);
    }

    public interface ISettingsWriter : IDisposable
    {
        void WriteString(string key, string value);

        void Delete(string key);
    }

    /// <summary>
    /// A classic ini file of "[Section]" and "Key=Value" lines; lines starting with ';' or '#'
    /// are comments. Names are case-insensitive. A missing file reads as empty. Changes are
    /// written back on Dispose, in the encoding the file was read in (UTF-16 for a new file), and
    /// only when something changed. Other lines are kept as they were.
    /// </summary>
    public abstract class IniFile : ISettingsReader, ISettingsWriter
    {
        private List<string> _lines = new List<string>();
        private Encoding _encoding = Encoding.Unicode;
        private bool _modified;

        protected abstract Stream CreateInputStream();

        protected abstract Stream CreateOutputStream();

        /// <summary>
        /// Loads the file. Derived classes call it from their constructor.
        /// </summary>
        protected void Initialize()
        {
            _lines.Clear();
            _modified = false;

            Stream stream;
            try
            {
                stream = CreateInputStream();
            }
            catch (FileNotFoundException)
            {
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            if (stream == null)
                return;

            using (stream)
            {
                _encoding = stream.GetEncoding(new UTF8Encoding(false));
                using (StreamReader reader = new StreamReader(stream, _encoding, true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        _lines.Add(line);
                }
            }
        }

        public string ReadString(string key, string defaultValue)
        {
            int sectionEnd;
            int index = Find(key, out sectionEnd);
            if (index < 0)
                return defaultValue;

            string line = _lines[index];
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        public void WriteString(string key, string value)
        {
            int slash = key.LastIndexOf('/');
            string line = key.Substring(slash + 1) + "=" + value;
            int sectionEnd;
            int index = Find(key, out sectionEnd);
            if (index >= 0)
            {
                if (_lines[index] == line)
                    return;
                _lines[index] = line;
            }
            else if (sectionEnd >= 0)
                _lines.Insert(sectionEnd, line);
            else
            {
                if (_lines.Count > 0 && _lines[_lines.Count - 1].Trim().Length > 0)
                    _lines.Add("");
                _lines.Add("[" + key.Substring(0, slash) + "]");
                _lines.Add(line);
            }
            _modified = true;
        }

        public void Delete(string key)
        {
            int sectionEnd;
            int index = Find(key, out sectionEnd);
            if (index >= 0)
            {
                _lines.RemoveAt(index);
                _modified = true;
            }
        }

        /// <summary>
        /// The line of the key, or -1. sectionEnd is where a new key of the section goes (after
        /// its last non-empty line), or -1 when the section is missing.
        /// </summary>
        private int Find(string key, out int sectionEnd)
        {
            int slash = key.LastIndexOf('/');
            string section = slash < 0 ? "" : key.Substring(0, slash).Trim();
            string name = key.Substring(slash + 1).Trim();

            bool inSection = section.Length == 0;
            sectionEnd = inSection ? 0 : -1;
            for (int i = 0; i < _lines.Count; i++)
            {
                string line = _lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                        sectionEnd = i + 1;
                    continue;
                }
                if (!inSection || line.Length == 0)
                    continue;

                sectionEnd = i + 1;
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.StartsWith(";") && !line.StartsWith("#")
                    && string.Equals(line.Substring(0, equals).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public void Dispose()
        {
            if (!_modified)
                return;

            using (StreamWriter writer = new StreamWriter(CreateOutputStream(), _encoding))
            {
                writer.NewLine = "\r\n";
                foreach (string line in _lines)
                    writer.WriteLine(line);
            }
            _modified = false;
        }
    }
}
