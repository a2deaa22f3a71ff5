/*
 * Unit of work that a Worker runs, reporting failure through Error.
 */
using System;
namespace Indexer.Gui {
   public abstract class WorkItem {
      public Worker Worker;
      public Exception Error { get; set; }
      public abstract void DoWork();
   }
}
