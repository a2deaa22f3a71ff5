namespace Indexer.Engine
{
    /// <summary>
    /// One progress range. A step closer than Treshold to the last reported one is not passed on
    /// to DoStep. Once DoStep answers false, or Aborted is true, every step answers false.
    /// </summary>
    public class SingleProgress : IProgress
    {
        private ulong _max;
        private ulong _position;
        private ulong _reported;
        private bool _stopped;
        private ulong _treshold = 1;
        private ulong _increment = 1;

        public ulong Treshold
        {
            get { return _treshold; }
            set { _treshold = value; }
        }

        /// <summary>
        /// What StepIt adds to the current position.
        /// </summary>
        public ulong Increment
        {
            get { return _increment; }
            set { _increment = value; }
        }

        public virtual bool Aborted
        {
            get { return _stopped; }
        }

        public void Open(ulong min, ulong max)
        {
            _max = max;
            _position = min;
            _reported = min;
            _stopped = false;
            DoOpen(min, max);
        }

        public void Write(string message)
        {
            DoWrite(message);
        }

        public bool Step(ulong value)
        {
            if (_stopped || Aborted)
            {
                _stopped = true;
                return false;
            }

            _position = value;
            if (value < _reported || value - _reported >= _treshold || value >= _max)
            {
                _reported = value;
                if (!DoStep(value))
                    _stopped = true;
            }
            return !_stopped;
        }

        public bool StepIt()
        {
            return Step(_position + _increment);
        }

        public void Abort()
        {
            _stopped = true;
        }

        public void Close()
        {
            DoClose();
        }

        protected virtual void DoOpen(ulong min, ulong max)
        {
        }

        protected virtual bool DoStep(ulong value)
        {
            return true;
        }

        protected virtual void DoWrite(string message)
        {
        }

        protected virtual void DoClose()
        {
        }
    }
}
