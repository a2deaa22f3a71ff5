// Stands in for Lucene.Net 2.0 (Lucene.Net.Documents): only the members this program calls,
// written for it. The registry serves Lucene.Net 4.8 alone, whose API differs.
using System;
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
    /// Text (stored and/or indexed), a reader (tokenized, not stored) or bytes (stored only).
    /// </summary>
    public class Field
    {
        public enum Store
        {
            YES,
            NO
        }

        public enum Index
        {
            NO,
            TOKENIZED,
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
            if (store == Store.NO && index == Index.NO)
                throw new ArgumentException("A field must be stored or indexed.");
            Name = name ?? throw new ArgumentNullException(nameof(name));
            StringValue = value ?? throw new ArgumentNullException(nameof(value));
            IsStored = store == Store.YES;
            IsIndexed = index != Index.NO;
            IsTokenized = index == Index.TOKENIZED;
        }

        public Field(string name, TextReader reader)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            ReaderValue = reader ?? throw new ArgumentNullException(nameof(reader));
            IsIndexed = true;
            IsTokenized = true;
        }

        public Field(string name, byte[] value, Store store)
        {
            if (store != Store.YES)
                throw new ArgumentException("A binary field must be stored.");
            Name = name ?? throw new ArgumentNullException(nameof(name));
            BinaryValue = value ?? throw new ArgumentNullException(nameof(value));
            IsStored = true;
        }
    }
}
