/*
 * Contract through which an indexing engine reports document counts, progress and messages, and
 * polls for interruption.
 */
namespace Indexer.Engine {
   public interface IIndexObserver {
      void DocumentCountChanged(int documentCount);
      void FoundDocumentCountChanged(int documentCount);
      void OpenProgress(string message, int count);
      bool ShowProgress(int index);
      void ShowMessage(string message);
      void CloseProgress();
      bool InterruptRequested();
   }
}
