// Stands in for Lucene.Net 2.0 (the files behind Lucene.Net.Index), in a format of its own: the
// whole index is the file "segments"; deleted document numbers are the file "deletions".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lucene.Net.Documents;
using Directory = Lucene.Net.Store.Directory;

namespace Lucene.Net.Index
{
    /// <summary>
    /// An index in memory: the stored fields of each document, the terms sorted by field and text
    /// (ordinal) and per term its postings (document number, position count, position deltas, as
    /// variable-length integers, in document order). Documents added but not yet merged have their
    /// postings in Pending. Deleted documents keep their numbers until Rebuild compacts.
    /// </summary>
    internal sealed class SegmentsFile
    {
        private const int Magic = 0x4C4E3230;

        public List<byte[]> Stored = new List<byte[]>();
        public bool[] Deleted = new bool[0];
        public int DeletedCount;
        public string[] TermFields = new string[0];
        public string[] TermTexts = new string[0];
        public int[] DocFreqs = new int[0];
        public int[] PostingStarts = new int[1];
        public byte[] PostingData = new byte[0];
        public Dictionary<string, Dictionary<string, PostingList>> Pending = new Dictionary<string, Dictionary<string, PostingList>>();

        public int TermCount => TermTexts.Length;

        public static int Compare(string field1, string text1, string field2, string text2)
        {
            int result = string.CompareOrdinal(field1, field2);
            return result != 0 ? result : string.CompareOrdinal(text1, text2);
        }

        /// <summary>
        /// The number of the first term at or after (field, text), TermCount if none.
        /// </summary>
        public int Seek(string field, string text)
        {
            int low = 0;
            int high = TermCount;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (Compare(TermFields[middle], TermTexts[middle], field, text) < 0)
                    low = middle + 1;
                else
                    high = middle;
            }
            return low;
        }

        public int Find(string field, string text)
        {
            int t = Seek(field, text);
            return t < TermCount && TermFields[t] == field && TermTexts[t] == text ? t : -1;
        }

        public TermDocs Postings(int term)
        {
            if (term < 0)
                return new TermDocs(null, 0, 0, null);
            return new TermDocs(PostingData, PostingStarts[term], DocFreqs[term], Deleted);
        }

        public static byte[] EncodeDocument(Document document)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                List<Field> stored = document.Fields.FindAll(f => f.IsStored);
                writer.Write(stored.Count);
                foreach (Field field in stored)
                {
                    writer.Write(field.Name);
                    writer.Write(field.BinaryValue != null);
                    if (field.BinaryValue != null)
                    {
                        writer.Write(field.BinaryValue.Length);
                        writer.Write(field.BinaryValue);
                    }
                    else
                        writer.Write(field.StringValue);
                }
            }
            return stream.ToArray();
        }

        public static Document DecodeDocument(byte[] data)
        {
            Document result = new Document();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    string name = reader.ReadString();
                    if (reader.ReadBoolean())
                        result.Add(new Field(name, reader.ReadBytes(reader.ReadInt32()), Field.Store.YES));
                    else
                        result.Add(new Field(name, reader.ReadString(), Field.Store.YES, Field.Index.NO));
                }
            return result;
        }

        /// <summary>
        /// Merges the pending postings into the terms. With compact, the deleted documents are
        /// dropped and the others renumbered in order; terms left without documents disappear.
        /// </summary>
        public void Rebuild(bool compact)
        {
            // Rebuild writes every term's postings into one new buffer, so each flush copies the
            // whole index; Lucene instead writes added documents as a new segment and merges
            // segments separately.
            int[] map = new int[Stored.Count];
            int live = 0;
            for (int n = 0; n < map.Length; n++)
                map[n] = compact && n < Deleted.Length && Deleted[n] ? -1 : live++;

            List<KeyValuePair<string, string>> keys = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, Dictionary<string, PostingList>> field in Pending)
                foreach (string text in field.Value.Keys)
                    keys.Add(new KeyValuePair<string, string>(field.Key, text));
            keys.Sort((x, y) => Compare(x.Key, x.Value, y.Key, y.Value));

            List<string> fields = new List<string>();
            List<string> texts = new List<string>();
            List<int> docFreqs = new List<int>();
            List<int> starts = new List<int> { 0 };
            PostingList output = new PostingList(PostingData.Length);
            int i = 0;
            int j = 0;
            while (i < TermCount || j < keys.Count)
            {
                int compare = i == TermCount ? 1 : j == keys.Count ? -1 : Compare(TermFields[i], TermTexts[i], keys[j].Key, keys[j].Value);
                string field = compare <= 0 ? TermFields[i] : keys[j].Key;
                string text = compare <= 0 ? TermTexts[i] : keys[j].Value;
                int docFreq = 0;
                if (compare <= 0)
                {
                    if (compact)
                        docFreq += output.CopyFrom(Postings(i), map);
                    else
                    {
                        output.Append(PostingData, PostingStarts[i], PostingStarts[i + 1] - PostingStarts[i]);
                        docFreq += DocFreqs[i];
                    }
                    i++;
                }
                if (compare >= 0)
                {
                    PostingList pending = Pending[keys[j].Key][keys[j].Value];
                    docFreq += output.CopyFrom(new TermDocs(pending.Data, 0, pending.DocFreq, null), map);
                    j++;
                }
                if (docFreq > 0)
                {
                    fields.Add(field);
                    texts.Add(text);
                    docFreqs.Add(docFreq);
                    starts.Add(output.Length);
                }
            }

            TermFields = fields.ToArray();
            TermTexts = texts.ToArray();
            DocFreqs = docFreqs.ToArray();
            PostingStarts = starts.ToArray();
            PostingData = output.ToArray();
            Pending.Clear();
            if (compact)
            {
                List<byte[]> stored = new List<byte[]>(live);
                for (int n = 0; n < map.Length; n++)
                    if (map[n] >= 0)
                        stored.Add(Stored[n]);
                Stored = stored;
                Deleted = new bool[live];
                DeletedCount = 0;
            }
            else
                Array.Resize(ref Deleted, Stored.Count);
        }

        public static SegmentsFile Load(Directory directory)
        {
            SegmentsFile result = new SegmentsFile();
            using (BinaryReader reader = new BinaryReader(new BufferedStream(directory.OpenInput("segments"), 1 << 16), Encoding.UTF8))
            {
                if (reader.ReadInt32() != Magic)
                    throw new IOException("The file \"segments\" is not an index of this format.");

                for (int count = reader.ReadInt32(); count > 0; count--)
                    result.Stored.Add(reader.ReadBytes(reader.ReadInt32()));

                int terms = reader.ReadInt32();
                result.TermFields = new string[terms];
                result.TermTexts = new string[terms];
                result.DocFreqs = new int[terms];
                result.PostingStarts = new int[terms + 1];
                for (int t = 0; t < terms; t++)
                {
                    // Each field name is written once, before its first term.
                    result.TermFields[t] = reader.ReadBoolean() ? result.TermFields[t - 1] : reader.ReadString();
                    result.TermTexts[t] = reader.ReadString();
                    result.DocFreqs[t] = reader.ReadInt32();
                    result.PostingStarts[t + 1] = reader.ReadInt32();
                }
                result.PostingData = reader.ReadBytes(reader.ReadInt32());
                if (result.PostingData.Length != result.PostingStarts[terms])
                    throw new EndOfStreamException("The file \"segments\" is truncated.");
            }

            result.Deleted = new bool[result.Stored.Count];
            if (directory.FileExists("deletions"))
                using (BinaryReader reader = new BinaryReader(directory.OpenInput("deletions")))
                    if (reader.ReadInt32() == result.Stored.Count)
                    {
                        result.DeletedCount = reader.ReadInt32();
                        for (int k = 0; k < result.DeletedCount; k++)
                            result.Deleted[reader.ReadInt32()] = true;
                    }
            return result;
        }

        public void Save(Directory directory)
        {
            using (BinaryWriter writer = new BinaryWriter(new BufferedStream(directory.CreateOutput("segments"), 1 << 16), Encoding.UTF8))
            {
                writer.Write(Magic);
                writer.Write(Stored.Count);
                foreach (byte[] document in Stored)
                {
                    writer.Write(document.Length);
                    writer.Write(document);
                }

                writer.Write(TermCount);
                for (int t = 0; t < TermCount; t++)
                {
                    bool sameField = t > 0 && TermFields[t] == TermFields[t - 1];
                    writer.Write(sameField);
                    if (!sameField)
                        writer.Write(TermFields[t]);
                    writer.Write(TermTexts[t]);
                    writer.Write(DocFreqs[t]);
                    writer.Write(PostingStarts[t + 1]);
                }
                writer.Write(PostingData.Length);
                writer.Write(PostingData);
            }
            SaveDeletions(directory);
        }

        public void SaveDeletions(Directory directory)
        {
            if (DeletedCount == 0 && directory.FileExists("deletions"))
                directory.DeleteFile("deletions");
            if (DeletedCount == 0)
                return;

            using (BinaryWriter writer = new BinaryWriter(directory.CreateOutput("deletions")))
            {
                writer.Write(Stored.Count);
                writer.Write(DeletedCount);
                // The deletions file holds the stored document count, the number of deletions and
                // then each deleted document number; Lucene keeps deletions as a bit vector file
                // per segment.
                for (int n = 0; n < Deleted.Length; n++)
                    if (Deleted[n])
                        writer.Write(n);
            }
        }
    }

    /// <summary>
    /// A growable byte buffer of postings. While a writer inverts a document, CurrentDoc, Count,
    /// Head and Tail chain this term's positions in the writer's position lists.
    /// </summary>
    internal sealed class PostingList
    {
        public byte[] Data;
        public int Length;
        public int DocFreq;
        public int CurrentDoc = -1;
        public int Count;
        public int Head;
        public int Tail;

        public PostingList(int capacity)
        {
            Data = new byte[Math.Max(capacity, 8)];
        }

        public void Append(byte[] source, int start, int count)
        {
            if (Length + count > Data.Length)
                Array.Resize(ref Data, Math.Max(Length + count, Data.Length * 2));
            Buffer.BlockCopy(source, start, Data, Length, count);
            Length += count;
        }

        public void WriteVInt(int value)
        {
            if (Length + 5 > Data.Length)
                Array.Resize(ref Data, Data.Length * 2);
            uint rest = (uint)value;
            for (; rest >= 0x80; rest >>= 7)
                Data[Length++] = (byte)(rest | 0x80);
            Data[Length++] = (byte)rest;
        }

        public static int ReadVInt(byte[] data, ref int position)
        {
            int result = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = data[position++];
                result |= (b & 0x7F) << shift;
                if (b < 0x80)
                    return result;
            }
        }

        /// <summary>
        /// Appends the postings of docs with document numbers translated by map; returns their count.
        /// </summary>
        public int CopyFrom(TermDocs docs, int[] map)
        {
            int count = 0;
            for (; docs.Next(); count++)
            {
                // Each posting here holds the mapped document number itself, then its position
                // count and position deltas, all in one buffer; Lucene writes document numbers as
                // deltas from the previous posting and keeps frequencies and positions in separate
                // files.
                WriteVInt(map[docs.Doc()]);
                WriteVInt(docs.Freq);
                for (int i = 0; i < docs.Freq; i++)
                    WriteVInt(docs.Positions[i] - (i == 0 ? 0 : docs.Positions[i - 1]));
            }
            return count;
        }

        public byte[] ToArray()
        {
            byte[] result = new byte[Length];
            Buffer.BlockCopy(Data, 0, result, 0, Length);
            return result;
        }
    }
}
