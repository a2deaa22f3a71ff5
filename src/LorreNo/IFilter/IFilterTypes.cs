namespace LorreNo.IFilter {
   using System;
   using System.Runtime.InteropServices;
   /// <summary>
   /// The filter status codes of the Windows SDK (filterr.h), plus the plain HRESULTs a filter
   /// returns.
   /// </summary>
   internal enum IFilterReturnCode : uint {
      S_OK = 0,
      E_ACCESSDENIED = 0x80070005,
      E_HANDLE = 0x80070006,
      E_INVALIDARG = 0x80070057,
      E_OUTOFMEMORY = 0x8007000E,
      E_NOTIMPL = 0x80004001,
      E_FAIL = 0x80004005,
      FILTER_E_END_OF_CHUNKS = 0x80041700,
      FILTER_E_NO_MORE_TEXT = 0x80041701,
      FILTER_E_NO_MORE_VALUES = 0x80041702,
      FILTER_E_ACCESS = 0x80041703,
      FILTER_W_MONIKER_CLIPPED = 0x00041704,
      FILTER_E_NO_TEXT = 0x80041705,
      FILTER_E_NO_VALUES = 0x80041706,
      FILTER_E_EMBEDDING_UNAVAILABLE = 0x80041707,
      FILTER_E_LINK_UNAVAILABLE = 0x80041708,
      FILTER_S_LAST_TEXT = 0x00041709,
      FILTER_S_LAST_VALUES = 0x0004170A,
      FILTER_E_PASSWORD = 0x8004170B,
      FILTER_E_UNKNOWNFORMAT = 0x8004170C
   }

   /// <summary>
   /// Flags that control IFilter.Init (filter.h).
   /// </summary>
   [Flags]
   internal enum IFILTER_INIT : uint {
      NONE = 0,
      CANON_PARAGRAPHS = 1,
      HARD_LINE_BREAKS = 2,
      CANON_HYPHENS = 4,
      CANON_SPACES = 8,
      APPLY_INDEX_ATTRIBUTES = 16,
      APPLY_OTHER_ATTRIBUTES = 32,
      INDEXING_ONLY = 64,
      SEARCH_LINKS = 128,
      APPLY_CRAWL_ATTRIBUTES = 256,
      FILTER_OWNED_VALUE_OK = 512,
      FILTER_AGGRESSIVE_BREAK = 1024,
      DISABLE_EMBEDDED = 2048,
      EMIT_FORMATTING = 4096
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
