/*
 * Tests of SlicedProgress, which splits one IProgress into slices sized by Add, and of the step
 * threshold on a single slice. RecordingProgress logs each call it gets, with the maximum for Open
 * and the value for Step, so each test compares the calls that reached the whole.
 */
using System.Collections.Generic;
using Indexer.Engine;
using Xunit;

namespace Indexer.Tests
{
    public class ProgressTests
    {
        private class RecordingProgress : IProgress
        {
            public List<string> Calls = new List<string>();
            public bool Answer = true;

            public bool Aborted { get { return false; } }
            public void Open(ulong min, ulong max) { Calls.Add("open " + max); }
            public void Write(string message) { Calls.Add(message); }
            public bool Step(ulong value) { Calls.Add("step " + value); return Answer; }
            public void Abort() { }
            public void Close() { Calls.Add("close"); }
        }

        [Fact]
        public void SlicesTakeTheirShareOfTheWholeInTheOrderTheyStart()
        {
            RecordingProgress whole = new RecordingProgress();
            // The whole opens with the sum of the slice sizes, 100 + 300 = 400.
            SlicedProgress progress = new SlicedProgress(whole);
            SingleProgress first = progress.Add(100);
            SingleProgress second = progress.Add(300);

            second.Open(0, 10);
            second.Write("Files");
            // second started first, so its share begins at 0. Step 5 of 10 is half of 300, which
            // is reported as 150.
            second.Step(5);
            second.Close();
            // Closing second reports its full 300, skipping first adds 100 to make 400, and
            // SkipAll reports 400 again.
            progress.Skip(first);
            progress.SkipAll();

            Assert.Equal(new[] { "open 400", "Files", "step 150", "step 300", "step 400", "step 400", "close" }, whole.Calls);
        }

        [Fact]
        public void StepsBelowTheTresholdAreNotReportedAndAFalseAnswerStopsTheRest()
        {
            RecordingProgress whole = new RecordingProgress();
            SingleProgress slice = new SlicedProgress(whole).Add(10);
            slice.Treshold = 4;
            slice.Open(0, 10);
            // StepIt moves to 1, which is below the threshold of 4 and is not reported. Step(5) is
            // 5 past the last report and is reported.
            Assert.True(slice.StepIt());
            Assert.True(slice.Step(5));
            whole.Answer = false;
            // 9 is 4 past 5, so it is reported, and the whole's false answer is returned.
            Assert.False(slice.Step(9));
            whole.Answer = true;
            // After a false answer the slice keeps returning false and reports nothing, even
            // though the whole answers true again.
            Assert.False(slice.StepIt());

            Assert.Equal(new[] { "open 10", "step 5", "step 9" }, whole.Calls);
        }
    }
}
