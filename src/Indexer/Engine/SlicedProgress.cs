namespace Indexer.Engine
{
    /// <summary>
    /// Splits one progress range into weighted slices. Each slice reports its own 0..max, which
    /// maps onto its share of the whole (the sum of the weights). Slices take their place in the
    /// whole in the order they first report (a step, a close or a skip), not the order they are
    /// added or opened, so the whole only moves forward. The whole opens with the first slice
    /// opened, and reaches the IProgress it was built on, or the DoX overrides.
    /// </summary>
    public class SlicedProgress
    {
        private IProgress _progress;
        private ulong _total;
        private ulong _placed;
        private bool _opened;

        public SlicedProgress()
        {
        }

        public SlicedProgress(IProgress progress)
        {
            _progress = progress;
        }

        public SingleProgress Add(ulong weight)
        {
            Slice slice = new Slice(this, weight);
            _total += weight;
            return slice;
        }

        /// <summary>
        /// Counts a slice as done without running it.
        /// </summary>
        public void Skip(SingleProgress slice)
        {
            Slice item = (Slice)slice;
            StepSlice(item, item.Weight);
        }

        /// <summary>
        /// Completes the whole and closes it, if any slice opened it.
        /// </summary>
        public void SkipAll()
        {
            if (_opened)
            {
                StepWhole(_total);
                DoClose();
                _opened = false;
            }
        }

        /// <summary>
        /// Steps the whole to the given share of a slice, placing the slice on its first report.
        /// </summary>
        private bool StepSlice(Slice slice, ulong share)
        {
            if (!slice.Placed)
            {
                slice.Offset = _placed;
                slice.Placed = true;
                _placed += slice.Weight;
            }
            return StepWhole(slice.Offset + share);
        }

        private void OpenSlice()
        {
            if (!_opened)
            {
                _opened = true;
                DoOpen(0, _total);
            }
        }

        private bool StepWhole(ulong value)
        {
            return !_opened || DoStep(value);
        }

        private bool Aborted
        {
            get { return _progress != null && _progress.Aborted; }
        }

        protected virtual void DoOpen(ulong min, ulong max)
        {
            if (_progress != null)
                _progress.Open(min, max);
        }

        protected virtual bool DoStep(ulong value)
        {
            return _progress == null || _progress.Step(value);
        }

        protected virtual void DoWrite(string message)
        {
            if (_progress != null)
                _progress.Write(message);
        }

        protected virtual void DoClose()
        {
            if (_progress != null)
                _progress.Close();
        }

        private class Slice : SingleProgress
        {
            private SlicedProgress _owner;
            private ulong _min;
            private ulong _max;
            public ulong Weight;
            public ulong Offset;
            public bool Placed;

            public Slice(SlicedProgress owner, ulong weight)
            {
                _owner = owner;
                Weight = weight;
            }

            public override bool Aborted
            {
                get { return base.Aborted || _owner.Aborted; }
            }

            protected override void DoOpen(ulong min, ulong max)
            {
                _min = min;
                _max = max;
                _owner.OpenSlice();
            }

            protected override bool DoStep(ulong value)
            {
                ulong share = Weight;
                if (value < _max)
                    share = (ulong)((double)Weight * (value - _min) / (_max - _min));
                return _owner.StepSlice(this, share);
            }

            protected override void DoWrite(string message)
            {
                _owner.DoWrite(message);
            }

            /// <summary>
            /// A closed slice counts as done.
            /// </summary>
            protected override void DoClose()
            {
                _owner.StepSlice(this, Weight);
            }
        }
    }
}
