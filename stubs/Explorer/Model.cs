// Stands in for the maker's Explorer library (Explorer.Model): bit array, file name filter, stream helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Explorer.Model
{
    /// <summary>
    /// count small numbers from 0 to maxValue, packed into as few bits each as maxValue needs.
    /// All start at 0.
    /// </summary>
    public class MultiBitArray
    {
        private int _count;
        private int _maxValue;
        private int _bits;
        private uint[] _words;

        public MultiBitArray(int count, int maxValue)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (maxValue < 1)
                throw new ArgumentOutOfRangeException("maxValue");

            _count = count;
            _maxValue = maxValue;
            while ((maxValue >> _bits) != 0)
                _bits++;
            _words = new uint[((long)count * _bits + 31) / 32];
        }

        public int this[int index]
        {
            get
            {
                CheckIndex(index);
                int value = 0;
                long bit = (long)index * _bits;
                for (int i = 0; i < _bits; i++, bit++)
                    if ((_words[bit >> 5] & (1u << (int)(bit & 31))) != 0)
                        value |= 1 << i;
                return value;
            }
            set
            {
                CheckIndex(index);
                if (value < 0 || value > _maxValue)
                    throw new ArgumentOutOfRangeException("value");

                long bit = (long)index * _bits;
                for (int i = 0; i < _bits; i++, bit++)
                {
                    uint mask = 1u << (int)(bit & 31);
                    if ((value & (1 << i)) != 0)
                        _words[bit >> 5] |= mask;
                    else
                        _words[bit >> 5] &= ~mask;
                }
            }
        }

        private void CheckIndex(int index)
        {
            if (index < 0 || index >= _count)
                throw new ArgumentOutOfRangeException("index");
        }
    }

    /// <summary>
    /// File name masks such as "*.cs;*.txt": ';' separated, spaces trimmed, with the wildcards
    /// '*' and '?'. A file's own name (after the last '\' or '/') is matched case-insensitively.
    /// No masks, "*" or "*.*" accept every name.
    /// </summary>
    public class StringFilter
    {
        private List<string> _masks = new List<string>();
        private bool _acceptsAll;

        public StringFilter(string masks)
        {
            if (masks != null)
                foreach (string item in masks.Split(';'))
                {
                    string mask = item.Trim();
                    if (mask == "*" || mask == "*.*")
                        _acceptsAll = true;
                    else if (mask.Length > 0)
                        _masks.Add(mask.ToUpperInvariant());
                }
            if (_masks.Count == 0)
                _acceptsAll = true;
        }

        public bool AcceptsAll()
        {
            return _acceptsAll;
        }

        public bool Accepts(string fileName)
        {
            if (_acceptsAll)
                return true;
            if (fileName == null)
                return false;

            string name = fileName.Substring(fileName.LastIndexOfAny(new char[] { '\\', '/' }) + 1).ToUpperInvariant();
            foreach (string mask in _masks)
                if (Matches(name, mask))
                    return true;
            return false;
        }

        /// <summary>
        /// On a mismatch the last '*' takes one more character and matching resumes after it.
        /// </summary>
        private static bool Matches(string name, string mask)
        {
            int n = 0, m = 0, starMask = -1, starName = 0;
            while (n < name.Length)
            {
                if (m < mask.Length && mask[m] == '*')
                {
                    starMask = m++;
                    starName = n;
                }
                else if (m < mask.Length && (mask[m] == '?' || mask[m] == name[n]))
                {
                    n++;
                    m++;
                }
                else if (starMask >= 0)
                {
                    m = starMask + 1;
                    n = ++starName;
                }
                else
                    return false;
            }
            while (m < mask.Length && mask[m] == '*')
                m++;
            return m == mask.Length;
        }
    }

    public static class StreamExtensions
    {
        /// <summary>
        /// The encoding a byte-order mark at the current position names (UTF-8, UTF-16 LE/BE,
        /// UTF-32 LE/BE), else defaultEncoding. The stream is left where it was.
        /// </summary>
        public static Encoding GetEncoding(this Stream stream, Encoding defaultEncoding)
        {
            long position = stream.Position;
            byte[] b = new byte[4];
            int length = 0;
            while (length < b.Length)
            {
                int read = stream.Read(b, length, b.Length - length);
                if (read <= 0)
                    break;
                length += read;
            }
            stream.Position = position;

            if (length >= 4 && b[0] == 0xFF && b[1] == 0xFE && b[2] == 0 && b[3] == 0)
                return Encoding.UTF32;
            if (length >= 4 && b[0] == 0 && b[1] == 0 && b[2] == 0xFE && b[3] == 0xFF)
                return new UTF32Encoding(true, true);
            if (length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return Encoding.UTF8;
            if (length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
                return Encoding.Unicode;
            if (length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
                return Encoding.BigEndianUnicode;
            return defaultEncoding;
        }

        /// <summary>
        /// A reader that honours a byte-order mark and otherwise reads Encoding.Default. Disposing
        /// it disposes the stream.
        /// </summary>
        public static TextReader CreateReader(this Stream stream)
        {
            return new StreamReader(stream, Encoding.Default, true);
        }
    }
}
