namespace ThreeDML
{
    /// <summary>
    /// A long operation that reports progress to, and stops on cancellation of, its token.
    /// </summary>
    public abstract class AsyncTask<T>
    {
        /// <summary>
        /// A null token gives the task a token of its own.
        /// </summary>
        protected AsyncTask(SynchronizationToken synchronizationToken)
        {
            SynchronizationToken = synchronizationToken ?? new SynchronizationToken();
        }

        public SynchronizationToken SynchronizationToken { get; private set; }

        public abstract T Execute();
    }

    /// <summary>
    /// A long operation with no result; the tasks it starts go through TaskFactory.
    /// </summary>
    public abstract class AsyncTask
    {
        protected AsyncTask(SynchronizationToken synchronizationToken)
        {
            SynchronizationToken = synchronizationToken ?? new SynchronizationToken();
            TaskFactory = new TaskFactory();
        }

        public SynchronizationToken SynchronizationToken { get; private set; }

        public ITaskFactory TaskFactory { get; set; }

        public abstract void Execute();
    }
}
