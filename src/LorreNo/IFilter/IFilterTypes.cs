namespace LorreNo.IFilter {
   using System;
   using System.Runtime.InteropServices;
   /// <summary>
   /// The filter status codes of the Windows SDK (filterr.h), plus the plain HRESULTs a filter
   /// returns.
   /// </summary>
   internal enum IFilterReturnCode : uint {
      S_OK = 0,
      E_NOTIMPL = 0x80004001,
      E_FAIL = 0x80004005,
      FILTER_E_END_OF_CHUNKS = 0x80041700,
      FILTER_E_NO_MORE_TEXT = 0x80041701,
      FILTER_E_NO_MORE_VALUES = 0x80041702,
      FILTER_S_LAST_TEXT = 0x00041709,
      FILTER_E_UNKNOWNFORMAT = 0x8004170C
   }

   /// <summary>
   /// Flags that control IFilter.Init (filter.h).
   /// </summary>
   [Flags]
   internal enum IFILTER_INIT : uint {
      CANON_PARAGRAPHS = 1,
      HARD_LINE_BREAKS = 2,
      CANON_HYPHENS = 4,
      CANON_SPACES = 8,
      APPLY_INDEX_ATTRIBUTES = 16
   }

   /// <summary>
   /// Describes one chunk, in the field order of filter.h's STAT_CHUNK.
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   internal struct STAT_CHUNK {
      public int idChunk;
      public CHUNK_BREAKTYPE breakType;
      public CHUNKSTATE flags;
      public int locale;
      public FULLPROPSPEC attribute;
      public int idChunkSource;
      public int cwcStartSource;
      public int cwcLenSource;
   }
}
