namespace LorreNo.IFilter {
   using System;
   using System.Runtime.InteropServices;
   /// <summary>
   /// Member order must match the native vtable. PreserveSig hands back the filter's status codes,
   /// such as end of chunks or end of text, instead of throwing.
   /// </summary>
   [ComImport]
   [Guid("89BCB740-6119-101A-BCB7-00DD010655AF")]
   [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   internal interface IFilter {
      [PreserveSig]
      IFilterReturnCode Init(
         IFILTER_INIT grfFlags,
         int cAttributes,
         nint aAttributes,
         out IFILTER_FLAGS pdwFlags);

      [PreserveSig]
      IFilterReturnCode GetChunk(out STAT_CHUNK pStat);

      /// <summary>
      /// On input pcwcBuffer is the buffer size in chars. On return it holds the number of chars
      /// written.
      /// </summary>
      [PreserveSig]
      IFilterReturnCode GetText(ref uint pcwcBuffer,
         [Out, MarshalAs(UnmanagedType.LPArray)] char[] awcBuffer);

      [PreserveSig]
      int GetValue(ref nint PropVal);

      [PreserveSig]
      int BindRegion(ref FILTERREGION origPos, ref Guid riid, ref object ppunk);

   }
   [Flags]
   internal enum IFILTER_FLAGS : int {
      IFILTER_FLAGS_OLE_PROPERTIES = 1
   }

   /// <summary>
   /// This struct identifies a particular property.
   /// </summary>
   [StructLayout(LayoutKind.Explicit)]	
   public struct PROPSPEC {
      /// <summary>
      /// propid and lpwstr overlap at offset 4 as a union. ulKind tells which one is valid.
      /// </summary>
      [FieldOffset(0)]
      public int ulKind;
      [FieldOffset(4)]
      public int propid;
      [FieldOffset(4)]
      public nint lpwstr;
   }
   /// <summary>
   /// The full property specification, including both the category and the property ID.
   /// </summary>
   public struct FULLPROPSPEC {
      public Guid guidPropSet;
      public PROPSPEC psProperty;
   }
   /// <summary>
   /// An identifier for a specific region within a chunk.
   /// </summary>
   internal struct FILTERREGION {
      /// <summary>
      /// Field order must match the native layout used by BindRegion.
      /// </summary>
      public int idChunk;
      /// <summary>
      /// Identifies the first character of the region.
      /// </summary>
      public int cwcStart;
      /// <summary>
      /// Identifies the number of character in the region.
      /// </summary>
      public int cwcExtent;
   }
   /// <summary>
   /// The code that indicates what kind of data is stored at the chunk.
   /// </summary>
   public enum CHUNKSTATE : int {
      /// <summary>
      /// CHUNK_TEXT
      /// </summary>
      CHUNK_TEXT = 0x1,
      /// <summary>
      /// CHUNK_VALUE
      /// </summary>
      CHUNK_VALUE = 0x2,
      /// <summary>
      /// CHUNK_FILTER_OWNED_VALUE
      /// </summary>
      CHUNK_FILTER_OWNED_VALUE = 0x4
   }
   /// <summary>
   /// Indicates the kind of break.
   /// </summary>
   public enum CHUNK_BREAKTYPE : int {
      /// <summary>
      /// This chunk has no break
      /// </summary>
      CHUNK_NO_BREAK = 0,
      /// <summary>
      /// This chunk ends with a word
      /// </summary>
      CHUNK_EOW = 1,
      /// <summary>
      /// This chunk ends with a sentence
      /// </summary>
      CHUNK_EOS = 2,
      /// <summary>
      /// This chunk ends with a paragraph
      /// </summary>
      CHUNK_EOP = 3,
      /// <summary>
      /// This chunk ends with a chapter
      /// </summary>
      CHUNK_EOC = 4
   }
}
