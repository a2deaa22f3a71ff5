namespace LorreNo.IFilter {
   using System;
   using System.Runtime.InteropServices;
   /// <summary>
   /// The text of a file as its IFilter gives it: Init, then the text of each text chunk. A chunk's
   /// break type separates it from the chunk before: a word break as a space, a sentence,
   /// paragraph or chapter break as a line break.
   /// </summary>
   public class FilterReader : System.IO.TextReader {
      private IFilter _filter;
      private char[] _buffer = new char[4096];
      private int _length;
      private int _position;
      private bool _inTextChunk;
      private bool _endOfChunks;
      private bool _textStarted;

      public FilterReader(string fileName) {
         object filter;
         int result = NativeMethods.LoadIFilter(fileName, null, out filter);
         if (result != 0) {
            throw new COMException("No filter for " + fileName, result);
         }
         _filter = (IFilter)filter;
         IFILTER_FLAGS flags;
         IFilterReturnCode code = _filter.Init(IFILTER_INIT.CANON_PARAGRAPHS | IFILTER_INIT.HARD_LINE_BREAKS | IFILTER_INIT.CANON_HYPHENS | IFILTER_INIT.CANON_SPACES | IFILTER_INIT.APPLY_INDEX_ATTRIBUTES, 0, 0, out flags);
         if (code != IFilterReturnCode.S_OK) {
            throw new COMException("Filter Init failed for " + fileName, (int)code);
         }
      }

      public override int Read() {
         return Fill() ? _buffer[_position++] : -1;
      }

      /// <summary>
      /// Makes sure a char is buffered, asking the filter for more; false at the end of the text.
      /// </summary>
      private bool Fill() {
         while (_position >= _length) {
            if (_endOfChunks) {
               return false;
            }
            _position = 0;
            _length = 0;
            if (!_inTextChunk) {
               STAT_CHUNK chunk;
               IFilterReturnCode code = _filter.GetChunk(out chunk);
               if (code == IFilterReturnCode.FILTER_E_END_OF_CHUNKS) {
                  _endOfChunks = true;
               } else if (code != IFilterReturnCode.S_OK) {
                  throw new COMException("Filter GetChunk failed", (int)code);
               } else if ((chunk.flags & CHUNKSTATE.CHUNK_TEXT) != 0) {
                  _inTextChunk = true;
                  if (_textStarted && chunk.breakType != CHUNK_BREAKTYPE.CHUNK_NO_BREAK) {
                     _buffer[_length++] = chunk.breakType == CHUNK_BREAKTYPE.CHUNK_EOW ? ' ' : '\n';
                  }
                  _textStarted = true;
               }
            } else {
               uint count = (uint)_buffer.Length;
               IFilterReturnCode code = _filter.GetText(ref count, _buffer);
               if (code == IFilterReturnCode.FILTER_E_NO_MORE_TEXT) {
                  _inTextChunk = false;
               } else if (code == IFilterReturnCode.S_OK || code == IFilterReturnCode.FILTER_S_LAST_TEXT) {
                  _length = (int)count;
                  _inTextChunk = code == IFilterReturnCode.S_OK;
               } else {
                  throw new COMException("Filter GetText failed", (int)code);
               }
            }
         }
         return true;
      }

      protected override void Dispose(bool disposing) {
         if (_filter != null && Marshal.IsComObject(_filter)) {
            Marshal.ReleaseComObject(_filter);
         }
         _filter = null;
         base.Dispose(disposing);
      }
   }
}
