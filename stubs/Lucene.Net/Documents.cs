// Stands in for Lucene.Net 2.0 (Lucene.Net.Documents): only the members this program calls,
// written for it. The registry serves Lucene.Net 4.8 alone, whose API differs.
using System.Collections.Generic;
using System.IO;

namespace Lucene.Net.Documents
{
    /// <summary>
    /// A list of fields. Documents read from an index hold the stored fields only.
    /// </summary>
    public class Document
    {
        internal List<Field> Fields = new List<Field>();

        public void Add(Field field)
        {
            Fields.Add(field);
        }

        public string Get(string name) => Fields.Find(f => f.Name == name && f.IsStored && f.StringValue != null)?.StringValue;

        public byte[] GetBinaryValue(string name) => Fields.Find(f => f.Name == name && f.BinaryValue != null)?.BinaryValue;
    }

    /// <summary>
    /// Text (stored, maybe indexed whole), a reader (tokenized, not stored) or bytes (stored only).
    /// </summary>
    public class Field
    {
        public enum Store
        {
            YES
        }

        public enum Index
        {
            NO,
            UN_TOKENIZED
        }

        internal readonly string Name;
        internal readonly string StringValue;
        internal readonly TextReader ReaderValue;
        internal readonly byte[] BinaryValue;
        internal readonly bool IsStored;
        internal readonly bool IsIndexed;
        internal readonly bool IsTokenized;

        public Field(string name, string value, Store store, Index index)
        {
            Name = name;
            StringValue = value;
            IsStored = true;
            IsIndexed = index != Index.NO;
        }

        public Field(string name, TextReader reader)
        {
            Name = name;
            ReaderValue = reader;
            IsIndexed = true;
            IsTokenized = true;
        }

        public Field(string name, byte[] value, Store store)
        {
            Name = name;
            BinaryValue = value;
            IsStored = true;
        }
    }
}
