/*
 * Contract for format handlers that accept files by name or preview content and may copy their
 * contents to a writer.
 */
using System.IO;
namespace Indexer.Engine {
   public interface IParser {
      void Initialize();
      bool Accepts(string fileName, byte[] previewBuffer);
      bool Accepts(string fileName, string previewBuffer);
      string Extension { get; }
      void Copy(string fileName, TextWriter output);
      bool SupportsCopy { get; }
   }
}
