namespace Indexer.Engine
{
    /// <summary>
    /// A long job's progress: a range opened once, steps through it, status text and a way to
    /// stop. Step answers false when the job is to stop.
    /// </summary>
    public interface IProgress
    {
        bool Aborted { get; }
        void Open(ulong min, ulong max);
        void Write(string message);
        bool Step(ulong value);
        void Abort();
        void Close();
    }
}
