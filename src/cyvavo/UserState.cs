namespace cyvavo
{
    /// <summary>
    /// Shared between a worker and the progress dialog that watches it: the dialog sets
    /// isCancelled, the worker reads it and may report progress through the dialog's player.
    /// </summary>
    public class UserState
    {
        public volatile bool isCancelled = false;
        internal ProgressPlayer progress = null;
    }
}
