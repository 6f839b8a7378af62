// Stand-in for LimitedConcurrencyLevelTaskScheduler of the ParallelExtensionsExtras samples, which no
// registry here serves: a task scheduler that runs at most a given number of tasks at once on the
// thread pool.
namespace System.Threading.Tasks.Schedulers
{
    using System.Collections.Generic;

    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> _queue = new LinkedList<Task>();
        private readonly int _maxDegreeOfParallelism;
        private int _running;

        public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
        {
            if (maxDegreeOfParallelism < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
            }
            _maxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        public override int MaximumConcurrencyLevel => _maxDegreeOfParallelism;

        protected override void QueueTask(Task task)
        {
            lock (_queue)
            {
                _queue.AddLast(task);
                if (_running == _maxDegreeOfParallelism)
                {
                    return;
                }
                _running++;
            }
            ThreadPool.UnsafeQueueUserWorkItem(_ => RunQueued(), null);
        }

        /// <summary>
        /// One worker: runs queued tasks until none is left, then gives its place back.
        /// </summary>
        private void RunQueued()
        {
            while (true)
            {
                Task next;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        _running--;
                        return;
                    }
                    next = _queue.First.Value;
                    _queue.RemoveFirst();
                }
                TryExecuteTask(next);
            }
        }

        /// <summary>
        /// A task may run inline only when it is not waiting in the queue.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (taskWasPreviouslyQueued && !TryDequeue(task))
            {
                return false;
            }
            return TryExecuteTask(task);
        }

        protected override bool TryDequeue(Task task)
        {
            lock (_queue)
            {
                return _queue.Remove(task);
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_queue)
            {
                return new List<Task>(_queue);
            }
        }
    }
}
