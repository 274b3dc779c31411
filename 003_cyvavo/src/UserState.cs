namespace cyvavo
{
    /// <summary>
    /// Shared between a worker and the progress dialog that watches it: the dialog sets
    /// isCancelled, the worker reads it and may report progress.
    /// </summary>
    public class UserState
    {
        public volatile bool isCancelled = false;
        public long progress = 0;
    }
}
