// Stands in for Windows' filter host, query.dll's LoadIFilter, which this machine lacks (there is
// no COM here). It serves one managed IFilter that does real work: the text of a .docx file, one
// chunk a paragraph of word/document.xml. A file is a .docx by its content, whatever its name (the
// index hands a copy named parser.input for a file inside a mounted zip); any other file gets
// E_FAIL, as a file with no filter does.
namespace LorreNo.IFilter {
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.IO.Compression;
   using System.Linq;
   using System.Xml.Linq;

   internal static class NativeMethods {
      public static int LoadIFilter(string pwcsPath, object pUnkOuter, out object ppIUnk) {
         ppIUnk = null;
         try {
            using (Stream stream = File.OpenRead(pwcsPath))
            using (ZipArchive archive = new ZipArchive(stream)) {
               if (archive.GetEntry(DocxFilter.DocumentEntry) == null) {
                  return unchecked((int)IFilterReturnCode.E_FAIL);
               }
            }
         } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException) {
            return unchecked((int)IFilterReturnCode.E_FAIL);
         }
         ppIUnk = new DocxFilter(pwcsPath);
         return 0;
      }

      private class DocxFilter : IFilter {
         public const string DocumentEntry = "word/document.xml";
         private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
         private string _fileName;
         private List<string> _paragraphs;
         private int _chunk;
         private int _offset;

         public DocxFilter(string fileName) {
            _fileName = fileName;
         }

         public IFilterReturnCode Init(IFILTER_INIT grfFlags, int cAttributes, nint aAttributes, out IFILTER_FLAGS pdwFlags) {
            pdwFlags = 0;
            try {
               using (ZipArchive archive = new ZipArchive(File.OpenRead(_fileName))) {
                  using (Stream stream = archive.GetEntry(DocumentEntry).Open()) {
                     _paragraphs = XDocument.Load(stream).Descendants(W + "p")
                        .Select(p => string.Concat(p.Descendants().Where(e => e.Parent.Name == W + "r" && e.Ancestors(W + "p").First() == p).Select(RunText)))
                        .Where(text => text.Length > 0).ToList();
                  }
               }
            } catch (System.Xml.XmlException) {
               return IFilterReturnCode.FILTER_E_UNKNOWNFORMAT;
            }
            _chunk = 0;
            _offset = -1;
            return IFilterReturnCode.S_OK;
         }

         /// <summary>
         /// A run's text, where a tab or a line break separates words.
         /// </summary>
         private static string RunText(XElement item) {
            if (item.Name == W + "t") {
               return item.Value;
            }
            return item.Name == W + "tab" ? "\t" : item.Name == W + "br" || item.Name == W + "cr" ? "\n" : "";
         }

         public IFilterReturnCode GetChunk(out STAT_CHUNK pStat) {
            pStat = new STAT_CHUNK();
            if (_offset >= 0) {
               _chunk++;
            }
            if (_chunk >= _paragraphs.Count) {
               return IFilterReturnCode.FILTER_E_END_OF_CHUNKS;
            }
            _offset = 0;
            pStat.idChunk = _chunk + 1;
            pStat.breakType = CHUNK_BREAKTYPE.CHUNK_EOP;
            pStat.flags = CHUNKSTATE.CHUNK_TEXT;
            return IFilterReturnCode.S_OK;
         }

         public IFilterReturnCode GetText(ref uint pcwcBuffer, char[] awcBuffer) {
            string text = _paragraphs[_chunk];
            if (_offset >= text.Length) {
               pcwcBuffer = 0;
               return IFilterReturnCode.FILTER_E_NO_MORE_TEXT;
            }
            int count = Math.Min((int)pcwcBuffer, text.Length - _offset);
            text.CopyTo(_offset, awcBuffer, 0, count);
            _offset += count;
            pcwcBuffer = (uint)count;
            return _offset >= text.Length ? IFilterReturnCode.FILTER_S_LAST_TEXT : IFilterReturnCode.S_OK;
         }

         public int GetValue(ref nint PropVal) {
            return unchecked((int)IFilterReturnCode.FILTER_E_NO_MORE_VALUES);
         }

         public int BindRegion(ref FILTERREGION origPos, ref Guid riid, ref object ppunk) {
            return unchecked((int)IFilterReturnCode.E_NOTIMPL);
         }
      }
   }
}
