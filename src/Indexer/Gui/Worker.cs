/*
 * Runs a WorkItem on a thread pool thread while the calling UI thread keeps pumping messages, and
 * relays the work's progress to an IIndexObserver. Calls from the work through IIndexObserver or
 * IProgress only write a shared Status under a lock. A Forms timer on the UI thread copies that
 * status every 300 ms and forwards only the fields that changed to the real observer. Cancellation
 * goes the other way, through the Cancelled flag. Execute blocks until the work ends and then
 * rethrows any Error the work item set.
 */
using System;
using System.Threading;
using Indexer.Engine;
using System.Windows.Forms;
namespace Indexer.Gui {
   public class Worker : IIndexObserver, IProgress, IDisposable {
      private bool _isBusy;
      public bool IsBusy { get { return _isBusy; } }

      private bool _isBackground;

      /// <summary>
      /// Changing this during a job reprioritises the running thread at once; otherwise it takes
      /// effect when WorkItemRunning starts the next job.
      /// </summary>
      public bool IsBackground {
         get { return _isBackground; }
         set {
            if (_isBackground != value) {
               _isBackground = value;
               SetWorkersPriority();
            }
         }
      }

      private IIndexObserver _observer;

      /// <summary>
      /// Set on the pool thread for the length of a job; volatile because the IsBackground setter
      /// reads it from the UI thread.
      /// </summary>
      private volatile Thread WorkerThread;

      /// <summary>
      /// Thread-static, so each thread sees only the Worker running on it.
      /// </summary>
      [ThreadStatic]
      private static Worker _running;
      /// <summary>
      /// The Worker whose job runs on the calling thread, or null.
      /// </summary>
      internal static Worker Running { get { return _running; } }

      private System.Windows.Forms.Timer _updater;
      /// <summary>
      /// A value type, so assigning _status copies a whole snapshot. A count of -1 means not
      /// reported yet, so a first report of 0 still differs and gets forwarded.
      /// </summary>
      private struct Status {
         public int DocumentCount;
         public int FoundDocumentCount;
         public string ProgressMessage;
         public int ProgressSize;
         public int ProgressValue;
         public bool ProgressVisible;
         public bool Cancelled;
         public static Status New() {
            return new Status() { DocumentCount = -1, FoundDocumentCount = -1, ProgressMessage = null, ProgressSize = -1, ProgressValue = 0, ProgressVisible = false, Cancelled = false };
         }
      }
      private object _lock = new object();
      /// <summary>
      /// What was last forwarded to the observer; only Update reads or writes it.
      /// </summary>
      private Status _lastStatus;
      /// <summary>
      /// Latest values from the work thread, guarded by _lock; the UI thread writes Cancelled here
      /// too.
      /// </summary>
      private Status _status;
      public Worker(IIndexObserver observer) {
         _observer = observer;
      }

      /// <summary>
      /// Must be called on the UI thread. Polling every 100 ms with DoEvents lets the timer tick
      /// and the form respond while the caller waits.
      /// </summary>
      public void Execute(WorkItem command) {
         command.Worker = this;
         try {
            MethodInvoker invoker = delegate {
               // Captured before WorkItemRunning raises or lowers it.
               ThreadPriority priority = Thread.CurrentThread.Priority;
               WorkItemRunning();
               try {
                  command.DoWork();
               } finally {
                  _running = null;
                  // The pool thread goes back to the priority it came with, before later pool work
                  // runs on it.
                  WorkerThread = null;
                  Thread.CurrentThread.Priority = priority;
               }
            };
            // Cleared so an error from an earlier run is not rethrown.
            command.Error = null;
            _isBusy = true;
            // Resets both statuses before the job starts, so a Cancelled flag left from a previous
            // run cannot stop this one.
            Open();
            try {
               IAsyncResult result = invoker.BeginInvoke(null, null);
               while (!result.IsCompleted) {
                  Application.DoEvents();
                  Thread.Sleep(100);
               }
               // Rethrows any exception DoWork threw; the finally blocks still run and the Error
               // check below is skipped.
               invoker.EndInvoke(result);
            } finally {
               // Stops the timer and flushes, so the observer sees the final counts and the
               // progress closing.
               Close();
               _isBusy = false;
            }
         } finally {
            command.Worker = null;
         }
         // A work item can report failure by setting Error instead of throwing; it is rethrown
         // here on the calling thread.
         if (command.Error != null) {
            throw command.Error;
         }
      }

      /// <summary>
      /// Must run on the thread doing the work, because it records Thread.CurrentThread and sets
      /// the thread-static field.
      /// </summary>
      internal void WorkItemRunning() {
         WorkerThread = Thread.CurrentThread;
         _running = this;
         SetWorkersPriority();
      }

      /// <summary>
      /// For example, with IsBackground false on a 4-processor machine this picks AboveNormal, and
      /// on 1 processor Normal. When no job is running, nothing changes.
      /// </summary>
      private void SetWorkersPriority() {
         ThreadPriority priority;
         if (IsBackground) {
            priority = ThreadPriority.Lowest;
         } else {
            if (Environment.ProcessorCount > 1) {
               priority = ThreadPriority.AboveNormal;
            } else {
               priority = ThreadPriority.Normal;
            }
         }

         if (WorkerThread != null) {
            try {
               WorkerThread.Priority = priority;
            } catch (Exception) {
               // bij priority = normal kan dit exception optreden
               // vooralsnog even negeren ...
            }
         }
      }

      /// <summary>
      /// Every read or write of _status sits between Lock and UnLock.
      /// </summary>
      private void Lock() {
         Monitor.Enter(_lock);
      }

      private void UnLock() {
         Monitor.Exit(_lock);
      }

      /// <summary>
      /// The timer is created on first use and reused; Tick runs Update on the UI thread.
      /// </summary>
      private void Open() {
         _lastStatus = Status.New();
         _status = Status.New();
         // doe iets waardoor Form doorloopt ...
         if (_updater == null) {
            _updater = new System.Windows.Forms.Timer();
            _updater.Interval = 300;
            _updater.Tick += delegate {
               Update();
            };
         }
         _updater.Enabled = true;
      }

      private void Close() {
         // Keeps an IsBackground change made after the job from touching a pool thread.
         WorkerThread = null;
         if (_updater != null) {
            _updater.Enabled = false;
            // flush
            Update();
         }
      }

      /// <summary>
      /// Copies the snapshot under the lock and then compares without holding it, so the observer
      /// calls run without holding the lock.
      /// </summary>
      private void Update() {
         Lock();
         Status status = _status;
         UnLock();
         if (_lastStatus.DocumentCount != status.DocumentCount) {
            _lastStatus.DocumentCount = status.DocumentCount;
            if (_observer != null) {
               _observer.DocumentCountChanged(_lastStatus.DocumentCount);
            }
         }
         if (_lastStatus.FoundDocumentCount != status.FoundDocumentCount) {
            _lastStatus.FoundDocumentCount = status.FoundDocumentCount;
            if (_observer != null) {
               _observer.FoundDocumentCountChanged(_lastStatus.FoundDocumentCount);
            }
         }
         if (_lastStatus.ProgressVisible != status.ProgressVisible) {
            _lastStatus.ProgressVisible = status.ProgressVisible;
            // Opening takes size and message from the same snapshot, which is why the message
            // check below does not repeat the same message afterwards.
            if (_lastStatus.ProgressVisible) {
               _lastStatus.ProgressSize = status.ProgressSize;
               _lastStatus.ProgressMessage = status.ProgressMessage;
               if (_observer != null) {
                  _observer.OpenProgress(_lastStatus.ProgressMessage, _lastStatus.ProgressSize);
               }
            } else {
               if (_observer != null) {
                  _observer.CloseProgress();
               }
            }
         }
         // InterruptRequested is polled only in a tick that made no ShowProgress call. For
         // example, a value going from 10 to 15 calls ShowProgress(15); if that returns false,
         // Cancelled is set and the poll is skipped.
         bool progress = true;
         if (_lastStatus.ProgressVisible && _lastStatus.ProgressValue != status.ProgressValue) {
            progress = false;
            _lastStatus.ProgressValue = status.ProgressValue;
            if (_observer != null) {
               bool value = _observer.ShowProgress(_lastStatus.ProgressValue);
               if (!value) {
                  Lock();
                  // user break, don't check interupt
                  _status.Cancelled = true;
                  UnLock();
               }
				}
			}
         if (progress && _observer != null) {
            bool value = _observer.InterruptRequested();
            if (value) {
               Lock();
               _status.Cancelled = true;
               UnLock();
            }
         }
         // steeds terugmelden
         if (_lastStatus.ProgressMessage != status.ProgressMessage) {
            _lastStatus.ProgressMessage = status.ProgressMessage;
            if (_observer != null) {
               _observer.ShowMessage(_lastStatus.ProgressMessage);
            }
         }
      }

      #region IIndexObserver Members
      /// <summary>
      /// Called from the work thread; these only record values, and Update forwards them later.
      /// </summary>
      void IIndexObserver.DocumentCountChanged(int documentCount) {
         Lock();
         _status.DocumentCount = documentCount;
         UnLock();
      }

      void IIndexObserver.FoundDocumentCountChanged(int documentCount) {
         Lock();
         _status.FoundDocumentCount = documentCount;
         UnLock();
      }

      void IIndexObserver.OpenProgress(string message, int count) {
         Lock();
         _status.ProgressMessage = message;
         _status.ProgressSize = count;
         _status.ProgressValue = 0;
         _status.ProgressVisible = true;
         UnLock();
      }

      /// <summary>
      /// Returns false once Cancelled is set, whether by the UI or by IProgress.Abort, so the work
      /// can stop.
      /// </summary>
      bool IIndexObserver.ShowProgress(int index) {
         Lock();
         _status.ProgressValue = index;
         bool result = !_status.Cancelled;
         UnLock();
         return result;
      }

      void IIndexObserver.ShowMessage(string message) {
         Lock();
         _status.ProgressMessage = message;
         UnLock();
      }

      void IIndexObserver.CloseProgress() {
         Lock();
         _status.ProgressVisible = false;
         UnLock();
      }

      bool IIndexObserver.InterruptRequested() {
         Lock();
         bool value = _status.Cancelled;
         UnLock();
         return value;
      }

      #endregion

      #region IProgress Members
      bool IProgress.Aborted {
         get {
            Lock();
            bool result = _status.Cancelled;
            UnLock();
            return result;
         }
      }

      /// <summary>
      /// Only ranges starting at 0 are accepted. Unlike OpenProgress, this leaves the current
      /// message unchanged.
      /// </summary>
      void IProgress.Open(ulong min, ulong max) {
         if (min != 0ul) {
            throw new ArgumentException();
         }
         Lock();
         _status.ProgressSize = (int)max;
         _status.ProgressValue = 0;
         _status.ProgressVisible = true;
         UnLock();
      }

      void IProgress.Write(string message) {
         Lock();
         _status.ProgressMessage = message;
         UnLock();
      }

      bool IProgress.Step(ulong value) {
         Lock();
         _status.ProgressValue = (int)value;
         bool result = !_status.Cancelled;
         UnLock();
         return result;
      }

      /// <summary>
      /// Later Step and ShowProgress calls return false.
      /// </summary>
      void IProgress.Abort() {
         Lock();
         _status.Cancelled = true;
         UnLock();
      }

      void IProgress.Close() {
         Lock();
         _status.ProgressVisible = false;
         UnLock();
      }

      #endregion
      /// <summary>
      /// Disposes the timer; a later Execute creates a new one in Open.
      /// </summary>
      public void Close(bool commit) {
         if (_updater != null) {
            _updater.Dispose();
            _updater = null;
         }
      }

      #region IDisposable Members

      public void Dispose() {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      private void Dispose(bool disposing) {
         Close(disposing);
      }

      /// <summary>
      /// The finalizer path also only disposes the timer.
      /// </summary>
      ~Worker() {
         Dispose(false);
      }

      #endregion
   }
}
