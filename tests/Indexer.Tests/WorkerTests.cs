/*
 * Tests of Worker, which runs a WorkItem on a pool thread during Execute and passes the index's
 * counts and progress on to an IIndexObserver. The index is built with the worker as its observer.
 * AddJob opens its own progress, then waits until the observer has seen a step before it adds the
 * folder. This fixes the first recorded calls whatever the pool thread's timing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Indexer.Engine;
using Indexer.Gui;
using Xunit;

namespace Indexer.Tests
{
    public class WorkerTests : IDisposable
    {
        private readonly Files _files = new Files();

        public void Dispose()
        {
            _files.Dispose();
        }

        /// <summary>
        /// Runs on the worker's pool thread: holds a progress open until the observer was shown
        /// it, then adds.
        /// </summary>
        private class AddJob : WorkItem
        {
            public Index Index;
            public string Folder;
            public RecordingObserver Observer;

            public override void DoWork()
            {
                // The worker itself serves as the job's progress.
                IProgress progress = Worker;
                progress.Open(0, 4);
                progress.Write("Waiting");
                progress.Step(3);
                // While the job runs, the index reports this worker as its current worker.
                Assert.Same(Worker, Index.GetWorker());
                // Waits up to 10 seconds until ShowProgress has recorded "step 3", so Add's own
                // calls come after it.
                Assert.True(Observer.Shown.WaitOne(10000));
                progress.Close();
                Index.Add(Folder);
            }
        }

        private class RecordingObserver : IIndexObserver
        {
            public bool Interrupt;
            public AutoResetEvent Shown = new AutoResetEvent(false);
            public List<string> Calls = new List<string>();

            public void DocumentCountChanged(int documentCount) { Calls.Add("documents " + documentCount); }
            public void FoundDocumentCountChanged(int documentCount) { Calls.Add("found " + documentCount); }
            public void OpenProgress(string message, int count) { Calls.Add("open " + message + " " + count); }
            /// <summary>
            /// Shown is set on every step. Setting Interrupt makes both this method and
            /// InterruptRequested ask to stop.
            /// </summary>
            public bool ShowProgress(int index) { Calls.Add("step " + index); Shown.Set(); return !Interrupt; }
            public void ShowMessage(string message) { }
            public void CloseProgress() { Calls.Add("close"); }
            public bool InterruptRequested() { return Interrupt; }
        }

        [Fact]
        public void ExecuteForwardsCountsAndProgressAndACancelStopsTheJob()
        {
            for (int i = 0; i < 30; i++)
                _files.Write("f" + i + ".txt", "word" + i);
            RecordingObserver observer = new RecordingObserver();
            using (Worker worker = new Worker(observer))
            using (Index index = IndexTests.NewIndex(worker))
            {
                worker.Execute(new AddJob { Index = index, Folder = _files.Folder, Observer = observer });
                // The opened message with its maximum of 4 and the step of 3 are the first two
                // calls.
                Assert.Equal(new[] { "open Waiting 4", "step 3" }, observer.Calls.GetRange(0, 2));
                Assert.Equal("close", observer.Calls[observer.Calls.Count - 1]);
                // The last document count forwarded is 30, one for each file.
                Assert.Equal("documents 30", observer.Calls.FindLast(c => c.StartsWith("documents")));
                // Once Execute has returned, the worker is idle and the index has no current
                // worker.
                Assert.False(worker.IsBusy);
                Assert.Null(index.GetWorker());

                observer.Interrupt = true;
                _files.Write("more/g.txt", "more");
                // With Interrupt set, the cancellation inside the job reaches the caller of
                // Execute as OperationCanceledException.
                Assert.Throws<OperationCanceledException>(() => worker.Execute(new AddJob { Index = index, Folder = _files.Folder, Observer = observer }));
            }
        }
    }
}
